using System;

namespace JalreZa
{
	/// <summary>
	/// Indicates that a property should by
	/// serialized with the object.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ItemPropertyAttribute : Attribute
	{
		/// <summary>
		/// Gets a value indicating whether the property should by serialized
		/// with the object.
		/// </summary>
		public bool IsItemProperty { get; private set; }

		/// <summary>
		/// Initializes a new instance of <see cref="ItemPropertyAttribute"/>.
		/// </summary>
		/// <param name="isItemProperty">
		/// Value indicating whether the property
		/// should by serialized with the object.
		/// </param>
		public ItemPropertyAttribute(bool isItemProperty)
		{
			// The attribute can be applied with false, so readers must check this flag and not
			// only whether the attribute is present.
			this.IsItemProperty = isItemProperty;
		}
	}
}
