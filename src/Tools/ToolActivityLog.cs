/*
 * Records one tool-usage event as a command object. A caller passes a tool code and value to
 * ExecuteAsync, which hands the command to the data portal. There DataPortalExecute runs Execute,
 * which writes the row through the persister together with the current user's ID. Both values have
 * private setters, so they are fixed once the private constructor has run.
 */
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Business.FieldManager;
using JalreZa.Services;
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using JalreZa.Transport.Client;

namespace JalreZa.Tools
{
	[Serializable]
	public sealed class ToolActivityLog : CommandBase<ToolActivityLog>
	{
		private static IPropertyInfo<string> ToolCodeProperty = RegisterProperty<string>(p => p.ToolCode);

		public string ToolCode
		{
			get { return ReadProperty(ToolCodeProperty); }
			private set { LoadProperty(ToolCodeProperty, value); }
		}

		private static IPropertyInfo<string> ValueProperty = RegisterProperty<string>(p => p.Value);

		public string Value
		{
			get { return ReadProperty(ValueProperty); }
			private set { LoadProperty(ValueProperty, value); }
		}

		public static Task ExecuteAsync(string toolCode, string value)
		{
			return DataPortal.ExecuteAsync(new ToolActivityLog(toolCode, value));
		}

		private ToolActivityLog(string toolCode, string value)
		{
			ToolCode = toolCode;
			Value = value;
		}

#pragma warning disable 1591
		private ToolActivityLog(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		private void Execute()
		{
			var persister = ServiceProvider.GetService<IPersister>();

			// The capacity matches the three parameters. The user ID comes from the identity
			// active where the command executes, not from the caller's arguments.
			DataMap parameters = new DataMap(3)
			{
				{ "ToolCode", ToolCode },
				{ "Value", Value },
				{ "IDUser", ApplicationContext.User.Identity.IDUser },
			};

			persister.Execute("pToolActivityLog_I", parameters, -1, true);
		}

		protected override void DataPortalExecute()
		{
			Execute();
		}
	}
}
