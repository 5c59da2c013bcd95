/*
 * Pairs a property name with a collection of values to test membership against, and serializes
 * both along with the value's runtime type so the value is read back as that type.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Serialization;

namespace JalreZa.Tools
{
	[Serializable]
	public class ContainsCriteria : DialFilteringCriteria
	{
		private Type _valueType;

		public string PropertyName { get; private set; }

		public object PropertyValue { get; private set; }

		public ContainsCriteria(string propertyName, object values)
		{
			PropertyName = propertyName;
			PropertyValue = values;
			// Taken from the argument itself, so a null values argument throws
			// NullReferenceException here.
			_valueType = values.GetType();
		}

#pragma warning disable 1591
		private ContainsCriteria(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override void OnGetState(SerializationInfo info)
		{
			base.OnGetState(info);

			info.AddValue("PropertyName", PropertyName);
			info.AddValue("_valueType", _valueType);
			info.AddValue("PropertyValue", PropertyValue, _valueType);
		}

		protected override void OnSetState(SerializationInfo info)
		{
			base.OnSetState(info);

			PropertyName = info.GetValue<string>("PropertyName");
			// Read before PropertyValue because the next call needs this stored type to
			// deserialize the value.
			_valueType = info.GetValue<Type>("_valueType");


			PropertyValue = info.GetValue("PropertyValue", _valueType);
		}
	}
}
