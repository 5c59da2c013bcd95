/*
 * Supplies the current time in a configured time zone, Central Europe by default. On a server, or
 * when UseLocalDateTime is set, each read converts the machine's UTC time. Otherwise the time is
 * fetched once from the backend through DateTimeCommand and stored with a Stopwatch timestamp, and
 * later reads add the elapsed Stopwatch time to that base. InitializeAsync fetches the base ahead
 * of time so CESTNow need not make the blocking call.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Transport.Client;

namespace JalreZa.Components
{
	public static class DateTimeSupport
	{
		private static readonly TimeZoneInfo _cestTimeZoneInfo;

		private static readonly bool _useLocal;
		private static DateTime _cestNow;
		private static long _cestNowTimestamp;

		static DateTimeSupport()
		{
			_cestNow = DateTime.MinValue;
			// long.MinValue marks that no backend base time has been stored yet.
			_cestNowTimestamp = long.MinValue;

			_cestTimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(ApplicationContext.ConfigurationManager.GetValue("TimeZoneId", "Central Europe Standard Time"));
			_useLocal = ApplicationContext.ConfigurationManager.GetValue("UseLocalDateTime", false);
		}

		public static DateTime CESTNow
		{
			get
			{
				//this use of stopwatch works also clientside
				if (_cestNowTimestamp != long.MinValue)
				{
					// Stopwatch ticks run at Stopwatch.Frequency per second, so at 3,000,000 per
					// second a difference of 3,000,000 becomes 10,000,000 DateTime ticks, which is
					// one second.
					var stopwatchConversionRatio = (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency;
					var diffTimestamp = Stopwatch.GetTimestamp() - _cestNowTimestamp;
					var addTicks = (long)(diffTimestamp * stopwatchConversionRatio);

					return _cestNow.AddTicks(addTicks);
				}

				//what ever is the configuration, on server always use server time
				if (_useLocal || ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
					return LocalCESTNow;

				//initialize the date time from the backend
				SetCestNow(TimeZoneInfo.ConvertTime(DateTimeCommand.Execute(), _cestTimeZoneInfo));

				// The base was just set, so later reads take the Stopwatch path above.
				return _cestNow;
			}
		}

		public static DateTime CESTToday => CESTNow.Date;

		private static void SetCestNow(DateTime cestNow)
		{
			_cestNow = cestNow;
			_cestNowTimestamp = Stopwatch.GetTimestamp();
		}

		public static TimeZoneInfo CESTTimeZoneInfo => _cestTimeZoneInfo;

		internal static DateTime LocalCESTNow => TimeZoneInfo.ConvertTime(DateTime.UtcNow, _cestTimeZoneInfo);

		public static async Task InitializeAsync()
		{
			//don't use backend to get time if (use local time or it is a server ...

			if (!(
				_useLocal ||
				ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server))
				SetCestNow(TimeZoneInfo.ConvertTime(await DateTimeCommand.ExecuteAsync(), _cestTimeZoneInfo));
		}


		[Serializable]
		sealed class DateTimeCommand : CommandBase<DateTimeCommand>
		{
			static readonly IPropertyInfo<DateTime> ResultProperty =
				RegisterProperty<DateTime>(p => p.Result);

			public DateTime Result
			{
				get => ReadProperty(ResultProperty);
				private set => LoadProperty(ResultProperty, value);
			}

			public static DateTime Execute()
			{
				// The result is marked UTC so that TimeZoneInfo.ConvertTime converts it from UTC
				// instead of treating an unspecified kind as local time.
				return DateTime.SpecifyKind(DataPortal.Execute(new DateTimeCommand()).Result, DateTimeKind.Utc);
			}

			public static async Task<DateTime> ExecuteAsync()
			{
				return DateTime.SpecifyKind((await DataPortal.ExecuteAsync(new DateTimeCommand())).Result, DateTimeKind.Utc);
			}

			DateTimeCommand() { }

			DateTimeCommand(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

			protected override void DataPortalExecute()
			{
				Result = DateTime.UtcNow;
			}
		}
	}
}
