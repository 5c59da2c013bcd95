/*
 * Loads a dial of tool entries identified by a code. Get and GetAsync fetch directly when already
 * running on the server and route through the data portal everywhere else. Either way, Fetch
 * stamps the code and the local load time, then reads rows from a stored procedure and turns each
 * one into a ToolDialEntry.
 */
using System;
using JalreZa.Business;
using JalreZa.Data;
using System.Runtime.Serialization;
using JalreZa.Transport.Client;
using System.Threading.Tasks;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolDial : DialBase<ToolDial, ToolDialEntry>
	{
		internal static ToolDial Get(string code)
		{
			Criteria criteria = new Criteria(code);

			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				ToolDial dial = new ToolDial();
				dial.Fetch(criteria);

				return dial;
			}

			return DataPortal.Fetch<ToolDial>(criteria);
		}

		internal static Task<ToolDial> GetAsync(string code)
		{
			Criteria criteria = new Criteria(code);

			if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
			{
				// Runs the synchronous fetch on a thread-pool thread, so the async variant does
				// not block its caller on the server path.
				return Task.Run(() =>
				{
					ToolDial dial = new ToolDial();
					dial.Fetch(criteria);

					return dial;
				});
			}

			return DataPortal.FetchAsync<ToolDial>(criteria);
		}

		private ToolDial()
		{ }

		private ToolDial(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		protected override void Fetch(Criteria criteria)
		{
			Code = criteria.Code;
			Timestamp = DateTime.Now;

			Fetch(ApplicationContext.DefaultConnectionStringCode, "pToolDial_S", -1, ToolDialEntry.Get);
		}

		protected override Func<DataMap, ToolDialEntry> GetGetChildMethod()
		{
			return ToolDialEntry.Get;
		}
	}
}
