/*
 * Checks that MobileFormatter turns object graphs into UTF-8 XML and reads them back unchanged,
 * covering primitive and framework values, shared references, data portal requests and results,
 * and exceptions. Most tests pass a graph through RoundTrip, which serializes and deserializes
 * with one formatter over a MemoryStream, and then assert on the copy. Two tests call the
 * formatter directly: one inspects the raw bytes as XML, and one feeds it input it cannot read.
 * The constructor prepares the shared test host before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using JalreZa.Reflection;
using JalreZa.Security;
using JalreZa.Serialization.Mobile;
using JalreZa.Transport;
using JalreZa.Transport.Hosts.MobileChannel;
using JalreZa.Transport.Server;
using Xunit;

namespace JalreZa.Tests
{
    public class FormatterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so TestHost.Ensure runs before every test in
        /// this class.
        /// </summary>
        public FormatterTests()
        {
            TestHost.Ensure();
        }

        /// <summary>
        /// Serializes graph, appends trailingZeros zero bytes after the data, rewinds and
        /// deserializes, casting the result back to T. For example, with trailingZeros 100 the
        /// stream holds the XML followed by 100 zero bytes, and the reader must stop at the end of
        /// the XML.
        /// </summary>
        private static T RoundTrip<T>(T graph, int trailingZeros = 0)
        {
            var formatter = new MobileFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, graph);
                // With the default of 0 this writes an empty array, so the stream holds only the
                // serialized data.
                stream.Write(new byte[trailingZeros]);
                // Serialize leaves the position at the end of the data; without the rewind
                // Deserialize would start reading past it.
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }

        [Fact]
        public void ValuesKeepTheirTypes()
        {
            // Each element tests one case: every numeric primitive, characters including the null
            // character, strings with whitespace and control characters, empty and null, DateTime
            // in both kinds, DateTimeOffset, TimeSpan, Guid, an enum, a Type, arrays, a list
            // containing null, and a Parameter holding a flags enum.
            var values = new object[]
            {
                42, 42L, (short)-3, (byte)7, (sbyte)-7, 3u, 4ul, (ushort)5, 1.5f, 0.1 + 0.2, 1234.5678m, true, '\0', 'Ž',
                "  spaced \r\n line\u0001 ", string.Empty, null,
                new DateTime(2026, 12, 13, 10, 11, 12, DateTimeKind.Utc), new DateTime(2026, 12, 13, 10, 11, 12, 345, DateTimeKind.Local), DateTime.MinValue,
                new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1)), TimeSpan.FromMilliseconds(1500), Guid.NewGuid(),
                IdentityType.GOOGLE, typeof(Dictionary<string, int[]>), new byte[] { 0, 1, 255 }, new[] { 1, 2, 3 }, new List<string> { "a", null },
                new Parameter("options", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            };
            // The whole array is serialized as one graph, so the copy comes back as an object[].
            var copy = RoundTrip(values);
            Assert.Equal(values.Length, copy.Length);
            for (var i = 0; i < values.Length; i++)
            {
                Assert.Equal(values[i], copy[i]);
                // Equal values are not enough: 42 and 42L, or 1.5f and a double, must keep their
                // exact runtime types. A null element compares as a null type on both sides.
                Assert.Equal(values[i]?.GetType(), copy[i]?.GetType());
            }
            // Index 18 is the DateTime created as Local. DateTime equality compares only ticks, so
            // its Kind is asserted separately.
            Assert.Equal(DateTimeKind.Local, ((DateTime)copy[18]).Kind);
        }

        [Fact]
        public void OutputIsUtf8XmlAndTrailingZerosAreIgnored()
        {
            var formatter = new MobileFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, "Žluť");
                // Decodes the raw bytes as UTF-8 and parses them as XML, so the output must be
                // well-formed and the non-ASCII text must survive the encoding.
                Assert.Contains("Žluť", XDocument.Parse(Encoding.UTF8.GetString(stream.ToArray())).ToString());
            }
            // Here RoundTrip pads the data with 100 zero bytes.
            Assert.Equal("Žluť", RoundTrip("Žluť", 100));
        }

        [Fact]
        public void SharedReferencesStayShared()
        {
            var customer = Customer.New();
            var map = new ParameterMap { { "a", customer }, { "b", 2 } };
            // The same customer appears twice in the array and once inside the map, so the copy
            // must rebuild one instance rather than three.
            var copy = RoundTrip(new object[] { customer, map, customer });
            // Assert.Same compares references, so this fails if the formatter creates a separate
            // customer for each occurrence.
            Assert.Same(copy[0], copy[2]);
            var mapCopy = (ParameterMap)copy[1];
            Assert.Same(copy[0], mapCopy["a"]);
            Assert.Equal(2, mapCopy["b"]);
        }

        [Fact]
        public void RequestsAndResultsRoundTrip()
        {
            // Gives ApplicationContext.User an unauthenticated identity, so the copied principal
            // can be checked for IsAuthenticated below.
            Principal.SetToUnauthenticatedIdentity();
            // The context is created with true, which the copy must report back as IsRemotePortal.
            var context = new DataPortalContext(ApplicationContext.User, true);
            var request = RoundTrip(new FetchRequest(typeof(Customer), new CustomerCriteria(12), context));
            Assert.Equal(typeof(Customer), request.ObjectType);
            Assert.Equal(12, ((CustomerCriteria)request.Criteria).ID);
            Assert.True(request.Context.IsRemotePortal);
            Assert.Equal(context.ClientUICulture, request.Context.ClientUICulture);
            Assert.False(request.Context.Principal.Identity.IsAuthenticated);

            var customer = Customer.New();
            customer.Name = "Result";
            var result = RoundTrip(new DataPortalResult(customer));
            Assert.Equal("Result", ((Customer)result.ReturnObject).Name);
        }

        [Fact]
        public void ExceptionsRoundTrip()
        {
            // This exception carries an error code and a report mode in addition to its message,
            // and all three must survive.
            var inner = new AvalancheException("Not there.", "NotFound", ExceptionReportMode.Always);
            var thrown = new DataPortalException("DataPortal.Fetch failed", inner, new DataPortalResult(Customer.New()));
            var copy = RoundTrip(thrown);
            Assert.Equal("DataPortal.Fetch failed", copy.Message);
            Assert.IsType<Customer>(copy.Result.ReturnObject);
            var innerCopy = Assert.IsType<AvalancheException>(copy.InnerException);
            Assert.Equal(("Not there.", "NotFound", ExceptionReportMode.Always), (innerCopy.Message, innerCopy.ErrorCode, innerCopy.ReportMode));

            // The inner exception here is a framework type, and only its message is checked.
            var call = RoundTrip(new CallMethodException("call failed", new InvalidOperationException("inner")));
            Assert.Equal("inner", call.InnerException.Message);
        }

        [Fact]
        public void UnreadableDataIsReported()
        {
            var formatter = new MobileFormatter();
            // The input is well-formed XML with content the formatter cannot interpret. The
            // reported message names the element "q" in parentheses.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("<g><q/></g>")))
                Assert.Equal("The serialization formatter was unable to deserialize the data. (q)",
                    Assert.Throws<System.Runtime.Serialization.SerializationException>(() => formatter.Deserialize(stream)).Message);
        }
    }
}
