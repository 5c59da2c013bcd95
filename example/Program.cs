/*
 * Runs a console walkthrough against PostgreSQL. Prepare creates the schema and seed rows first,
 * because signing in and the dial lookup read them. The services, including persistence and the
 * identity fetcher, are registered and the provider is initialized before any library call. A user
 * then signs in, and a Book is created, validated, saved and fetched back. Finally the seeded
 * Genres dial is printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalreZa.Components;
using JalreZa.Security;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Stubs.Persistence;
using JalreZa.Tools;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace JalreZa.Example
{
    /// <summary>
    /// Joins the library the way an application does and walks through one business object:
    /// sign in, validate, save, fetch back, read a dial.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var connectionString = PostgresPersister.ConnectionString;
            Prepare(connectionString);

            var services = new ServiceCollection()
                .AddPostgresPersistence(connectionString)
                .AddSingleton<ISerializationFormatter, MobileFormatter>()
                .AddSingleton<IIdentityFetcher, IdentityFetcher>();
            Services.ServiceProvider.Initialize(services.BuildServiceProvider());
            // Continuations such as DataPortal.BeginUpdate callbacks run on the default
            // thread-pool scheduler, since a console app has no synchronization context.
            Threading.Async.SynchronizationContextTaskScheduler = TaskScheduler.Default;

            // The credentials match the user and userlogin rows that Prepare inserted.
            Principal.Login("reader", "secret");
            var identity = ApplicationContext.User.Identity;
            Console.WriteLine($"Signed in: {identity.IsAuthenticated}, as {identity.Name} (user {identity.IDUser}, session {identity.IDSession})");

            var book = Book.New();
            Console.WriteLine($"New book is valid: {book.IsValid}");
            // First throws if no rule is broken; it relies on New having checked the rules while
            // Title is still unset.
            Console.WriteLine($"Broken rule: {book.BrokenRulesCollection.First().Description}");
            book.Title = "The Left Hand of Darkness";
            book.Pages = 304;
            Console.WriteLine($"After setting title and pages, valid: {book.IsValid}");

            // Save may hand back a different instance, because a local update can work on a clone,
            // so the returned object replaces the local reference.
            book = book.Save();
            Console.WriteLine($"Saved book {book.ID}: \"{book.Title}\", {book.Pages} pages");
            var fetched = Book.Get(book.ID);
            // Loaded fresh through DataPortalFetch, which marks the copy old, so its changed flag
            // is read straight after loading.
            Console.WriteLine($"Fetched book {fetched.ID}: \"{fetched.Title}\", {fetched.Pages} pages, changed: {fetched.IsDirty}");

            // Uses the Genres row that Prepare put in tooldial, which names the Dial type and a
            // query for the genre rows ordered by id.
            var genres = ToolSupport.GetDial("Genres");
            Console.WriteLine("Genres dial: " + string.Join(", ", genres.Cast<IDialEntry>().Select(i => i.Code + " = " + i.DisplayText)));
        }

        /// <summary>
        /// Creates the example's table and functions and inserts its demo user, genres and dial
        /// registry row, when they are not there yet.
        /// </summary>
        private static void Prepare(string connectionString)
        {
            // Every insert uses ON CONFLICT DO NOTHING, so Prepare can run on each start without
            // duplicating rows; example.sql is read from the output directory.
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                Run(connection, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example.sql")));
                // The password is stored as the lowercase hex SHA-256 of its UTF-8 bytes, computed
                // inside the database.
                Run(connection, "INSERT INTO users (login, password, userfull) VALUES (@login, encode(sha256(convert_to(@password, 'UTF8')), 'hex'), @name) ON CONFLICT (login) DO NOTHING",
                    ("login", "reader"), ("password", "secret"), ("name", "Demo Reader"));
                // Links the user to owner 1 and branch 1 as its default; if no user row matches
                // the login, the SELECT yields nothing and no row is inserted.
                Run(connection, "INSERT INTO userlogin (iduser, idowner, idbranch, isdefault) SELECT iduser, 1, 1, true FROM users WHERE login = @login ON CONFLICT DO NOTHING",
                    ("login", "reader"));
                foreach (var (id, code, name) in new[] { (1, "SF", "Science fiction"), (2, "FA", "Fantasy"), (3, "HI", "History") })
                    Run(connection, "INSERT INTO genre (id, code, name) VALUES (@id, @code, @name) ON CONFLICT DO NOTHING", ("id", id), ("code", code), ("name", name));
                Run(connection, "INSERT INTO tooldial (code, name, botype, loadsql) VALUES (@code, @code, @botype, @sql) ON CONFLICT (code) DO NOTHING",
                    ("code", "Genres"), ("botype", typeof(Dial).FullName), ("sql", "SELECT * FROM genre ORDER BY id"));
            }
        }

        /// <summary>
        /// Each name/value tuple becomes a named parameter through AddWithValue rather than text in
        /// the SQL. The affected-row count is discarded.
        /// </summary>
        private static void Run(NpgsqlConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                command.ExecuteNonQuery();
            }
        }
    }
}
