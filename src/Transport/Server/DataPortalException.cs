using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Security.Permissions;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Transport.Server
{
    /// <summary>
    /// Exception thrown by the Hosting Server to the Data Portal
    /// when an error has occured on the server.
    /// </summary>
    [Serializable()]
    public sealed class DataPortalException : Exception, IMobileObject, ISerializable
    {
        /// <summary>
        /// Carries whatever object state existed when the failure happened, so the caller can
        /// inspect it.
        /// </summary>
        private DataPortalResult _result;

        private string _innerStackTrace;

        /// <summary>
        /// Returns the result of the data portal operation,
        /// holding the business object processed on the server.
        /// </summary>
        public DataPortalResult Result
        {
            get { return _result; }
        }

        /// <summary>
        /// Gets a string representation of the immediate frames on the call stack.
        /// </summary>
        public override string StackTrace
        {
            // The inner trace captured at construction is put first, so server-side frames still
            // show after this exception is rethrown or serialized.
            get { return _innerStackTrace + System.Environment.NewLine + base.StackTrace; }
        }

        /// <summary>
        /// Create an instance of the object.
        /// </summary>
        /// <param name="message">Message describing the exception.</param>
        /// <param name="exception">Exception object to be included in this object.</param>
        /// <param name="result">A DataPortalResult that includes information about the
        /// outcome of the data_portal operation.</param>
        public DataPortalException(string message, Exception exception, DataPortalResult result)
            : base(message, exception)
        {
            // The exception argument must not be null, since its StackTrace is read here; it is
            // copied to a string so both serialization paths below keep it.
            _innerStackTrace = exception.StackTrace;
            _result = result;
        }

        private DataPortalException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The base constructor restores the standard Exception data first; only the two extra
            // fields are read here.
            OnSetState(info);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public sealed override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base Exception data is written first, then the two extra fields, matching the split
            // in the private constructor.
            base.GetObjectData(info, context);
           
            OnGetState(info);
        }

        private void OnGetState(SerializationInfo info)
        {
            info.AddValue("_result", _result);
            info.AddValue("_innerStackTrace", _innerStackTrace);
        }

        private void OnSetState(SerializationInfo info)
        {
            _result = (DataPortalResult)info.GetValue("_result", typeof(DataPortalResult));
            _innerStackTrace = info.GetValue<string>("_innerStackTrace");
        }

        /// <summary>
        /// The mobile path writes only the two extra fields, not the base message or inner
        /// exception.
        /// </summary>
        void IMobileObject.GetState(SerializationInfo info)
        {
            OnGetState(info);
        }

        void IMobileObject.SetState(SerializationInfo info)
        {
            OnSetState(info);
        }
    }
}
