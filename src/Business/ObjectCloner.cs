/*
 * Makes a deep copy of a business object. It serializes the object into a memory buffer with the
 * configured formatter, then deserializes a new instance from that buffer.
 */
using System.IO;
using JalreZa.Threading;
using JalreZa.Serialization;

namespace JalreZa.Business
{
    internal static class ObjectCloner
    {
        public static IBusinessObject Clone(IBusinessObject obj)
        {
            using (var buffer = new MemoryStream())
            {
                // The same formatter instance writes and reads, so the copy is read back in the
                // format it was written in.
                var formatter = SerializationFormatterFactory.GetFormatter();
                // serialize the object into the stream
                formatter.Serialize(buffer, obj);
                
                // deserialize into a new object
                using (var cloneBuffer = new MemoryStream(buffer.GetBuffer()))
                    return (IBusinessObject)formatter.Deserialize(cloneBuffer);
            }
        }
    }
}
