using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Business
{
    /// <summary>
    /// This is a base class to assist in
    /// implementation of IMobileObject for classes
    /// that don't really support n-level undo.
    /// </summary>
    [Serializable]
    public abstract class MobileObject : IMobileObject, ISerializable, ISerializationNotification
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        protected MobileObject()
        { /* prevent direct creation */ }

        /// <summary>
        /// Used by MobileFormatter during
        /// deserialization.
        /// </summary>
        /// <param name="info">
        /// Serialization info for deserialization.
        /// </param>
        /// <param name="context">
        /// Serialization context for deserialization.
        /// </param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected MobileObject(SerializationInfo info,
          StreamingContext context)
        {
            // OnSetState runs inside this base constructor, before any derived constructor body.
            // Overrides must not rely on anything a derived constructor body sets.
            OnSetState(info);
        }

        #endregion

        #region IMobileObject

        /// <summary>
        /// The explicit interface members forward to the protected virtuals, so subclasses override
        /// those instead.
        /// </summary>
        void IMobileObject.GetState(SerializationInfo info)
        { OnGetState(info); }

        void IMobileObject.SetState(SerializationInfo info)
        { OnSetState(info); }

        /// <summary>
        /// Override this method to serialize
        /// your object's state.
        /// </summary>
        /// <param name="info">
        /// Serialization info to receive values.
        /// </param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnGetState(SerializationInfo info)
        {
            // do nothing - this is here just
            // in case a subclass overrides
            // without calling this base class
            // method
        }

        /// <summary>
        /// Override this method to deserialize
        /// your object's state.
        /// </summary>
        /// <param name="info">
        /// Serialization info with values.
        /// </param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnSetState(SerializationInfo info)
        {
            // do nothing - this is here just
            // in case a subclass overrides
            // without calling this base class
            // method
        }

        #endregion

        #region ISerializable (shim for BinaryFormatter support)

        /// <summary>
        /// Routes BinaryFormatter's call into OnGetState, so both paths write the same state.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            OnGetState(info);
        }

        #endregion

        #region ISerializationNotification

        /// <summary>
        /// Each serialization path has its own entry point, and both end in OnDeserialized.
        /// </summary>
        void ISerializationNotification.Deserialized()
        {
            OnDeserialized();
        }

        /// <summary>
        /// The runtime calls this through the OnDeserialized attribute once deserialization is
        /// finished.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedHandler(StreamingContext context)
        {
            OnDeserialized();
        }

        /// <summary>
        /// Override this method to be notified once
        /// deserialization is complete.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnDeserialized()
        {
            // nothing to do
        }

        #endregion
    }
}
