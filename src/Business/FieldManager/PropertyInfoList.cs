using System.Collections.Generic;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// Contains a list of IPropertyInfo property descriptions.
    /// </summary>
    internal class PropertyInfoList : List<IPropertyInfo>
    {
        /// <summary>
        /// Gets a value indicating whether the
        /// list is locked from changes.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        public PropertyInfoList() : base() { }

        /// <summary>
        /// Creates an instance of the type.
        /// </summary>
        /// <param name="list">Existing list of properties to clone into this list.</param>
        public PropertyInfoList(IList<IPropertyInfo> list) : base(list) { }
    }
}
