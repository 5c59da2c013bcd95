 using System.IO;

 namespace JalreZa.Serialization
 {
  /// <summary>
  /// Writes an object graph to a stream and reads it back.
  /// </summary>
  public interface ISerializationFormatter
  {
   void Serialize(Stream serializationStream, object graph);
   object Deserialize(Stream serializationStream);
  }
 }
