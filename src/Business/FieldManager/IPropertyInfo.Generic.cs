 /*
  * Typed view of IPropertyInfo whose members hide the untyped DefaultValue and NewFieldData with
  * T-typed versions.
  */
 using JalreZa.Business.ObjectLogging;
 using JalreZa.Business.FieldManager.PropertyMetadata;

 namespace JalreZa.Business.FieldManager
 {
  public interface IPropertyInfo<T> : IPropertyInfo
  {
   new T DefaultValue { get; }
   new IFieldData<T> NewFieldData(string name);
  }
 }
