/*
 * Represents one tree node carrying a tool type ID and a stock flag. Each node is created from a
 * DataMap by Get, the factory ToolPermTreeCollection supplies for every row.
 */
using System;
using System.Runtime.Serialization;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolPermTree : TreeBase<ToolPermTree>
	{
		private static readonly IPropertyInfo<int> IDToolTypeProperty = RegisterProperty<int>(p => p.IDToolType);

		public int IDToolType
		{
			get { return ReadProperty(IDToolTypeProperty); }
		}

		/// <summary>
		/// This is a bool here, whereas ToolModuleEntry keeps a ToolPermStock as an int.
		/// </summary>
		private static readonly IPropertyInfo<bool> ToolPermStockProperty = RegisterProperty<bool>(p => p.ToolPermStock);

		public bool ToolPermStock
		{
			get { return ReadProperty(ToolPermStockProperty); }
		}

		internal static ToolPermTree Get(DataMap map)
		{
			return new ToolPermTree(map);
		}

		private ToolPermTree()
		{ }

		private ToolPermTree(DataMap map)
			: base(map)
		{ }

#pragma warning disable 1591
		private ToolPermTree(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
