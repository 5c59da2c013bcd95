// Stand-in for the application's data-portal web server. It answers HttpProxy's posts
// (POST <url>?operation=create|fetch|update|delete|execute, body gzip of the formatted request)
// through the library's server DataPortal, replying with gzip of the formatted DataPortalResult,
// or of the exception when the call failed.
//
//   dotnet JalreZa.Stubs.PortalHost.dll <url> [directory ...]
//
// <url> is a loopback prefix such as http://localhost:5320/portal/. The assemblies of each
// directory, the application's business classes among them, are loaded at the start. The database is
// the one of the persistence stand-in (setting JALREZA_CONNECTION).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Loader;
using System.Threading.Tasks;
using JalreZa.Security;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Stubs.Persistence;
using JalreZa.Transport.Hosts.MobileChannel;
using Microsoft.Extensions.DependencyInjection;

namespace JalreZa.Stubs.PortalHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var directories = args.Skip(1).ToArray();
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                directories.Select(i => Path.Combine(i, name.Name + ".dll")).Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();
            // A real portal server has the application's assemblies loaded, so a class named by its
            // full name alone, such as a dial's BOType, is found; the host's own assemblies stay.
            foreach (var file in directories.SelectMany(i => Directory.GetFiles(i, "*.dll")))
                if (!File.Exists(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(file))))
                    AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));

            var services = new ServiceCollection()
                .AddPostgresPersistence(PostgresPersister.ConnectionString)
                .AddSingleton<ISerializationFormatter, MobileFormatter>()
                .AddSingleton<IIdentityFetcher, IdentityFetcher>()
                .AddSingleton<IIdentityRoleFetcher, IdentityRoleFetcher>();
            Services.ServiceProvider.Initialize(services.BuildServiceProvider());
            Threading.Async.SynchronizationContextTaskScheduler = TaskScheduler.Default;

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Answer(context));
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var formatter = new MobileFormatter();
            object reply;
            try
            {
                object request;
                using (var unzip = new GZipStream(context.Request.InputStream, CompressionMode.Decompress))
                    request = formatter.Deserialize(unzip);
                reply = Call(context.Request.QueryString["operation"], request);
            }
            catch (Exception ex)
            {
                reply = ex;
            }

            using (var body = new MemoryStream())
            {
                using (var zip = new GZipStream(body, CompressionMode.Compress))
                    formatter.Serialize(zip, reply);
                context.Response.ContentType = "application/octet-stream";
                context.Response.OutputStream.Write(body.ToArray());
            }
            context.Response.Close();
        }

        private static object Call(string operation, object request)
        {
            var portal = new Transport.Server.DataPortal();
            switch (operation)
            {
                case "create":
                    var create = (CreateRequest)request;
                    return portal.Create(create.ObjectType, create.Criteria, create.Context);
                case "fetch":
                    var fetch = (FetchRequest)request;
                    return portal.Fetch(fetch.ObjectType, fetch.Criteria, fetch.Context);
                case "update":
                    var update = (UpdateRequest)request;
                    return portal.Update(update.Object, update.Context);
                case "delete":
                    var delete = (DeleteRequest)request;
                    return portal.Delete(delete.ObjectType, delete.Criteria, delete.Context);
                case "execute":
                    var execute = (ExecuteRequest)request;
                    return portal.Execute(execute.Object, execute.Criteria, execute.Context);
                default:
                    throw new NotSupportedException("Unknown operation " + operation);
            }
        }
    }
}
