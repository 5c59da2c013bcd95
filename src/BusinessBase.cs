using System;
using JalreZa.Business;
using System.Runtime.Serialization;

namespace JalreZa
{
    /// <summary>
    /// This is the base class from which most business objects will be derived.
    /// </summary>
    /// <typeparam name="T">Type of the business object being defined.</typeparam>
    [Serializable]
    [BusinessObjectDataLock]
    public abstract class BusinessBase<T> : JalreZa.Business.BusinessBase<T>
        where T : BusinessBase<T>
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        protected BusinessBase()
        {
        }

        /// <summary>
        /// Creates an instance of the type for the purpose of
        /// deserialization.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        protected BusinessBase(
        SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion
    }
}
