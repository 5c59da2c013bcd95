using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Business
{
    /// <summary>
    /// This is a base class from which collection objects
    /// can be derived. This base class provides a clean
    /// implementation of all overloads for an IBindingList,
    /// allowing a subclass simply to override methods and
    /// change the types for the parameters and return values
    /// on those methods.
    /// </summary>
    /// <typeparam name="T">Type of this collection.</typeparam>
    /// <typeparam name="C">Type of items contained in this collection.</typeparam>
    [Serializable]
    public abstract class MobileList<T, C>
      : System.Collections.ObjectModel.ObservableCollection<C>,
        IMobileObject,
        ISerializable,
        ISerializationNotification
      where C : class, IMobileObject
      where T : MobileList<T, C>
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        protected MobileList()
        { /* prevent direct creation */ }

        /// <summary>
        /// Used by MobileFormatter during
        /// deserialization.
        /// </summary>
        /// <param name="info">
        /// Serialization info for
        /// deserialization.
        /// </param>
        /// <param name="context">
        /// Serialization context for
        /// deserialization.
        /// </param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected MobileList(SerializationInfo info,
          StreamingContext context)
        {
            // The deserialization constructor refills the list directly from info through
            // OnSetState.
            OnSetState(info);
        }

        #endregion

        #region IMobileObject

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
            // Items are written under "Items". OnSetState reads the same key back as C[], so the
            // key and the element type must agree in both places.
            info.AddValue("Items", this.Items.ToArray());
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
            // Items are appended in stored order. A null array makes the foreach throw
            // NullReferenceException.
            var values = (C[])info.GetValue("Items", typeof(C[]));
            foreach (var child in values)
                base.Add(child);
        }

        #endregion

        #region ISerializable (shim for BinaryFormatter support)

        /// <summary>
        /// Routes BinaryFormatter's call into OnGetState, so both serialization paths share one
        /// state writer.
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
