/*
 * Stores a property name and a substring pattern for text matching, and writes both into the
 * serialization state after the base class's own fields.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Serialization;

namespace JalreZa.Tools
{
	[Serializable]
	public class LikeCriteria : DialFilteringCriteria
	{
		public string PropertyName { get; private set; }
		/// <summary>
		/// The expression builder matches this as a literal substring, not as a wildcard pattern.
		/// </summary>
		public string Pattern { get; private set; }

		public LikeCriteria(string propertyName, string pattern)
		{
			PropertyName = propertyName;
			Pattern = pattern;
		}

#pragma warning disable 1591
		private LikeCriteria(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override void OnGetState(SerializationInfo info)
		{
			base.OnGetState(info);
			info.AddValue("PropertyName", PropertyName);
			info.AddValue("Pattern", Pattern);
		}

		protected override void OnSetState(SerializationInfo info)
		{
			base.OnSetState(info);
			PropertyName = info.GetValue<string>("PropertyName");
			Pattern = info.GetValue<string>("Pattern");
		}
	}
}
