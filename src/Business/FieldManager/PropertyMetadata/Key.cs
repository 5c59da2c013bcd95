 /*
  * Marks a property as a key. A newly constructed Key has IsKey true, while Default sets it to
  * false.
  */
 namespace JalreZa.Business.FieldManager.PropertyMetadata
 {
  public sealed class Key : IPropertyMetadata
  {
   public static Key Default { get; private set; } = new Key() { IsKey = false };
   public bool IsKey { get; private set; }

   public Key()
   {
    IsKey = true;
   }
  }
 }
