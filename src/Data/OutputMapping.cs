using System;

namespace JalreZa.Data
{
	/// <summary>
	/// Output description of a value: CLR type plus optional size for strings or binaries, or
	/// precision and scale for decimals; unset fields stay 0.
	/// </summary>
	public sealed class OutputMapping
	{
		/// <summary>
		/// The CLR type of data.
		/// </summary>
		public Type Type { get; private set; }

		/// <summary>
		/// The size of the string or binary.
		/// </summary>
		public int Size { get; private set; }

		/// <summary>
		/// Precesition of decimal.
		/// </summary>
		public byte Precision { get; private set; }

		/// <summary>
		/// Scale of decimal.
		/// </summary>
		public byte Scale { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OutputMapping"/> class.
		/// </summary>
		/// <param name="type">The type of the object.</param>
		/// <exception cref="System.ArgumentNullException">type</exception>
		public OutputMapping(Type type)
		{
			// Type is mandatory; every other constructor chains here, so a null type always
			// throws.
			Type = type ?? throw new ArgumentNullException(nameof(type));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OutputMapping"/> class.
		/// </summary>
		/// <param name="type">The type of the object.</param>
		/// <param name="size">The size of the string.</param>
		public OutputMapping(Type type, int size) : this(type)
		{
			Size = size;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OutputMapping"/> class.
		/// </summary>
		/// <param name="type">The type of the object.</param>
		/// <param name="precision">The precision of the decimal.</param>
		/// <param name="scale">The scale of the decimal.</param>
		public OutputMapping(Type type, byte precision, byte scale) : this(type)
		{
			Precision = precision;
			Scale = scale;
		}

		/// <summary>
		/// A null type converts to a null mapping instead of throwing.
		/// </summary>
		public static implicit operator OutputMapping(Type type)
		{
			return type == null ? null : new OutputMapping(type);
		}

		/// <summary>
		/// Tuple forms call the constructors directly, so a tuple with a null type throws
		/// ArgumentNullException.
		/// </summary>
		public static implicit operator OutputMapping((Type type, int size) tuple)
		{
			return new OutputMapping(tuple.type, tuple.size);
		}

		public static implicit operator OutputMapping((Type type, byte precision, byte scale) tuple)
		{
			return new OutputMapping(tuple.type, tuple.precision, tuple.scale);
		}
	}
}
