/*
 * A serializable object with no state: it writes and reads nothing through both the mobile
 * GetState/SetState pair and standard ISerializable.
 */
using System;
using System.Runtime.Serialization;

namespace JalreZa.Serialization.Mobile
{
    [Serializable]
    public sealed class NullPlaceholder : IMobileObject, ISerializable
    {
        public NullPlaceholder()
        {
        }

        /// <summary>
        /// The deserialization constructor goes through SetState, which reads nothing.
        /// </summary>
        private NullPlaceholder(SerializationInfo info, StreamingContext context)
        {
            SetState(info);
        }

        public void GetState(SerializationInfo info)
        {
        }

        public void SetState(SerializationInfo info)
        {
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            GetState(info);
        }
    }   
}
