/*
 * Loads a dial of tool module entries for a code and looks up a single entry by its Code. Get and
 * GetAsync fetch in-process on the server and through the data portal elsewhere. Each row becomes
 * a ToolModuleEntry through the child factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Transport.Client;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolModule : DialBase<ToolModule, ToolModuleEntry>
	{
		/// <summary>
		/// Excluded from serialization, so a deserialized copy starts with null and rebuilds the
		/// dictionary on its first lookup.
		/// </summary>
		[NonSerialized]
		private Dictionary<string, ToolModuleEntry> _entriesCache;

		public ToolModuleEntry GetToolModuleEntry(string code)
		{
			// Built once from the current entries on the first lookup, and entries added later are
			// not in it. Duplicate codes make ToDictionary throw, a null code makes TryGetValue
			// throw, and an unknown code returns null.
			if (_entriesCache == null)
				_entriesCache = this.ToDictionary(k => k.Code, v => v);

			ToolModuleEntry entry;

			return (_entriesCache.TryGetValue(code, out entry) ? entry : null);
		}

		internal static ToolModule Get(string code)
		{
			Criteria criteria = new Criteria(code);

			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				ToolModule dial = new ToolModule();
				dial.Fetch(criteria);

				return dial;
			}

			return DataPortal.Fetch<ToolModule>(criteria);
		}

		internal static Task<ToolModule> GetAsync(string code)
		{
			Criteria criteria = new Criteria(code);

			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				return Task.Run(() =>
				{
					ToolModule dial = new ToolModule();
					dial.Fetch(criteria);

					return dial;
				});
			}

			return DataPortal.FetchAsync<ToolModule>(criteria);
		}

		private ToolModule()
		{ }

		private ToolModule(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override Func<DataMap, ToolModuleEntry> GetGetChildMethod()
		{
			return ToolModuleEntry.Get;
		}
	}
}
