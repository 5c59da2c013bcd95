/*
 * Holds one tool module row, created from a DataMap by Get, the factory ToolModule uses for each
 * fetched row. Its integer and string values are exposed only through getters backed by static
 * registered descriptors, so an entry is read-only after loading.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolModuleEntry : DialEntryBase<ToolModuleEntry>
	{
		/// <summary>
		/// Registered once for the type; the getter reads this descriptor's value from the
		/// instance, and no setter exists.
		/// </summary>
		private static readonly IPropertyInfo<int> IDToolProperty = RegisterProperty<int>(p => p.IDTool);

		public int IDTool
		{
			get { return ReadProperty(IDToolProperty); }
		}

		private static readonly IPropertyInfo<string> TipProperty = RegisterProperty<string>(p => p.Tip);

		public string Tip
		{
			get { return ReadProperty(TipProperty); }
		}

		private static readonly IPropertyInfo<string> ClassProperty = RegisterProperty<string>(p => p.Class);

		public string Class
		{
			get { return ReadProperty(ClassProperty); }
		}

		private static readonly IPropertyInfo<int> ToolPermProperty = RegisterProperty<int>(p => p.ToolPerm);

		public int ToolPerm
		{
			get { return ReadProperty(ToolPermProperty); }
		}

		private static readonly IPropertyInfo<int> ToolPermStockProperty = RegisterProperty<int>(p => p.ToolPermStock);

		public int ToolPermStock
		{
			get { return ReadProperty(ToolPermStockProperty); }
		}

		private static readonly IPropertyInfo<string> BaseClassProperty = RegisterProperty<string>(p => p.BaseClass);

		public string BaseClass
		{
			get { return ReadProperty(BaseClassProperty); }
		}

		/// <summary>
		/// Held as an int rather than a bool, so callers compare it as a number.
		/// </summary>
		private static readonly IPropertyInfo<int> OfflineProperty = RegisterProperty<int>(p => p.Offline);

		public int Offline
		{
			get { return ReadProperty(OfflineProperty); }
		}

		internal static ToolModuleEntry Get(DataMap map)
		{
			return new ToolModuleEntry(map);
		}

		private ToolModuleEntry(DataMap map)
			: base(map)
		{ }

		/// <summary>
		/// Private like the DataMap constructor, so new entries come only from Get or from
		/// deserialization.
		/// </summary>
		private ToolModuleEntry()
		{ }

#pragma warning disable 1591
		private ToolModuleEntry(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
