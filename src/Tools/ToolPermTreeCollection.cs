/*
 * Loads the tree nodes for a code, fetching in-process on the server and through the data portal
 * elsewhere, and turns each row into a ToolPermTree through the child factory.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Transport.Client;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolPermTreeCollection : TreeCollectionBase<ToolPermTreeCollection, ToolPermTree>
	{
		/// <summary>
		/// Public, unlike the Get methods on ToolDial and ToolModule, so code outside the assembly
		/// can load the tree directly.
		/// </summary>
		public static ToolPermTreeCollection Get(string code)
		{
			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				ToolPermTreeCollection list = new ToolPermTreeCollection();
				list.Fetch(new Criteria(code));

				return list;
			}

			return DataPortal.Fetch<ToolPermTreeCollection>(new Criteria(code));
		}

		public static Task<ToolPermTreeCollection> GetAsync(string code)
		{
			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				// Moves the synchronous fetch to the thread pool, so the returned task completes
				// when loading finishes.
				return Task.Run(() =>
				{
					ToolPermTreeCollection list = new ToolPermTreeCollection();
					list.Fetch(new Criteria(code));

					return list;
				});
			}

			return DataPortal.FetchAsync<ToolPermTreeCollection>(new Criteria(code));
		}

		private ToolPermTreeCollection()
		{ }

#pragma warning disable 1591
		private ToolPermTreeCollection(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override Func<DataMap, ToolPermTree> GetGetChildMethod()
		{
			return ToolPermTree.Get;
		}
	}
}
