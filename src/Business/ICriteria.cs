using JalreZa.Data;

namespace JalreZa.Business
{
    /// <summary>
    /// Base interface for all criteria objects.
    /// </summary>
    public interface ICriteria : IManagedProperties
    {
        /// <summary>
        /// Returns a DataMap, the same type IPersister takes as its parameters.
        /// </summary>
        DataMap GetParameters();
    }
}
