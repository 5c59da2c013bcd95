/*
 * Provides the setup shared by every test and scenario process. A static constructor builds the
 * schema, empties the tables and joins the services once. RunScenario starts a scenario in a child
 * process, and TestServices lists the registrations together with recording implementations whose
 * lists tests inspect. An in-memory dial store and direct database helpers complete the file.
 * Tests call TestHost.Ensure first, which triggers the static constructor, and the assembly runs
 * tests one at a time because all this state is process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using JalreZa.Business.ObjectLogging;
using JalreZa.Caching;
using JalreZa.ExceptionReporting;
using JalreZa.Logging;
using JalreZa.Security;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Stubs.Persistence;
using JalreZa.Tools;
using JalreZa.Transport.Server;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalreZa.Tests
{
    /// <summary>
    /// Joins the library once per test run, as an application does: registers the services it
    /// resolves, initializes ServiceProvider and sets the task scheduler. The database tables of
    /// the library and of the tests' own classes are emptied first.
    /// </summary>
    public static class TestHost
    {
        static TestHost()
        {
            // Runs once per process, before first use: the schema script, then a truncate that
            // resets identity sequences and cascades to dependent rows.
            Db.Execute(TestSchema.Sql);
            Db.Execute("TRUNCATE users, userident, userlogin, sessions, userrole, tooldial, toolmodule, toolpermdial, languagex, countryx, " +
                "objectpropertyx, toolactivitylog, objecthistoryvaluequeue, customer, treenode, color RESTART IDENTITY CASCADE");

            TestServices.Join(TestServices.Create());
            // A cache of two principals lets ServiceSupportCachesPrincipals observe an eviction
            // after three users.
            ApplicationContext.ConfigurationManager.SetValue("PrincipalCacheSize", 2);
        }

        /// <summary>
        /// Call first in every test class; the static constructor does the work once.
        /// </summary>
        public static void Ensure()
        {
            // Reaching this forces the static constructor; a user is set only when none exists, so
            // one left by an earlier test stays.
            if (ApplicationContext.User == null)
                Principal.SetToUnauthenticatedIdentity();
        }

        /// <summary>
        /// Runs one of Scenarios in a process of its own and returns what it printed; a failed
        /// scenario fails the test.
        /// </summary>
        public static string RunScenario(string name, params string[] arguments)
        {
            // Starts the test assembly through dotnet with the scenario name first and its
            // arguments after, which Scenarios.Main reads as args[0] and args[1..].
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Assembly.GetExecutingAssembly().Location);
            start.ArgumentList.Add(name);
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                // Standard output is read asynchronously while standard error is drained here, so
                // neither pipe can fill and block the child.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit, such as from an exception in Main, fails the test with both
                // outputs. Trim drops the newline WriteLine adds.
                Assert.True(process.ExitCode == 0, name + " failed: " + output.Result + error);
                return output.Result.Trim();
            }
        }
    }

    /// <summary>
    /// The services the tests register, as an application does; scenario processes use them too.
    /// </summary>
    public static class TestServices
    {
        /// <summary>
        /// The recording services below fill these lists and tests read them; each add locks its
        /// list, since calls can come from other threads.
        /// </summary>
        public static readonly List<ExceptionReport> Reports = new List<ExceptionReport>();
        public static readonly List<Exception> HandledTaskExceptions = new List<Exception>();
        public static readonly List<string> PostAuthenticated = new List<string>();
        public static readonly List<string> PortalHooks = new List<string>();

        /// <summary>
        /// One static instance, so tests can inspect what the library stores in it.
        /// </summary>
        public static readonly MemorySolidDialCache SolidDialCache = new MemorySolidDialCache();

        /// <summary>
        /// Returns a fresh collection on each call, so a scenario can add its own managers before
        /// joining. Both IDataPortalTargetService registrations are kept, and the two
        /// IExceptionHandler interfaces are different types.
        /// </summary>
        public static IServiceCollection Create()
        {
            return new ServiceCollection()
                .AddPostgresPersistence(PostgresPersister.ConnectionString)
                .AddSingleton<ISerializationFormatter, MobileFormatter>()
                .AddSingleton<IIdentityFetcher, IdentityFetcher>()
                .AddSingleton<IIdentityRoleFetcher, IdentityRoleFetcher>()
                .AddSingleton<IPostAuthenticator>(new RecordingPostAuthenticator())
                .AddSingleton<ISessionClientInfo>(new FixedClientInfo())
                .AddSingleton<IPersisterStatementLogger, PersisterStatementLogger>()
                .AddSingleton<ISolidDialCache>(SolidDialCache)
                .AddSingleton<IExceptionReporter>(new RecordingReporter())
                .AddSingleton<ISerializationCodeFormatter>(new IndentingCodeFormatter())
                .AddSingleton<IExceptionFormatter, ExceptionFormatter>()
                .AddSingleton<IExceptionReportFormatter, ExceptionReportFormatter>()
                .AddSingleton<DefaultExceptionHandler>()
                .AddSingleton<Transport.Server.IExceptionHandler>(new TimeoutHandler())
                .AddSingleton<JalreZa.IExceptionHandler>(new RecordingTaskHandler())
                .AddSingleton<IChangeLogger, ObjectHistoryLogger>()
                .AddSingleton<IDataPortalTargetService, ObjectHistoryInvoker>()
                .AddSingleton<IDataPortalTargetService>(new RecordingTargetService());
        }

        public static void Join(IServiceCollection services)
        {
            // ServiceProvider takes the built provider, and the library's task scheduler is set to
            // the thread-pool scheduler.
            Services.ServiceProvider.Initialize(services.BuildServiceProvider());
            Threading.Async.SynchronizationContextTaskScheduler = TaskScheduler.Default;
        }

        internal sealed class RecordingPostAuthenticator : IPostAuthenticator
        {
            public void PostAuthenticate(ISessionIdentity sessionIdentity)
            {
                lock (PostAuthenticated)
                    PostAuthenticated.Add(sessionIdentity.Name + ":" + sessionIdentity.IsAuthenticated);
                // Every call is recorded as name:authenticated; only authenticated identities get
                // stock 77, which login tests compare.
                if (sessionIdentity.IsAuthenticated)
                    sessionIdentity.IDStock = 77;
            }
        }

        internal sealed class FixedClientInfo : ISessionClientInfo
        {
            public string GetIPAddress() => "127.0.0.1";
            public string GetHostName() => "tests";
            public string GetSystemInfo() => "xunit";
        }

        internal sealed class RecordingReporter : IExceptionReporter
        {
            public void Report(ExceptionReport exceptionReport)
            {
                lock (Reports)
                    Reports.Add(exceptionReport);
            }
        }

        internal sealed class IndentingCodeFormatter : ISerializationCodeFormatter
        {
            /// <summary>
            /// Parses the code as XML and returns it indented; text that is not XML throws.
            /// </summary>
            public string Format(string code) => System.Xml.Linq.XDocument.Parse(code).ToString();
        }

        /// <summary>
        /// Turns a TimeoutException on the server into the error the client is told about.
        /// </summary>
        internal sealed class TimeoutHandler : Transport.Server.IExceptionHandler
        {
            public bool HandleException(Exception exception, out AvalancheException clientException)
            {
                // Only a TimeoutException is handled, turned into an AvalancheException with a
                // fixed message. Anything else returns false with a null client exception.
                clientException = exception is TimeoutException ? new AvalancheException("The server timed out.", "Timeout") : null;
                return clientException != null;
            }
        }

        internal sealed class RecordingTaskHandler : JalreZa.IExceptionHandler
        {
            public bool HandleException(Exception exception, object source)
            {
                lock (HandledTaskExceptions)
                    HandledTaskExceptions.Add(exception);
                // Every exception is recorded and reported as handled.
                return true;
            }
        }

        internal sealed class RecordingTargetService : IDataPortalTargetService
        {
            public void OnInvoke(object target, Transport.DataPortalEventArgs e) => Record("invoke", target, e);
            public void OnInvokeComplete(object target, Transport.DataPortalEventArgs e) => Record("complete", target, e);
            public void OnException(object target, Transport.DataPortalEventArgs e, Exception ex) => Record("exception", target, e);

            private static void Record(string what, object target, Transport.DataPortalEventArgs e)
            {
                lock (PortalHooks)
                    PortalHooks.Add(what + ":" + e.Operation + ":" + target?.GetType().Name);
            }
        }
    }

    /// <summary>
    /// An application's own persistent dial store, kept in memory.
    /// </summary>
    public sealed class MemorySolidDialCache : ISolidDialCache
    {
        public readonly Dictionary<string, IDial> Stored = new Dictionary<string, IDial>();

        /// <summary>
        /// The key is the code, a bar, then each parameter as name=value in order. Code Colors with
        /// A=1 and B=2 gives Colors|A=1,B=2, and no parameters give Colors|. Reordered parameters
        /// make a different key.
        /// </summary>
        private static string Key(string code, Parameter[] parameters) => code + "|" + string.Join(",", parameters.Select(i => i.Name + "=" + i.Value));

        public IDial GetDial(string code, Parameter[] parameters)
        {
            lock (Stored)
                return Stored.TryGetValue(Key(code, parameters), out var dial) ? dial : null;
        }

        public Task<IDial> GetDialAsync(string code, Parameter[] parameters) => Task.FromResult(GetDial(code, parameters));

        public Task SetDialAsync(string code, IDial dial, Parameter[] parameters)
        {
            lock (Stored)
                Stored[Key(code, parameters)] = dial;
            return Task.CompletedTask;
        }

        public Task RemoveDialAsync(string code)
        {
            // Removes every stored variant of the code. The trailing bar stops a code from
            // matching longer codes that begin with it, and ToArray copies the keys so the
            // dictionary is not changed while being enumerated.
            lock (Stored)
                foreach (var key in Stored.Keys.Where(i => i.StartsWith(code + "|")).ToArray())
                    Stored.Remove(key);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to flush; everything lives in the dictionary.
        /// </summary>
        public Task SaveAsync() => Task.CompletedTask;
    }

    /// <summary>
    /// Direct access to the test database, with values passed as parameters.
    /// </summary>
    public static class Db
    {
        public static void Execute(string sql, params object[] values)
        {
            // Each call opens its own connection from the persister's connection string. Values
            // bind in order to $1, $2 and so on, with null sent as DBNull.
            using (var connection = new NpgsqlConnection(PostgresPersister.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (var value in values)
                        command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                    command.ExecuteNonQuery();
                }
            }
        }

        public static T Scalar<T>(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection(PostgresPersister.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    foreach (var value in values)
                        command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                    var result = command.ExecuteScalar();
                    // A NULL or missing result gives default(T); otherwise the value is converted,
                    // so the bigint from count(*) becomes an int.
                    return result is DBNull || result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
                }
            }
        }

        /// <summary>
        /// Adds a user who signs in with login and password (and optionally PIN and EAN) to
        /// owner 1 and the given branches, the first being the default; returns its id.
        /// </summary>
        public static int AddUser(string login, string password, string pin = null, string ean = null, params int[] branches)
        {
            // The password is stored as the hex SHA-256 of its UTF-8 bytes. The full name is the
            // login plus " Full", which login tests compare.
            var id = Scalar<int>("INSERT INTO users (login, password, pin, ean, userfull) VALUES ($1, encode(sha256(convert_to($2, 'UTF8')), 'hex'), $3, $4, $5) RETURNING iduser",
                login, password, pin, ean, login + " Full");
            // With no branches, one row for branch 10 is added. Otherwise there is a row per
            // branch, and the one equal to the first is marked default, so branches 20 and 21 give
            // 20 as default.
            foreach (var branch in branches.DefaultIfEmpty(10))
                Execute("INSERT INTO userlogin (iduser, idowner, idbranch, isdefault) VALUES ($1, 1, $2, $3)", id, branch, branch == branches.DefaultIfEmpty(10).First());
            return id;
        }

        /// <summary>
        /// Adds a registry row for a dial.
        /// </summary>
        public static void AddDial(string code, string boType, string loadSql, string type = "SQL", bool preload = false, bool clientCache = false, bool isServerStatic = false)
        {
            // $1 fills both the code and name columns.
            Execute("INSERT INTO tooldial (code, name, type, botype, loadsql, preload, clientcache, isserverstatic) VALUES ($1, $1, $2, $3, $4, $5, $6, $7)",
                code, type, boType, loadSql, preload, clientCache, isServerStatic);
        }
    }
}
