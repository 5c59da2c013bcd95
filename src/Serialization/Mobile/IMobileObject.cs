 /*
  * ISerializable object that also writes and reads its state through a SerializationInfo.
  */
 using System.Runtime.Serialization;

 namespace JalreZa.Serialization.Mobile
 {
  public interface IMobileObject : ISerializable
  {
   void GetState(SerializationInfo info);
   void SetState(SerializationInfo info);
  }
 }
