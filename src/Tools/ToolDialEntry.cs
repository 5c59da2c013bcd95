/*
 * Represents one row of a tool dial, built from a DataMap by Get, which ToolDial passes to its
 * fetch as the per-row factory. Each value is a string, a flag or a timestamp, exposed through a
 * getter backed by a registered property descriptor. None of these properties has a setter here,
 * so an entry's values stay as they were loaded. Both constructors are private, so new instances
 * come only from Get or from deserialization.
 */
using System;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Business.FieldManager;
using System.Runtime.Serialization;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolDialEntry : DialEntryBase<ToolDialEntry>
	{
		/// <summary>
		/// Each descriptor is static and readonly, so it is registered once for the type. The
		/// matching getter reads the value held for it by the instance.
		/// </summary>
		private static readonly IPropertyInfo<string> TypeProperty = RegisterProperty<string>(p => p.Type);

		public string Type
		{
			get { return ReadProperty(TypeProperty); }
		}

		private static readonly IPropertyInfo<string> BOTypeProperty = RegisterProperty<string>(p => p.BOType);

		public string BOType
		{
			get { return ReadProperty(BOTypeProperty); }
		}

		private static readonly IPropertyInfo<string> LoadSQLProperty = RegisterProperty<string>(p => p.LoadSQL);

		public string LoadSQL
		{
			get { return ReadProperty(LoadSQLProperty); }
		}

		private static readonly IPropertyInfo<string> ValueMemberProperty = RegisterProperty<string>(p => p.ValueMember);

		public string ValueMember
		{
			get { return ReadProperty(ValueMemberProperty); }
		}

		private static readonly IPropertyInfo<string> DisplayMemberProperty = RegisterProperty<string>(p => p.DisplayMember);

		public string DisplayMember
		{
			get { return ReadProperty(DisplayMemberProperty); }
		}

		private static readonly IPropertyInfo<string> IconMemberProperty = RegisterProperty<string>(p => p.IconMember);

		public string IconMember
		{
			get { return ReadProperty(IconMemberProperty); }
		}

		private static readonly IPropertyInfo<bool> IsServerStaticProperty = RegisterProperty<bool>(p => p.IsServerStatic);

		public bool IsServerStatic
		{
			get { return ReadProperty(IsServerStaticProperty); }
		}

		private static readonly IPropertyInfo<string> DataConnectionStringCodeProperty = RegisterProperty<string>(p => p.DataConnectionStringCode);

		public string DataConnectionStringCode
		{
			get { return ReadProperty(DataConnectionStringCodeProperty); }
		}

		private static readonly IPropertyInfo<bool> PreloadProperty = RegisterProperty<bool>(p => p.Preload);

		public bool Preload
		{
			get { return ReadProperty(PreloadProperty); }
		}

		private static readonly IPropertyInfo<bool> ClientCacheProperty = RegisterProperty<bool>(p => p.ClientCache);

		public bool ClientCache
		{
			get { return ReadProperty(ClientCacheProperty); }
		}
		/// <summary>
		/// This belongs to the entry and is separate from the Timestamp that ToolDial.Fetch sets on
		/// the dial itself.
		/// </summary>
		private static readonly IPropertyInfo<DateTime> TimestampProperty = RegisterProperty<DateTime>(p => p.Timestamp);

		public DateTime Timestamp
		{
			get { return ReadProperty(TimestampProperty); }
		}

		/// <summary>
		/// The signature matches Func&lt;DataMap, ToolDialEntry&gt;, so it can be passed as a
		/// method group to the dial's fetch and returned from GetGetChildMethod.
		/// </summary>
		internal static ToolDialEntry Get(DataMap map)
		{
			return new ToolDialEntry(map);
		}

		private ToolDialEntry(DataMap map)
			: base(map)
		{ }

		/// <summary>
		/// Private like the DataMap constructor, so outside code cannot create an entry without
		/// going through Get.
		/// </summary>
		private ToolDialEntry()
		{ }

#pragma warning disable 1591
		private ToolDialEntry(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
