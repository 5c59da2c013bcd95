/*
 * Exercises persistence through a Customer business object and the Place class below. Property
 * metadata decides which columns are written and read, and under what names. Converters reshape
 * values on their way into and out of a DataMap. The statement logger records each call, and
 * transaction scopes commit or roll back. Every test relies on TestHost having built the schema
 * and joined the services once, and rows written here stay for the rest of the run.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.Logging;
using JalreZa.Services;
using Xunit;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// Touching TestHost runs its one-time static setup and makes sure a principal is present.
        /// </summary>
        public PersistenceTests()
        {
            TestHost.Ensure();
        }

        [Fact]
        public void MetadataDecidesWhatIsReadAndWritten()
        {
            var customer = Customer.New();
            customer.Name = "Mapped";
            customer.Note = "in the remark column";
            // Save returns the saved object, so the reference is replaced to read back the ID the
            // insert produced.
            customer = customer.Save();
            Assert.Equal("in the remark column", Db.Scalar<string>("SELECT remark FROM customer WHERE id = $1", customer.ID));
            Assert.Equal("in the remark column", Customer.Get(customer.ID).Note);

            // The Insert mappings show what a save writes. ID carries an int output returned by
            // the insert, Note is sourced from remark, Tags goes out as a string, and Address is
            // not written at all. In the Update mappings, ID has no output.
            var insert = DataMapper.GetMappings<PropertyMetadata.Insert>(Customer.New());
            Assert.Equal(typeof(int), insert.Single(i => i.Name == "ID").Output.Type);
            Assert.Equal("remark", insert.Single(i => i.Name == "Note").SourceName);
            Assert.Equal(typeof(string), insert.Single(i => i.Name == "Tags").Type);
            Assert.DoesNotContain(insert, i => i.Name == "Address");
            Assert.Null(DataMapper.GetMappings<PropertyMetadata.Update>(Customer.New()).Single(i => i.Name == "ID").Output);
        }

        [Fact]
        public void MapperConvertsValuesBothWays()
        {
            var item = Place.New();
            item.Tags = new[] { 5, 6 };
            item.Degrees = "12.5";
            item.Search = "ab";
            item.Exact = "cd";
            var mappings = DataMapper.GetMappings<PropertyMetadata.Insert>(item);
            var map = DataMapper.GetMap(item, mappings);
            // ListConverter joins the ints with commas, and SearchStringConverter appends an
            // asterisk while the strict one keeps the text. Empty has no Insert metadata, so it
            // gets no entry.
            Assert.Equal("5,6", map["Tags"]);
            Assert.Equal("ab*", map["Search"]);
            Assert.Equal("cd", map["Exact"]);
            Assert.False(map.ContainsKey("Empty"));

            var loaded = Place.New();
            // On reading, the list converter skips the empty item in "7,,8" and yields {7, 8}. The
            // degree string is compared with 1.25 formatted in the current culture, since the
            // decimal separator depends on it.
            DataMapper.SetMap(loaded, new DataMap { { mappings.Single(i => i.Name == "Tags"), "7,,8" }, { mappings.Single(i => i.Name == "Degrees"), "1.25" } });
            Assert.Equal(new[] { 7, 8 }, loaded.Tags);
            Assert.Equal(1.25m.ToString("G"), loaded.Degrees);
            // The search converter only works toward the database; converting a source value back
            // throws.
            Assert.Throws<NotSupportedException>(() => SearchStringConverter.Instance.ConvertSource("x"));
        }

        [Fact]
        public void StatementsAreLoggedAndTrimmedAtCapacity()
        {
            Principal();
            var logger = (PersisterStatementLogger)ServiceProvider.GetService<IPersisterStatementLogger>();
            var before = logger.Count;
            // Fetching a nonexistent ID fails, but the stored procedure call is still logged with
            // State true.
            Assert.False(Customer.TryGet(-9, out _));
            var item = logger.GetLog().Last();
            Assert.Equal(("pcustomer_s", "StoredProcedure", true), (item.Statement, item.StatementType, item.State));
            // The shared logger may already be full from earlier tests, in which case its count
            // stays at 1000.
            Assert.True(logger.Count > before || logger.Count == 1000);

            // Only a fresh logger made after the change sees capacity 2; the finally block
            // restores 1000 for later tests.
            ApplicationContext.ConfigurationManager.SetValue("PersisterStatementLogCapacity", 2);
            try
            {
                var small = new PersisterStatementLogger();
                foreach (var statement in new[] { "a", "b", "c" })
                    small.Log(PersisterStatementLogItem.Get(true, DateTime.Now, TimeSpan.Zero, "Text", statement, statement, "x", -1, false, ApplicationContext.User.Identity));
                // Three statements into a capacity of two drop the oldest, leaving b and c.
                Assert.Equal(new[] { "b", "c" }, small.GetLog().Select(i => i.Statement));
            }
            finally
            {
                ApplicationContext.ConfigurationManager.SetValue("PersisterStatementLogCapacity", 1000);
            }
        }

        [Fact]
        public void UncompletedTransactionLeavesNoRows()
        {
            var persister = ServiceProvider.GetService<IPersister>();
            var factory = ServiceProvider.GetService<ITransactionScopeFactory>();
            // Disposed without Complete, this scope rolls its insert back.
            using (factory.Create())
                persister.Execute("pcustomer_save", new DataMap { { "Name", "RolledBack" } });
            using (var scope = factory.Create())
            {
                // The inner scope completes first, then the outer one; the row is committed
                // because both complete.
                using (var inner = factory.Create())
                {
                    persister.Execute("pcustomer_save", new DataMap { { "Name", "Committed" } });
                    inner.Complete();
                }
                scope.Complete();
            }
            Assert.Equal(0, Db.Scalar<int>("SELECT count(*) FROM customer WHERE name = 'RolledBack'"));
            Assert.Equal(1, Db.Scalar<int>("SELECT count(*) FROM customer WHERE name = 'Committed'"));
        }

        private static void Principal()
        {
            Security.Principal.SetToUnauthenticatedIdentity();
        }
    }

    /// <summary>
    /// An object whose properties go through the library's converters.
    /// </summary>
    [Serializable]
    public sealed class Place : BusinessBase<Place>
    {
        /// <summary>
        /// Tags has a converter for both insert and fetch, so the array becomes a comma list in the
        /// map and is parsed back on load.
        /// </summary>
        public static readonly IPropertyInfo<int[]> TagsProperty = RegisterProperty<int[]>(p => p.Tags,
            new PropertyMetadata.Insert { Converter = ListConverter<int>.Instance }, new PropertyMetadata.Fetch { Converter = ListConverter<int>.Instance });
        public int[] Tags { get { return GetProperty(TagsProperty); } set { SetProperty(TagsProperty, value); } }
        public static readonly IPropertyInfo<string> DegreesProperty = RegisterProperty<string>(p => p.Degrees,
            new PropertyMetadata.Insert { Converter = DecimalDegreeStringConverter.Instance }, new PropertyMetadata.Fetch { Converter = DecimalDegreeStringConverter.Instance });
        public string Degrees { get { return GetProperty(DegreesProperty); } set { SetProperty(DegreesProperty, value); } }
        /// <summary>
        /// Search and Exact have Insert metadata only, so their converters apply when writing;
        /// Empty has no metadata at all.
        /// </summary>
        public static readonly IPropertyInfo<string> SearchProperty = RegisterProperty<string>(p => p.Search, new PropertyMetadata.Insert { Converter = SearchStringConverter.Instance });
        public string Search { get { return GetProperty(SearchProperty); } set { SetProperty(SearchProperty, value); } }
        public static readonly IPropertyInfo<string> ExactProperty = RegisterProperty<string>(p => p.Exact, new PropertyMetadata.Insert { Converter = StrictSearchStringConverter.Instance });
        public string Exact { get { return GetProperty(ExactProperty); } set { SetProperty(ExactProperty, value); } }
        public static readonly IPropertyInfo<string> EmptyProperty = RegisterProperty<string>(p => p.Empty);
        public string Empty { get { return GetProperty(EmptyProperty); } set { SetProperty(EmptyProperty, value); } }

        /// <summary>
        /// The private constructors leave New as the way to create an instance; the second serves
        /// deserialization.
        /// </summary>
        public static Place New()
        {
            return new Place();
        }

        private Place()
        {
        }

        private Place(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
