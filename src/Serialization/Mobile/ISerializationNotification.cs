 /*
  * Hook, with no arguments, for an object to react after deserialization.
  */
 namespace JalreZa.Serialization.Mobile
 {
  public interface ISerializationNotification
  {
   void Deserialized();
  }
 }
