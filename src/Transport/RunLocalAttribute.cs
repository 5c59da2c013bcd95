using System;

namespace JalreZa.Transport
{
    /// <summary>
    /// Indicates which operations may
    /// run locally instead of always
    /// using the DataPortal.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RunLocalAttribute : Attribute
    {
        /// <summary>
        /// Gets a value indicating the operation
        /// that will be allowed to run locally.
        /// </summary>
        public DataPortalOperation Operation { get; private set; }

        /// <summary>
        /// Private so the attribute cannot be applied without naming an operation.
        /// </summary>
        private RunLocalAttribute() { }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        /// <param name="operation">
        /// Determines which operation can run locally.
        /// </param>
        public RunLocalAttribute(DataPortalOperation operation)
        {
            // Each instance names one operation; stack several attributes to allow more than one.
            Operation = operation;
        }
    }
}
