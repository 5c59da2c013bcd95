using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using JalreZa.Serialization;

namespace JalreZa
{
	/// <summary>
	/// Data access method argument.
	/// </summary>
	[Serializable]
	[SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
	public sealed class Parameter : Tuple<string, object>, ISerializable
	{
		/// <summary>
		/// Gets parameter name.
		/// </summary>
		public string Name => Item1;

		/// <summary>
		/// Gets parameter value.
		/// </summary>
		public object Value => Item2;

		/// <summary>
		/// Initializes a new instance of the <see cref="Parameter"/> class.
		/// </summary>
		/// <param name="name">The name of the parameter.</param>
		/// <param name="value">The value of the parameter.</param>
		public Parameter(string name, object value)
			: base(name, value)
		{ /* Nothing to do */ }

		/// <summary>
		/// Initializes a new instance of the <see cref="Parameter"/> class.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> with serialized data.</param>
		/// <param name="context">The <see cref="StreamingContext"/> that describes the serialization operation that called the deserialization.</param>
		public Parameter(SerializationInfo info, StreamingContext context)
			: this(info.GetString("Name"), info.GetNameSet().Contains("Value") ? info.GetValue("Value", Type.GetType(info.GetString("ValueType"))) : null)
		{ /* Nothing to do */ }

		/// <summary>
		/// Sets the <see cref="SerializationInfo"/> with complete parameter information.
		/// </summary>
		/// <param name="info">The <see cref="SerializationInfo"/> to be filled with data.</param>
		/// <param name="context">The destination (see <see cref="StreamingContext"/>) for this serialization.</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Name is always written, even when it is null.
			info.AddValue("Name", Name);

			// A null value writes neither Value nor ValueType. The deserializing constructor
			// checks for the Value key and restores null.
			if (Value != null)
			{
				info.AddValue("Value", Value);
				// The assembly-qualified name is stored, so Type.GetType also finds a type of
				// another assembly, such as an application enum.
				info.AddValue("ValueType", Value.GetType().AssemblyQualifiedName);
			}
		}
	}
}
