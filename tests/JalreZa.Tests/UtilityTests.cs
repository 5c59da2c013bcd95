/*
 * xUnit tests for the library's helper classes: text and stream helpers, dictionary parameter
 * readers, parameter strings with session placeholders, empty-value conventions, XML conversion,
 * collection, exception and task extensions, cultures, time zones, type lookup, configuration
 * settings and manager registration. Several tests change process-wide state such as the current
 * principal, the current culture and configuration values, and later asserts depend on those
 * changes. Scenario tests call TestHost.RunScenario and compare the pipe-separated text it
 * returns. The assembly attribute marks this assembly, and TypeFactory.GetTypes uses that mark to
 * find FirstPlugin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JalreZa.Components;
using JalreZa.Data;
using JalreZa.Extensions;
using JalreZa.Security;
using Xunit;

[assembly: JalreZa.AvalancheLibrary]

namespace JalreZa.Tests
{
    /// <summary>
    /// Marks the types TypeFactory.GetTypes is asked for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
    }

    /// <summary>
    /// In the code shown, this is the one class with PluginAttribute, which is why
    /// TypesAreFoundByName expects a one-element result.
    /// </summary>
    [Plugin]
    public sealed class FirstPlugin
    {
    }

    public class UtilityTests
    {
        public UtilityTests()
        {
            // xUnit creates a new instance for each test, so this setup runs before every test
            // method.
            TestHost.Ensure();
        }

        [Fact]
        public void TextAndStreamHelpers()
        {
            Assert.Equal("Zlutoucky kun", TextSupport.RemoveDiacritics("Žluťoučký kůň"));
            Assert.Equal("a b", TextSupport.ReplaceNonBreakingSpace("a\u00a0b"));
            Assert.Equal("abc", " a\tb\nc ".RemoveWhitespace());

            // The cast wraps (256 becomes 0), so the 3000 bytes cycle through 0 to 255. The source
            // starts at position 100, yet the target must equal the whole source, so CopyStream
            // copies from the start of the stream.
            var source = new MemoryStream(Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray()) { Position = 100 };
            var target = new MemoryStream();
            StreamSupport.CopyStream(source, target);
            Assert.Equal(source.ToArray(), target.ToArray());
            // CopyStream leaves the target rewound to 0, ready to be read.
            Assert.Equal(0, target.Position);
            Assert.Throws<ArgumentNullException>(() => StreamSupport.CopyStream(null, target));
        }

        [Fact]
        public void DictionaryParametersAreReadAndChecked()
        {
            // "c" is present but null, "d" cannot be read as a number, and "e" is absent. The
            // checks below tell these cases apart.
            var parameters = new Dictionary<string, object> { { "a", 1 }, { "b", "2" }, { "c", null }, { "d", "x" } };
            // A key whose value is null counts as missing, just as an absent key does. The message
            // lists "c" and "e" comma-separated in the order they were requested, and the text is
            // compared verbatim.
            Assert.Equal("The method has expexted following parameters, which was not supplied: c,e",
                Assert.Throws<NullReferenceException>(() => DictionarySupport.CheckParameters(parameters, new[] { "a", "c", "e" })).Message);
            DictionarySupport.CheckParameters(parameters, new[] { "a", "b" });

            // The string "2" is converted to the requested int.
            Assert.Equal(2, DictionarySupport.GetParameterValue<int>(parameters, "b"));
            Assert.Equal(1, DictionarySupport.GetParameterValue<int?>(parameters, "a"));
            // Without the throw flag, a missing key and an unconvertible value both give
            // int.MinValue, the library's empty int. With true (115, 116) they throw
            // KeyNotFoundException and FormatException instead.
            Assert.Equal(int.MinValue, DictionarySupport.GetParameterValue<int>(parameters, "e"));
            Assert.Equal(int.MinValue, DictionarySupport.GetParameterValue<int>(parameters, "d"));
            Assert.Throws<KeyNotFoundException>(() => DictionarySupport.GetParameterValue<int>(parameters, "e", true));
            Assert.Throws<FormatException>(() => DictionarySupport.GetParameterValue<int>(parameters, "d", true));
            // The stored "2" is returned as 2, and the default 7 is ignored.
            Assert.Equal(7, DictionarySupport.GetParameterValueOrDefault(parameters, "b", 7));
            // The int 1 comes back as the string "1". The null at "c" stays null instead of
            // becoming empty text.
            Assert.Equal("1", DictionarySupport.GetParameterStringValue(parameters, "a"));
            Assert.Null(DictionarySupport.GetParameterStringValue(parameters, "c"));
            Assert.Throws<KeyNotFoundException>(() => DictionarySupport.GetParameterStringValue(parameters, "e", true));
            Assert.True(DictionarySupport.HasParameterValue<int>(parameters, "a"));
            // HasParameterValue checks the stored type: the boxed int 1 is not taken as a long.
            Assert.False(DictionarySupport.HasParameterValue<long>(parameters, "a"));
            Assert.Throws<ArgumentException>(() => DictionarySupport.HasParameterValue<int>(parameters, ""));
        }

        [Fact]
        public void ParameterTextAndSessionPlaceholders()
        {
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes("a&b=c"));
            // Values are split on '&' and '='. A "(Type)" prefix converts the value, and Base64 is
            // decoded, which lets the text carry '&' and '='. An unknown type such as "(Nope)"
            // leaves the raw text, prefix included.
            var map = ParameterMap.Parse("id=(Int32)5&name=x&text=(Base64)" + encoded + "&odd=(Nope)y&when=(Boolean)True");
            Assert.Equal((object)5, map["id"]);
            Assert.Equal(("x", "a&b=c", "(Nope)y", (object)true), (map["name"], map["text"], map["odd"], map["when"]));
            // An entry without '=' throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ParameterMap.Parse("novalue"));
            // Czech uses a decimal comma, yet "1.5" still yields 1.5m. Decimal values are
            // therefore read with a period regardless of the current culture.
            using (CultureSupport.GetCultureBlock("cs"))
                Assert.Equal((object)1.5m, ParameterMap.Parse("rate=(Decimal)1.5")["rate"]);
            // CheckRequired throws ArgumentException because "missing" is not in the map, even
            // though "id" is.
            Assert.Throws<ArgumentException>(() => map.CheckRequired("id", "missing"));

            // Sets the current principal. The session placeholders below resolve from it: IDUser
            // 4, IDSession 40, IDBranch 8.
            Principal.SetToAuthenticatedIdentity(new IdentityData { IsAuthenticated = true, IDUser = 4, IDSession = 40, IDBranch = 8 });
            // Names are returned in order of appearance, and the repeated IDUser is kept.
            Assert.Equal(new[] { "IDUser", "IDLogedLocation", "IDUser" }, ParameterSupport.GetParameterNames("[@IDUser@] [@IDLogedLocation@] [@IDUser@]"));
            Assert.Equal((object)40, ParameterSupport.GetParameters(new[] { "IDSession" })["IDSession"]);
            // IDLogedLocation comes out as 8, the IDBranch value set above.
            Assert.Equal((object)8, ParameterSupport.GetParameters("x [@IDLogedLocation@]")["IDLogedLocation"]);
            var supplied = new ParameterMap { { "IDUser", 99 } };
            // A value in the supplied map wins over the identity (99, not 4), a name the map lacks
            // falls back to the identity, and an unknown placeholder becomes empty text.
            Assert.Equal("u=99 b=8 s=", ParameterSupport.ReplaceParameters("u=[@IDUser@] b=[@IDBranch@] s=[@Unknown@]", supplied));
            // With no map, values come from the identity, and each value passes through the given
            // formatter.
            Assert.Equal("u=4", ParameterSupport.ReplaceParameters("u=[@IDUser@]", null, v => v.ToString()));
        }

        [Fact]
        public void EmptyValuesAndConversions()
        {
            // Each type has an "empty" marker value: int uses int.MinValue, bool has none (null,
            // and TryGet fails), and Guid is supported.
            Assert.Equal(int.MinValue, EmptyValues.Get<int>());
            Assert.Null(EmptyValues.Get(typeof(bool)));
            Assert.False(EmptyValues.TryGet(out bool _));
            Assert.True(EmptyValues.IsSupported(typeof(Guid)));
            // ToNullable turns the empty marker into null and passes other values through. ToValue
            // does the reverse, and ToSafeString prints the marker as "".
            Assert.Null(int.MinValue.ToNullable());
            Assert.Equal(5, 5.ToNullable());
            Assert.Equal(DateTime.MinValue, ((DateTime?)null).ToValue());
            Assert.Equal(string.Empty, decimal.MinValue.ToSafeString());
            Assert.Equal("1.50", 1.5m.ToSafeString("N2", CultureInfo.InvariantCulture));

            Assert.Equal(12.5m, XmlConvert.ChangeType("12.5", typeof(decimal)));
            // Enum names are matched regardless of case, so "pin" gives PIN.
            Assert.Equal(IdentityType.PIN, XmlConvert.ChangeType("pin", typeof(IdentityType)));
            // Text that cannot become the requested type gives null rather than an exception.
            Assert.Null(XmlConvert.ChangeType("x", typeof(Version)));
            Assert.Equal(IdentityType.EAN, XmlConvert.ToEnum<IdentityType>("Ean"));
            // ToEnum throws ArgumentException when the type argument is not an enum.
            Assert.Throws<ArgumentException>(() => XmlConvert.ToEnum<int>("1"));
            Assert.False(XmlConvert.IsXmlChars("a\u0001"));
            Assert.Equal("ab", XmlConvert.ToXmlCharsString("a\u0001b"));
            // XML writes booleans in lower case.
            Assert.Equal("true", XmlConvert.ToString(true));
        }

        [Fact]
        public async Task CollectionExceptionAndTaskExtensions()
        {
            var map = new[] { "a", "bb" }.ToParameterMap(i => i, i => i.Length);
            Assert.Equal((object)2, map["bb"]);
            // Tree A with children B (child D) and C.
            var tree = new[] { new Node("A", new Node("B", new Node("D")), new Node("C")) };
            // Traverse visits depth first, parent before children: A, then B's subtree B, D, then
            // C, giving "ABDC".
            Assert.Equal("ABDC", string.Concat(tree.Traverse(i => i.Children).Select(i => i.Name)));

            var dictionary = new Dictionary<string, int> { { "a", 1 } };
            dictionary.AddRange(new Dictionary<string, int> { { "b", 2 } });
            Assert.Equal(2, dictionary["b"]);
            // A key already present makes AddRange throw ArgumentException.
            Assert.Throws<ArgumentException>(() => dictionary.AddRange(new Dictionary<string, int> { { "a", 3 } }));

            var inner = new TimeoutException();
            var nested = new InvalidOperationException("outer", new ArgumentException("middle", inner));
            // FindException follows the InnerException chain (outer, middle, then the timeout),
            // and returns null when no exception of the type is found.
            Assert.Same(inner, nested.FindException<TimeoutException>());
            Assert.Null(nested.FindException<FormatException>());
            // Aggregates that each hold one exception are peeled down to it. With two inner
            // exceptions (189) the aggregate itself is returned.
            Assert.Same(inner, new AggregateException(new AggregateException(inner)).UnwrapAggregateException());
            var two = new AggregateException(inner, nested);
            Assert.Same(two, two.UnwrapAggregateException());

            var failed = Task.FromException(inner);
            // IgnoreExceptions returns the same task instance, and awaiting it still throws the
            // original TimeoutException.
            Assert.Same(failed, failed.IgnoreExceptions());
            await Assert.ThrowsAsync<TimeoutException>(() => failed);
        }

        /// <summary>
        /// A minimal tree node for the Traverse test.
        /// </summary>
        private sealed class Node
        {
            public Node(string name, params Node[] children)
            {
                Name = name;
                Children = children;
            }

            public string Name { get; }
            public Node[] Children { get; }
        }

        [Fact]
        public void CulturesByCode()
        {
            // Language and country codes are normalised to a culture name: "DE" and "AT" give
            // "de-AT", and a null country gives the neutral "fr".
            Assert.Equal("de-AT", CultureSupport.GetCulture("DE", "AT").Name);
            Assert.Equal("fr", CultureSupport.GetCulture("FR", null).Name);
            var before = CultureInfo.CurrentUICulture;
            // GetCultureBlock switches culture for the using scope. Inside it, [@LanguageCode@]
            // gives the code in upper case. Disposing the block restores the previous UI culture
            // (216).
            using (CultureSupport.GetCultureBlock("cs"))
                Assert.Equal(("cs", "CS"), (CultureInfo.CurrentCulture.Name, ParameterSupport.ReplaceParameters("[@LanguageCode@]")));
            Assert.Equal(before, CultureInfo.CurrentUICulture);
        }

        [Fact]
        public void LocalDateTimeUsesTheConfiguredZoneWithoutThePortal()
        {
            // The scenario runs with Asia/Tokyo configured and returns three pipe-separated
            // fields: a local time, a date and a third value.
            var result = TestHost.RunScenario("localtime", "Asia/Tokyo").Split('|');
            var tokyo = TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo"));
            // Ten seconds either way allow for the time the scenario takes between its clock read
            // and this one.
            Assert.InRange((DateTime.Parse(result[0], CultureInfo.InvariantCulture) - tokyo).TotalSeconds, -10, 10);
            Assert.Equal(tokyo.Date.ToString("yyyy-MM-dd"), result[1]);
            Assert.Equal("0", result[2]);
        }

        [Fact]
        public void TypesAreFoundByName()
        {
            Assert.Equal(typeof(Customer), TypeFactory.GetType("JalreZa.Tests.Customer"));
            // Generic names use the CLR syntax with the argument in brackets.
            Assert.Equal(typeof(List<Customer>), TypeFactory.GetType("System.Collections.Generic.List`1[JalreZa.Tests.Customer]"));
            Assert.Null(TypeFactory.GetType("JalreZa.Tests.Nothing"));
            // An unknown name returns null (234), but an empty name throws ArgumentException.
            Assert.Throws<ArgumentException>(() => TypeFactory.GetType(""));
            // Returns the types that carry the first attribute, taken from assemblies that carry
            // the second. This assembly is marked at its top.
            Assert.Equal(new[] { typeof(FirstPlugin) }, TypeFactory.GetTypes(typeof(PluginAttribute), typeof(AvalancheLibraryAttribute)));
        }

        [Fact]
        public void SettingsComeFromTheConfigurationManager()
        {
            // A setting written as "Name[key]" is read back through the indexer with that key.
            ApplicationContext.ConfigurationManager.SetValue("DataPortalProxy[Orders]", "OrdersProxy");
            ApplicationContext.ConfigurationManager.SetValue("DataPortalUrl[Orders]", new Uri("http://localhost/orders/"));
            Assert.Equal("OrdersProxy", ApplicationContext.DataPortalProxy["Orders"]);
            // A key with no setting of its own falls back to the default, here "Local". The same
            // holds for the null key at 247.
            Assert.Equal("Local", ApplicationContext.DataPortalProxy["Stock"]);
            Assert.Equal(new Uri("http://localhost/orders/"), ApplicationContext.DataPortalUrl["Orders"]);
            Assert.Equal("WcfDataPortal", ApplicationContext.DataPortalEndPoint[null]);
            // A KeyValueConfig built this way refuses writes through its indexer.
            Assert.Throws<InvalidOperationException>(() => new ApplicationContext.KeyValueConfig<string>("Fixed")["x"] = "y");

            ApplicationContext.ConfigurationManager.SetValue("RequiredClientVersion", "2.1");
            // Settings not set here come back as their defaults, and RequiredClientVersion returns
            // the value just written.
            Assert.Equal(("2.1", "Avalanche", "Avalanche", false), (ApplicationContext.RequiredClientVersion, ApplicationContext.DefaultConnectionStringCode,
                ApplicationContext.AuthenticationType, ApplicationContext.AutoCloneOnUpdate));
            // GetValue does not parse text: the stored string "2.1" read as int throws
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => ApplicationContext.ConfigurationManager.GetValue<int>("RequiredClientVersion"));
        }

        [Fact]
        public void ApplicationOwnManagersAreUsedWhenRegisteredFirst()
        {
            // Creates the login that the scenario signs in with.
            Db.AddUser("util-grace", "pw");
            // The scenario registers the application's own managers before the library's, and
            // returns pipe-separated results for each step, including identity names and
            // authentication flags.
            Assert.Equal("custom:from the application|user:Scenario|False:False|True:util-grace Full|False|UnknownIdentity:False,util-grace Full:True,UnknownIdentity:False",
                TestHost.RunScenario("managers", "util-grace", "pw"));
        }
    }
}
