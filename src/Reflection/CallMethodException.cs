/*
 * Wraps an exception raised while a method is being invoked and keeps the inner exception's stack
 * trace so it survives serialization. The trace is captured once in the public constructor. Both
 * the runtime serialization path and the IMobileObject path store it under the same
 * "_innerStackTrace" key. It is put before this exception's own trace whenever StackTrace is read.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Reflection
{
    [Serializable]
    public sealed class CallMethodException : Exception, IMobileObject
    {
        private string _innerStackTrace;

        /// <summary>
        /// The result is the inner trace, a newline, then this exception's own trace; a null inner
        /// trace leaves only a leading newline.
        /// </summary>
        public override string StackTrace => $"{_innerStackTrace}{Environment.NewLine}{base.StackTrace}";

        public CallMethodException(string message, Exception ex) : base(message, ex)
        {
            // ex must not be null, since its trace is read here.
            _innerStackTrace = ex.StackTrace;
        }

        private CallMethodException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            OnSetState(info);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            OnGetState(info);
        }

        private void OnGetState(SerializationInfo info)
        {
            info.AddValue("_innerStackTrace", _innerStackTrace);
        }

        private void OnSetState(SerializationInfo info)
        {
            _innerStackTrace = info.GetValue<string>("_innerStackTrace");
        }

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
