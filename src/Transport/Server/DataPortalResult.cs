using System;
using System.Linq;
using JalreZa.Business;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace JalreZa.Transport.Server
{
    /// <summary>
    /// Contains a returned business object. Inherits
    /// <see cref="JalreZa.Business.MobileObject" />
    /// to support remote and local execution contexts.
    /// </summary>
    [Serializable()]
    public sealed class DataPortalResult : MobileObject
    {
        private static readonly Type _iSerializableType = typeof(ISerializable);

        /// <summary>
        /// Null for the parameterless constructor, which Delete and several failure paths use.
        /// </summary>
        private object _returnObject;


        /// <summary>
        /// Returns a reference to the business object
        /// after an operation has completed.
        /// </summary>
        public object ReturnObject
        {
            // There is no setter; the value comes from the constructor or from OnSetState.
            get { return _returnObject; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DataPortalResult()
        { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DataPortalResult(object returnObject)
        {
            _returnObject = returnObject;
        }

        private DataPortalResult(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Override this method to copy custom
        /// object data to the byte stream.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            info.AddValue("_returnObject", _returnObject);
        }

        /// <summary>
        /// Override this method to copy custom
        /// object data from the byte stream.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            // A payload without the entry leaves ReturnObject null, the same as an empty result.
            if (info.GetNameSet().Contains("_returnObject"))
            {
                // Read through the ISerializable type handle, which is also used by the request
                // classes for their object fields.
                _returnObject = info.GetValue("_returnObject", _iSerializableType);
            }
        }
    }
}
