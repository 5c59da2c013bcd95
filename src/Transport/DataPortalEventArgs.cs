using System;

namespace JalreZa.Transport
{
    /// <summary>
    /// Arguments for the server and data portals pre/post events.
    /// </summary>
    public sealed class DataPortalEventArgs : EventArgs
    {
        /// <summary>
        /// All four fields are set only by the constructors and no member changes them later, so an
        /// instance stays as it was built.
        /// </summary>
        DataPortalContext _dataPortalContext;
        DataPortalOperation _operation;

        /// <summary>
        /// Stays null when the three-argument constructor is used, so handlers need a null check
        /// before reading Exception.
        /// </summary>
        Exception _exception;
        Type _objectType;
        /// <summary>
        /// Gets the <see cref="JalreZa.Transport.DataPortalContext"/>
        /// that contains context intormation for the currently executing
        /// data portal operation.
        /// </summary>
        public DataPortalContext DataPortalContext
        {
            get { return _dataPortalContext; }
        }
        /// <summary>
        /// Gets the <see cref="JalreZa.Transport.DataPortalOperation"/> value
        /// indicating the data portal operation being performed.
        /// </summary>
        public DataPortalOperation Operation
        {
            get { return _operation; }
        }

        /// <summary>
        /// Gets the <see cref="Exception"/> that occurred during
        /// an asynchronous operation.
        /// </summary>
        public Exception Exception
        {
            get { return _exception; }
        }

        /// <summary>
        /// Gets the type of the business object.
        /// </summary>
        public Type ObjectType
        {
            get { return _objectType; }
        }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        /// <param name="dataPortalContext">
        /// DataPortalContext object.
        /// </param>
        /// <param name="objectType">
        /// Type of business object.
        /// </param>
        /// <param name="operation">
        /// DataPortalOperation value indicating the operation being performed.
        /// </param>
        public DataPortalEventArgs(DataPortalContext dataPortalContext, Type objectType, DataPortalOperation operation)
        {
            // Arguments are stored as given; a null context or object type is not rejected here.
            _dataPortalContext = dataPortalContext;
            _operation = operation;
            _objectType = objectType;
        }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        /// <param name="dataPortalContext">
        /// DataPortalContext object.
        /// </param>
        /// <param name="objectType">
        /// Type of business object.
        /// </param>
        /// <param name="operation">
        /// DataPortalOperation value indicating the operation being performed.
        /// </param>
        /// <param name="exception">
        /// Exception that occurred during an asynchronous operation.
        /// </param>
        public DataPortalEventArgs(DataPortalContext dataPortalContext, Type objectType, DataPortalOperation operation, Exception exception) : 
            this(dataPortalContext, objectType, operation)
        {
            // The chained constructor has already run, so the other three fields are set before
            // this one.
            _exception = exception;
        }
    }
}
