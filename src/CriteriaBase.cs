using System;
using System.Diagnostics.CodeAnalysis;
using JalreZa.Data;
using JalreZa.Extensions;
using JalreZa.Business;

namespace JalreZa
{
	/// <summary>
	/// Provides a default base class for criteria.
	/// </summary>
	[Serializable]
	public abstract class CriteriaBase<T> : ManagedObjectBase<T>, ICriteria
		where T : CriteriaBase<T>
	{
		#region  Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="CriteriaBase{T}"/> class.
		/// </summary>
		protected CriteriaBase()
		{ /* required by MobileFormatter */ }

		/// <summary>
		/// Initializes a new instance of the <see cref="CriteriaBase{T}"/> class.
		/// </summary>
		/// <param name="info">Object data.</param>
		/// <param name="context">Serialization context.</param>
		protected CriteriaBase(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{ /* required by MobileFormatter */ }

		#endregion

		#region Public methods

		/// <summary>
		/// Returns a map containing the property values for this criteria.
		/// </summary>
		/// <returns>Parameter map.</returns>
		public virtual DataMap GetParameters()
		{
			// Passing null means no extra parameters are merged.
			return GetParameters(null);
		}

		/// <summary>
		/// Returns a map containing the property values for this criteria.
		/// </summary>
		/// <param name="additionalParameters">Additional parameters to be merged into the returned map.</param>
		/// <returns>Parameter map.</returns>
		public virtual DataMap GetParameters(DataMap additionalParameters)
		{
			var addCount = additionalParameters?.Count ?? 0;
			var properties = FieldManager.GetRegisteredProperties();
			// Sized for the case where every property and every extra parameter is kept.
			var parameters = new DataMap(properties.Length + addCount);

			for (var i = 0; i < properties.Length; i++)
			{
				var property = properties[i];
				var value = ReadProperty(property);

				// An unset property adds no parameter.
				if (value == null)
					continue;

				// A value equal to the empty value registered for its property type also counts as
				// not filled in and is left out.
				if (EmptyValues.TryGet(property.Type, out var emptyValue))
				{
					if (value.Equals(emptyValue))
						continue;
				}

				parameters.Add((DataMapping)property.Name, value);
			}

			// Extra parameters are added after the property values.
			if (addCount > 0)
				parameters.AddRange(additionalParameters);

			return parameters;
		}

		#endregion
	}
}
