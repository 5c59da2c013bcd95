using System;

namespace JalreZa
{
    /// <summary>
    /// Indicates that an assembly is an JalreZa library.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class AvalancheLibraryAttribute : Attribute
    {
        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        public AvalancheLibraryAttribute()
        {
        }
    }
}
