using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Permissions;
using JalreZa.Serialization;

namespace JalreZa
{
    ///<summary>
    /// General exception type for JalreZa framework exceptions.
    /// This exception is not intended to be used for business application
    /// business rule and validation failures. It is intended to be used
    /// for general system failures in an abstract and generic way. These
    /// exceptions can catch many types of errors from many places, so it
    /// is important to define and ErrorCode and HelpLink value which
    /// refer to a context specific definition of the error in the User
    /// manual and/or online help system.
    ///</summary>
    [Serializable]
    public class AvalancheException : Exception
    {
        /// <summary>
        /// Gets the error code associated with this exception.
        /// These codes are specific to the context in which the
        /// exeption was raised, and can be research in the User
        /// manual or online help system for a full description
        /// of the error.
        /// </summary>
        public string ErrorCode { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating that the execution report mode that should be applied to this exception element.
        /// </summary>
        public ExceptionReportMode ReportMode { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public AvalancheException() : base()
        {
            // The parameterless constructor leaves ErrorCode null and matches the Never default
            // used by the other constructors.
            ReportMode = ExceptionReportMode.Never;
        }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        /// <param name="message">
        /// Message describing the exception.
        /// </param>
        /// <param name="reportMode">
        /// Mode that should be applied to this exception element on reporting.
        /// <remarks>Default is <see cref="ExceptionReportMode.Never"/>.</remarks>
        /// </param>
        public AvalancheException(string message, ExceptionReportMode reportMode = ExceptionReportMode.Never) : base(message)
        {
            ReportMode = reportMode;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="errorCode">Error code.</param>
        /// <param name="reportMode">
        /// Mode that should be applied to this exception element on reporting.
        /// <remarks>Default is <see cref="ExceptionReportMode.Never"/>.</remarks>
        /// </param>
        public AvalancheException(string message, string errorCode, ExceptionReportMode reportMode = ExceptionReportMode.Never) : base(message)
        {
            ErrorCode = errorCode;
            ReportMode = reportMode;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="info">
        /// The <see cref="SerializationInfo"/> that holds the serialized
        /// object data about the exception being thrown.
        /// </param>
        /// <param name="context">The <see cref="StreamingContext"/> that
        /// contains contextual information about the source
        /// or destination.
        /// </param>
        public AvalancheException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
          : base(info, context)
        {
            // Older payloads may lack ErrorCode, so it is read only when present; ReportMode has
            // no such guard and is required in the stream.
            if (info.GetNameSet().Contains("ErrorCode"))
            {
                ErrorCode = info.GetValue<string>("ErrorCode");
            }
            // Serialized data is expected to include ReportMode; GetValue fails when the entry is
            // absent.
            ReportMode = (ExceptionReportMode)info.GetValue("ReportMode", typeof(ExceptionReportMode));
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="innerException">Inner exception.</param>
        /// <param name="reportMode">
        /// Mode that should be applied to this exception element on reporting.
        /// <remarks>Default is <see cref="ExceptionReportMode.Never"/>.</remarks>
        /// </param>
        public AvalancheException(string message, System.Exception innerException, ExceptionReportMode reportMode = ExceptionReportMode.Never)
          : base(message, innerException)
        {
            ReportMode = reportMode;
        }

        /// <summary>
        /// Wrap any other type of exceptions to a <see cref="AvalancheException"/>.
        /// </summary>
        /// <remarks>
        /// This method is for internal framework use and is not intended to
        /// be called from example code.
        /// </remarks>
        /// <param name="source">Source exception.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public AvalancheException(Exception source) : this(source.Message, source, (source as AvalancheException)?.ReportMode ?? ExceptionReportMode.Never)
        {
            ErrorCode = (source as AvalancheException)?.ErrorCode;
        }

        /// <summary>
        /// Overrides the virtual method to produces an System.Runtime.Serialization.SerializationInfo
        /// with all relevant data populated.
        /// </summary>
        /// <param name="info">
        /// The System.Runtime.Serialization.SerializationInfo to populate with data.
        /// </param>
        /// <param name="context">
        /// The destination (see System.Runtime.Serialization.StreamingContext) for this
        /// serialization.
        /// </param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
        [SecurityPermission(SecurityAction.Demand, Flags=SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
        {
            // ErrorCode and ReportMode are added after the base data so the deserializing
            // constructor can read them by the same names; renaming either breaks round trips with
            // existing payloads.
            base.GetObjectData(info, context);
            // A null ErrorCode is still written, so the deserialized value stays null rather than
            // missing.
            info.AddValue("ErrorCode", ErrorCode);
            info.AddValue("ReportMode", ReportMode);
        }
    }
}
