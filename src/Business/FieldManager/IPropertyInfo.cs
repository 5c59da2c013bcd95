 /*
  * Describes a managed property and creates its field data. Attached metadata, such as Key,
  * Mapping or the Persistence subclasses, is read back by type through GetMetadata<P>.
  */
 using JalreZa.Business.ObjectLogging;
 using JalreZa.Business.FieldManager.PropertyMetadata;
 using System;
 using System.Collections.Generic;

 namespace JalreZa.Business.FieldManager
 {
  public interface IPropertyInfo
  {
   string Name { get; }
   Type Type { get; }
   string FriendlyName { get; }
   object DefaultValue { get; }
   IFieldData NewFieldData(string name);
   int Index { get; set; }
   IEnumerable<IPropertyMetadata> Metadata { get; }
   P GetMetadata<P>() where P : IPropertyMetadata;
  }
 }
