 /*
  * Gives helpers such as the async load manager access to a business object's managed fields by
  * property info, without knowing its class. Loader results go in through LoadProperty, and
  * children come back filtered by type P.
  */
 using System.Collections.Generic;
 using JalreZa.Business.FieldManager;

 namespace JalreZa.Business
 {
  /// <summary>
  /// Access to the managed properties of an object by their property info.
  /// </summary>
  public interface IManagedProperties
  {
   bool HasManagedProperties { get; }
   bool FieldExists(IPropertyInfo property);
   bool FieldHasValue(IPropertyInfo property);
   bool IsFieldDirty(IPropertyInfo property);
   IPropertyInfo[] GetManagedProperties();
   object ReadProperty(IPropertyInfo propertyInfo);
   P ReadProperty<P>(IPropertyInfo<P> propertyInfo);
   void LoadProperty(IPropertyInfo propertyInfo, object newValue);
   void LoadProperty<P>(IPropertyInfo<P> propertyInfo, P newValue);
   IEnumerable<P> GetChildren<P>();
   IEnumerable<P> GetChildren<P>(string[] propertyNames);
  }
 }
