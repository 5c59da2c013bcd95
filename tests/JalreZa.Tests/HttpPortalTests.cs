/*
 * Runs data portal calls over HTTP against the PortalHost program, which PortalHostFixture starts
 * as a separate process. Through IClassFixture, the fixture is created once and shared by every
 * test in HttpPortalTests. UseHttp points the default portal at the host and returns a block that
 * switches the proxy back to "Local" when disposed. The tests cover fetch, save and command calls
 * through the host, a server exception reaching the client, proxy choice by DataPortal key and
 * RunLocal, and connection failure on a closed port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using JalreZa.Tools;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;
using Xunit;

namespace JalreZa.Tests
{
    /// <summary>
    /// Runs stubs/PortalHost as a process of its own on a free loopback port, able to load the
    /// tests' business classes.
    /// </summary>
    public sealed class PortalHostFixture : IDisposable
    {
        private readonly Process _process;

        public PortalHostFixture()
        {
            // Binding to port 0 lets the system pick a free loopback port. The listener is stopped
            // right away so the host process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = new Uri("http://localhost:" + port + "/portal/");

            var testDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Goes five levels up from the test output directory into the stubs/PortalHost build
            // output. The test's parent directory name, the build configuration folder, picks the
            // matching host build.
            var host = Path.GetFullPath(Path.Combine(testDirectory, "../../../../../stubs/PortalHost/bin", new DirectoryInfo(testDirectory).Parent.Name,
                "net10.0/JalreZa.Stubs.PortalHost.dll"));
            // Standard output is redirected so the constructor can read the host's first line.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(host);
            start.ArgumentList.Add(Url.ToString());
            // The test directory is passed so the host can load the test assembly's business
            // classes.
            start.ArgumentList.Add(testDirectory);
            _process = Process.Start(start);
            // Blocks until the host prints its first line, which must start with "listening". This
            // keeps tests from calling the host before it accepts requests.
            Assert.StartsWith("listening", _process.StandardOutput.ReadLine());
        }

        public Uri Url { get; private set; }

        /// <summary>
        /// Points the default data portal at the host until the returned block is disposed.
        /// </summary>
        public IDisposable UseHttp(Uri url = null)
        {
            // The empty key is the default data portal, used by types without their own DataPortal
            // key.
            ApplicationContext.DataPortalProxy[string.Empty] = typeof(HttpProxy).AssemblyQualifiedName;
            ApplicationContext.DataPortalUrl[string.Empty] = url ?? Url;
            // Disposing the block resets only the proxy to "Local"; the URL entry is left as it
            // was.
            return new Business.StateBlock(null, () => ApplicationContext.DataPortalProxy[string.Empty] = "Local");
        }

        public void Dispose()
        {
            // The host runs until it is killed, and the wait ensures it has exited before the
            // fixture is released.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    public class HttpPortalTests : IClassFixture<PortalHostFixture>
    {
        private readonly PortalHostFixture _host;

        public HttpPortalTests(PortalHostFixture host)
        {
            TestHost.Ensure();
            _host = host;
        }

        [Fact]
        public async Task FetchSaveAndCommandGoThroughTheHost()
        {
            // The customer row is inserted locally before switching to HTTP, so the host must read
            // data written outside it.
            var id = DataPortalTests.AddCustomer("Remote");
            using (_host.UseHttp())
            {
                var customer = Customer.Get(id);
                Assert.Equal("Remote", customer.Name);
                Assert.False(customer.IsDirty);

                customer.Credit = 7.25m;
                customer = await customer.SaveAsync();
                Assert.False(customer.IsDirty);

                var added = Customer.New();
                added.Name = "Remote added";
                added = added.Save();
                Assert.True(added.ID > 0);

                await ToolActivityLog.ExecuteAsync("RemoteTool", "over http");
            }
            // Read straight from the database after the block, showing that the remote save was
            // committed.
            Assert.Equal(7.25m, Db.Scalar<decimal>("SELECT credit FROM customer WHERE id = $1", id));
            Assert.Equal("over http", Db.Scalar<string>("SELECT value FROM toolactivitylog WHERE toolcode = 'RemoteTool'"));
        }

        [Fact]
        public void ServerExceptionReachesTheClient()
        {
            using (_host.UseHttp())
            {
                var error = Assert.Throws<DataPortalException>(() => Customer.Get(-1));
                Assert.Equal("NotFound", Assert.IsType<AvalancheException>(error.InnerException).ErrorCode);
                Assert.Contains("DataPortal.Fetch", error.Message);
            }
        }

        [Fact]
        public void DataPortalKeyAndRunLocalChooseTheProxy()
        {
            // Only the "Remote" key is pointed at the host. The default portal is not switched to
            // HTTP in this test.
            ApplicationContext.DataPortalProxy["Remote"] = typeof(HttpProxy).AssemblyQualifiedName;
            ApplicationContext.DataPortalUrl["Remote"] = _host.Url;
            // Where is keyed "Remote" and so runs on the host. LocalWhere is marked RunLocal for
            // Execute and stays on the client, and UnkeyedWhere overrides the key with the default
            // portal, which here is not HTTP.
            Assert.Equal("Server", Where.Run<Where>().Location);
            Assert.Equal("Client", Where.Run<LocalWhere>().Location);
            Assert.Equal("Client", Where.Run<UnkeyedWhere>().Location);
        }

        [Fact]
        public async Task UnreachableServerGivesProxyException()
        {
            // A listener is started and stopped to obtain a loopback port that nothing is
            // listening on.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var url = new Uri("http://localhost:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/portal/");
            closed.Stop();
            using (_host.UseHttp(url))
            {
                // Both the synchronous and asynchronous calls must surface the connection failure
                // as DataPortalProxyException.
                Assert.Throws<DataPortalProxyException>(() => Customer.Get(1));
                await Assert.ThrowsAsync<DataPortalProxyException>(() => Customer.GetAsync(1));
            }
        }
    }

    /// <summary>
    /// A command that reports where it ran; its key sends it to the "Remote" data portal.
    /// </summary>
    [Serializable]
    [DataPortal("Remote")]
    public class Where : CommandBase<Where>
    {
        private static readonly Business.FieldManager.IPropertyInfo<string> LocationProperty = RegisterProperty<string>(p => p.Location);
        public string Location => ReadProperty(LocationProperty);

        /// <summary>
        /// The portal used depends on C's DataPortal and RunLocal attributes, since Run only
        /// creates a C and executes it.
        /// </summary>
        public static C Run<C>() where C : Where, new() => DataPortal.Execute(new C());

        protected override void DataPortalExecute()
        {
            // Records the ExecutionLocation of the process that actually runs the command, so the
            // caller can tell client from server.
            LoadProperty(LocationProperty, ApplicationContext.ExecutionLocation.ToString());
        }

        public Where()
        {
        }

        protected Where(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    [RunLocal(DataPortalOperation.Execute)]
    public sealed class LocalWhere : Where
    {
    }

    [Serializable]
    [DataPortal("")]
    public sealed class UnkeyedWhere : Where
    {
    }
}
