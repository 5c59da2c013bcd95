 /*
  * Metadata holding a property's mapped name, fixed at construction. Default carries string.Empty.
  */
 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
     public sealed class Mapping : IPropertyMetadata
     {
         public static Mapping Default { get; private set; } = new Mapping(string.Empty);
         public string Name { get; private set; } = string.Empty;

         public Mapping(string name)
         {
             Name = name;
         }
     }
 }
