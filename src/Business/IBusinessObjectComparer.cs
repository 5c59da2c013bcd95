using System;

namespace JalreZa.Business
{
    /// <summary>
    /// Compares unique ID of a business object to the specified object.
    /// </summary>
    public interface IBusinessObjectComparer
    {
        /// <summary>
        /// Returns true if the business object ID equals the specified object.
        /// </summary>
        /// <param name="obj">Object to compare with.</param>
        bool EqualsByUniqueID(object obj);
    }
}
