/*
 * Tests change-history logging into the objecthistoryvaluequeue table, building and round-tripping
 * exception reports, translating server exceptions, and handling faulted tasks, all against the
 * test database. The constructor seeds a login user, two object property rows and an
 * ObjectPropertyX dial once for the whole run. Most tests then log in and record the highest queue
 * id with Mark. After saving objects, they compare the rows written since that mark, which Since
 * renders as "object:property=value:user" entries joined by ";". Audited provides a customizer, a
 * property whose logging throws, and scripted fetch failures. The shared TestServices collects
 * reports and handled task exceptions.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JalreZa.Business.FieldManager;
using JalreZa.Business.ObjectLogging;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;
using JalreZa.Caching;
using JalreZa.ExceptionReporting;
using JalreZa.Extensions;
using JalreZa.Security;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Transport.Server;
using Xunit;

namespace JalreZa.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// The lock and flag make the seeding below run once per process, even though xUnit calls
        /// this constructor for every test.
        /// </summary>
        private static readonly object _seedLock = new object();
        private static bool _seeded;

        public HistoryTests()
        {
            TestHost.Ensure();
            lock (_seedLock)
            {
                if (_seeded)
                    return;
                // The flag is set before seeding starts, so if a seeding step throws, later tests
                // do not retry it.
                _seeded = true;
                Db.AddUser("history", "pw");
                // Credit gets a value provider and Name has none, which is why Credit appears as
                // "credit 3" rather than 3 in the logging tests.
                Db.Execute("INSERT INTO objectpropertyx (code, name, valueprovider) VALUES ('Customer.Credit', 'Credit', 'pcustomer_credit'), ('Customer.Name', 'Name', NULL)");
                Db.AddDial("ObjectPropertyX", typeof(Business.ObjectPropertyDial).FullName, "SELECT * FROM objectpropertyx ORDER BY id");
                DialCache.RemoveDial("Dial");
            }
        }

        /// <summary>
        /// Asserting the login result makes a failed login stop the test here, instead of letting
        /// it log rows under another user.
        /// </summary>
        private static void Login() => Assert.True(Principal.Login("history", "pw"));

        /// <summary>
        /// Returns the highest queue id, or 0 on an empty table thanks to coalesce. Any row with a
        /// greater id was written after the mark.
        /// </summary>
        private static int Mark() => Db.Scalar<int>("SELECT coalesce(max(id), 0) FROM objecthistoryvaluequeue");

        /// <summary>
        /// Joins the rows after mark in id order as "idobject:propertycode=value:iduser". An
        /// idobject equal to id is printed as "#" and a null value as "-". For example, if object
        /// 41 saved Name=Hist as user 5 and id is 41, the result is "#:Customer.Name=Hist:5". When
        /// there are no rows, string_agg returns NULL, so Since returns null.
        /// </summary>
        private static string Since(int mark, int id = 0) => Db.Scalar<string>(
            "SELECT string_agg(CASE WHEN idobject = $2 THEN '#' ELSE idobject::text END || ':' || objectpropertycode || '=' || coalesce(value, '-') || ':' || iduser, ';' ORDER BY id) FROM objecthistoryvaluequeue WHERE id > $1",
            mark, id);

        /// <summary>
        /// The IDUser of the logged-in identity, used to build the expected user field of each row.
        /// </summary>
        private static int User => ApplicationContext.User.Identity.IDUser;

        [Fact]
        public void SavingLogsTheChangedProperties()
        {
            Login();
            var mark = Mark();
            var customer = Customer.New();
            customer.Name = "Hist";
            customer.Credit = 3m;
            customer = customer.Save();
            // A new object logs every property that was set, in this order. Credit is logged as
            // "credit 3" rather than the raw decimal.
            Assert.Equal($"#:Customer.Name=Hist:{User};#:Customer.Credit=credit 3:{User}", Since(mark, customer.ID));
            // The dial code registered during seeding resolves to the ObjectPropertyDial type.
            Assert.IsType<Business.ObjectPropertyDial>(Components.ToolSupport.GetDial("ObjectPropertyX"));

            mark = Mark();
            customer.Email = "hist@example.org";
            customer.Save();
            // Once the object is old, a second save logs only the changed Email property; Name and
            // Credit are not written again.
            Assert.Equal($"#:Customer.Email=hist@example.org:{User}", Since(mark, customer.ID));
        }

        /// <summary>
        /// Each case gives the expected rows after saving two new items, and after changing the
        /// first item and removing the second. Rows replaces object ids with "A" or "B" and drops
        /// the user field.
        /// </summary>
        [Theory]
        [InlineData(LogType.ConstrainedCollection, "A:Customer.Name=a1;B:Customer.Name=b1", "A:Customer.Name=a2")]
        [InlineData(LogType.FreeCollection, "A:Customer.Name=a1||b1", "B:Customer.Name=b1||a2")]
        [InlineData(LogType.FreeCollectionDirtyOnly, "A:Customer.Name=a1||b1", "A:Customer.Name=a2")]
        public void ListsLogTheirItemsByTheirLogType(LogType logType, string added, string changed)
        {
            Login();
            var list = CustomerList.New(logType);
            foreach (var name in new[] { "a1", "b1" })
            {
                var customer = Customer.New();
                customer.Name = name;
                // AddLogged is called for each item; the rows are read only after the save below.
                list.AddLogged(customer);
            }
            var mark = Mark();
            // Save returns the saved list, and the item ids are read from that list.
            list = list.Save();
            var ids = list.Select(i => i.ID).ToArray();
            // Splits each row on ":" and keeps the object id and the property=value part. The
            // first item's id becomes "A:" and any other id becomes "B:". For example, with ids[0]
            // = 41, "41:Customer.Name=a1:5" becomes "A:Customer.Name=a1". Since is called without
            // an id here, so no "#" appears.
            string Rows(int since) => string.Join(";", Since(since).Split(';').Select(i => i.Split(':')).Select(i => (i[0] == ids[0].ToString() ? "A:" : "B:") + i[1]));
            Assert.Equal(added, Rows(mark));

            mark = Mark();
            list[0].Name = "a2";
            // The removal happens in the same save as the rename, so the expected rows for each
            // log type reflect both changes.
            list.RemoveAt(1);
            list.Save();
            Assert.Equal(changed, Rows(mark));
        }

        [Fact]
        public void CustomizerTakesOverOrAddsToTheEntries()
        {
            Login();
            var mark = Mark();
            var audited = Audited.New();
            audited.Name = "n";
            audited.Customize = "add";
            // Audited's update sets its ID to 500 without touching the database, so its rows show
            // 500 literally.
            audited = audited.Save();
            // With "add", the default Name entry is written first and the customizer then appends
            // its Audited.Custom entry.
            Assert.Equal($"500:Audited.Name=n:{User};500:Audited.Custom=add:{User}", Since(mark));

            mark = Mark();
            audited.Name = "m";
            audited.Customize = "replace";
            audited.Save();
            // With "replace", the default entries are skipped, so the Name change is not logged
            // and only the custom row remains.
            Assert.Equal($"500:Audited.Custom=replace:{User}", Since(mark));
        }

        [Fact]
        public void XmlModeWritesTheSameValues()
        {
            Login();
            // Switches the queue to XML mode. The finally block restores "Table" even if an
            // assertion fails, so later tests use table mode again.
            ApplicationContext.ConfigurationManager.SetValue("ObjectPropertyValueQueueMode", "XML");
            try
            {
                var mark = Mark();
                var customer = Customer.New();
                customer.Name = "Xml";
                customer.Credit = 4m;
                customer = customer.Save();
                // XML mode must produce exactly the same rows as table mode.
                Assert.Equal($"#:Customer.Name=Xml:{User};#:Customer.Credit=credit 4:{User}", Since(mark, customer.ID));
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("ObjectPropertyValueQueueMode", "Table");
            }
        }

        [Fact]
        public void FailuresLogNothingAndLoggingFailuresAreReported()
        {
            Login();
            var mark = Mark();
            var customer = Customer.New();
            customer.Name = "Fails";
            // FailOnSave makes the save throw, and a null result from Since shows that no row was
            // written.
            customer.FailOnSave = true;
            Assert.Throws<DataPortalException>(() => customer.Save());
            Assert.Null(Since(mark));

            // Counts the reports already collected so that only the ones this save adds are
            // examined.
            var reports = TestServices.Reports.Count;
            var audited = Audited.New();
            audited.Risky = "r";
            // The save itself does not throw even though logging Risky fails.
            audited.Save();
            Assert.Null(Since(mark));
            // Nothing reaches the queue, and exactly one new report carries the exception thrown
            // by Risky's value function.
            Assert.Equal("Risky can not be logged.", TestServices.Reports.Skip(reports).Single().ExceptionInfo.Message);
        }

        [Fact]
        public void ReportCarriesTheExceptionUserFormAndApplication()
        {
            // Sets an identity directly instead of logging in, so every field copied into
            // IdentityInfo has a known value.
            Principal.SetToAuthenticatedIdentity(new IdentityData { IsAuthenticated = true, IDUser = 7, IDSession = 70, IDOwner = 1, IDBranch = 2, IDStock = 3, UserName = "Reporter" });
            // These configuration values are read back through ApplicationInfo.Get below.
            ApplicationContext.ConfigurationManager.SetValue("ApplicationCode", "JZ");
            ApplicationContext.ConfigurationManager.SetValue("ApplicationName", "JalreZa tests");
            ApplicationContext.ConfigurationManager.SetValue("ApplicationVersion", "1.0");
            Exception thrown;
            try
            {
                // The exception is actually thrown so that it has a stack trace. The formatted
                // text is expected to contain indented lines.
                throw new InvalidOperationException("Broken.", new TimeoutException("Slow."));
            }
            catch (Exception ex)
            {
                thrown = ex;
            }

            var report = ExceptionReport.Get(ExceptionInfo.Get(thrown), IdentityInfo.Get(ApplicationContext.User.Identity), FormInfo.Get("F1", "Orders"), ApplicationInfo.Get());
            Assert.Equal("Broken.", report.ExceptionInfo.Message);
            Assert.Contains("Slow.", report.ExceptionInfo.Exception);
            Assert.Contains("\n  ", report.ExceptionInfo.FormattedException);
            // AuthenticationType is expected to be "Avalanche" for this identity.
            Assert.Equal((7, 70, 3, "Reporter", "Avalanche"), (report.IdentityInfo.IDUser, report.IdentityInfo.IDSession, report.IdentityInfo.IDStock, report.IdentityInfo.Name, report.IdentityInfo.AuthenticationType));
            Assert.Equal(("F1", "Orders", "JZ", "JalreZa tests", "1.0"), (report.FormInfo.Code, report.FormInfo.Name, report.ApplicationInfo.Code, report.ApplicationInfo.Name, report.ApplicationInfo.Version));

            var formatter = ServiceProvider.GetService<IExceptionReportFormatter>();
            // Serializes the report with the registered formatter and reads it back. A sample
            // field from each part of the report is compared, including CreateTime.
            var copy = formatter.Deserialize(formatter.Serialize(report));
            Assert.Equal((report.CreateTime, report.ExceptionInfo.Exception, report.IdentityInfo.IDBranch, report.FormInfo.Name, report.ApplicationInfo.Version),
                (copy.CreateTime, copy.ExceptionInfo.Exception, copy.IdentityInfo.IDBranch, copy.FormInfo.Name, copy.ApplicationInfo.Version));

            // An empty exception message is reported as "???".
            Assert.Equal("???", ExceptionInfo.Get(new Exception("")).Message);
            // The Empty infos leave the form code null or empty, and NullIfEmpty lets one
            // assertion accept either.
            Assert.Null(ExceptionReport.Get(ExceptionInfo.Get(thrown), IdentityInfo.Empty(), FormInfo.Empty(), ApplicationInfo.Empty()).FormInfo.Code.NullIfEmpty());
        }

        [Fact]
        public void ServerReportsAndTranslatesExceptions()
        {
            Login();
            var reports = TestServices.Reports.Count;
            // A missing object arrives as a DataPortalException wrapping an AvalancheException
            // with code NotFound and report mode Always, and it produces one report.
            var notFound = Assert.Throws<DataPortalException>(() => Customer.Get(-2));
            Assert.Equal(("NotFound", ExceptionReportMode.Always), (((AvalancheException)notFound.InnerException).ErrorCode, ((AvalancheException)notFound.InnerException).ReportMode));
            Assert.Equal("The requested object was not found.", TestServices.Reports.Skip(reports).Single().ExceptionInfo.Message);

            var timeout = Assert.Throws<DataPortalException>(() => Audited.Get("timeout"));
            // The server turns a TimeoutException into an AvalancheException with code "Timeout"
            // and its own message.
            Assert.Equal(("Timeout", "The server timed out."), (((AvalancheException)timeout.InnerException).ErrorCode, timeout.InnerException.Message));
            var quiet = Assert.Throws<DataPortalException>(() => Audited.Get("quiet"));
            Assert.Equal("Quiet", ((AvalancheException)quiet.InnerException).ErrorCode);
            // Only the NotFound failure has produced a report so far: neither the timeout nor the
            // quiet failure, whose mode is Never, added one.
            Assert.Equal(reports + 1, TestServices.Reports.Count);

            var other = Assert.Throws<DataPortalException>(() => Audited.Get("other"));
            // An exception the server does not translate stays two levels deep, below the
            // DataPortalException and its inner exception, and is still reported.
            Assert.IsType<NotSupportedException>(other.InnerException.InnerException);
            Assert.Equal("Other failure.", TestServices.Reports.Last().ExceptionInfo.Message);
        }

        [Fact]
        public void FaultedTaskGoesToTheRootHandler()
        {
            var failure = new InvalidOperationException("Background failure.");
            Task.FromException(failure).HandleException();
            // The handler records the exception on another thread, so the test polls for up to
            // five seconds. It locks the shared list while reading it. The recorded exception
            // wraps the original one, so the original is matched through InnerException.
            Assert.True(SpinWait.SpinUntil(() => { lock (TestServices.HandledTaskExceptions) return TestServices.HandledTaskExceptions.Any(i => i.InnerException == failure); }, 5000));
        }
    }

    internal static class StringTestExtensions
    {
        /// <summary>
        /// Turns both null and empty into null, so a test can assert on either with Assert.Null.
        /// </summary>
        public static string NullIfEmpty(this string value) => string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// A logged object that customizes its entries, has a property that can't be logged, and
    /// fails its fetch as asked.
    /// </summary>
    [Serializable]
    public sealed class Audited : BusinessBase<Audited>, ILogChange, ILogChangeCustomizer
    {
        /// <summary>
        /// The key property; it is set only in DataPortalUpdate.
        /// </summary>
        public static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID, new PropertyMetadata.Key());
        public int ID => GetProperty(IDProperty);
        public static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name, new LogHistory("Audited.Name"));
        public string Name { get { return GetProperty(NameProperty); } set { SetProperty(NameProperty, value); } }
        /// <summary>
        /// The value function for Risky always throws, which is how the tests check that a failed
        /// logging step is reported without failing the save.
        /// </summary>
        public static readonly IPropertyInfo<string> RiskyProperty = RegisterProperty<string>(p => p.Risky,
            new LogHistory("Audited.Risky", null, (Func<object, IPropertyInfo, object>)((o, p) => throw new InvalidOperationException("Risky can not be logged."))));
        public string Risky { get { return GetProperty(RiskyProperty); } set { SetProperty(RiskyProperty, value); } }

        /// <summary>
        /// NonSerialized, so this field is not written with the object's serialized data.
        /// </summary>
        [NonSerialized]
        public string Customize;

        /// <summary>
        /// Single is the log type for one object; the list-based types appear in the list tests.
        /// </summary>
        public LogType LogType => LogType.Single;

        public void LoggingObject(LoggingObjectData data)
        {
            data.DefaultImplementation();
        }

        /// <summary>
        /// Any value other than "replace", including null, keeps the default entries. Any non-null
        /// value adds an Audited.Custom entry holding that value under the object's ID.
        /// </summary>
        public void LogObject(LogObjectData data)
        {
            if (Customize != "replace")
                data.DefaultImplementation();
            if (Customize != null)
                data.ValueQueue.AddNew(ID, "Audited.Custom", Customize);
        }

        public static Audited New() => new Audited();

        public static Audited Get(string failure) => DataPortal.Fetch<Audited>(new NameCriteria(failure));

        /// <summary>
        /// Every fetch throws. The criteria name selects a timeout, a quiet AvalancheException with
        /// report mode Never, or any other failure as NotSupportedException.
        /// </summary>
        protected override void DataPortalFetch(object criteria)
        {
            switch (((NameCriteria)criteria).Name)
            {
                case "timeout":
                    throw new TimeoutException();
                case "quiet":
                    throw new AvalancheException("Quiet failure.", "Quiet", ExceptionReportMode.Never);
                default:
                    throw new NotSupportedException("Other failure.");
            }
        }

        /// <summary>
        /// Instead of writing to the database, the update assigns the fixed ID 500 and marks the
        /// object old, so later saves count as changes.
        /// </summary>
        protected override void DataPortalUpdate()
        {
            LoadProperty(IDProperty, 500);
            MarkOld();
        }

        private Audited()
        {
        }

        private Audited(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
