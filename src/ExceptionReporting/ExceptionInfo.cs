/*
 * Serializable snapshot of an exception for reporting. Get stores the exception's message and the
 * text the registered IExceptionFormatter produces for the whole exception. FormattedException
 * passes that stored text through the formatter's FormatCode each time it is read.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Serialization;
using JalreZa.Services;
using System;

namespace JalreZa.ExceptionReporting
{
    [Serializable]
    public sealed class ExceptionInfo : ManagedObjectBase<ExceptionInfo>
    {
        private static readonly IPropertyInfo<string> MessageProperty = RegisterProperty(p => p.Message);
        public string Message
        {
            get { return this.ReadProperty(MessageProperty); }
            private set { LoadProperty(MessageProperty, value); }
        }

        private static readonly IPropertyInfo<string> ExceptionProperty = RegisterProperty(p => p.Exception);
        public string Exception
        {
            get { return this.ReadProperty(ExceptionProperty); }
            private set { LoadProperty(ExceptionProperty, value); }
        }

        /// <summary>
        /// Not a registered property: it does the service lookup and formatting on every read.
        /// </summary>
        public string FormattedException => ServiceProvider.GetService<IExceptionFormatter>().FormatCode(Exception);

        public static ExceptionInfo Get(Exception exception)
        {
            // A null or empty message is replaced with "???", so the stored message is never
            // empty.
            var message = string.IsNullOrEmpty(exception.Message) ? "???" : exception.Message;
            var exceptionText = ServiceProvider.GetService<IExceptionFormatter>().FormatException(exception);
            return new ExceptionInfo() { Message = message, Exception = exceptionText };
        }

        /// <summary>
        /// Private, so instances come only from Get or deserialization.
        /// </summary>
        private ExceptionInfo() { }

        private ExceptionInfo(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
