/*
 * Turns an object graph into XML and back. Serialize gives the root to a GraphWriter, which writes
 * each value as one element tagged by its kind. It numbers each reference-type object on first
 * visit, so a later visit becomes a reference element. Deserialize parses the text and gives the
 * root's single child to a GraphReader, which registers each object under the same number before
 * reading its members, so cycles resolve. Deserialization callbacks run only after the whole graph
 * is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using JalreZa.Properties;

namespace JalreZa.Serialization.Mobile
{
    /// <summary>
    /// Writes an object graph as UTF-8 XML text. Objects write their state through
    /// ISerializable.GetObjectData and are rebuilt through their (SerializationInfo,
    /// StreamingContext) constructor; other [Serializable] types are written field by field.
    /// An object met twice is written once and referenced after, and a null is written as a
    /// NullPlaceholder.
    /// </summary>
    public sealed class MobileFormatter : ISerializationFormatter
    {
        private const BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Type[] _serializationConstructorTypes = { typeof(SerializationInfo), typeof(StreamingContext) };
        private static readonly StreamingContext _context = new StreamingContext(StreamingContextStates.All);

        /// <summary>
        /// Keyed by short name, which is what the t attribute of a p element holds; Write also
        /// checks the type itself, so a user type that happens to be named Guid is not taken for a
        /// primitive.
        /// </summary>
        private static readonly Dictionary<string, Type> _primitiveTypes = new[]
        {
            typeof(bool), typeof(char), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(string), typeof(DateTime),
            typeof(Guid), typeof(TimeSpan), typeof(DateTimeOffset)
        }.ToDictionary(i => i.Name);

        public void Serialize(Stream serializationStream, object graph)
        {
            var writer = new GraphWriter();
            // There is no byte order mark. Entitize writes carriage returns in text as character
            // references, so the parser doesn't fold \r\n into \n and strings keep their line
            // endings. CloseOutput false leaves the caller's stream open after the writer is
            // flushed and disposed.
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.Entitize, CloseOutput = false };
            using (var xmlWriter = XmlWriter.Create(serializationStream, settings))
                new XElement("g", writer.Write(graph)).WriteTo(xmlWriter);
        }

        /// <summary>
        /// Reads the stream to its end; zero bytes after the payload, as a reused buffer holds,
        /// are ignored.
        /// </summary>
        public object Deserialize(Stream serializationStream)
        {
            byte[] data;
            using (var buffer = new MemoryStream())
            {
                // The whole stream is read into memory because trailing zeros must be cut before
                // parsing; for example, a 10-byte payload in a 16-byte buffer leaves length 10
                // after the loop.
                serializationStream.CopyTo(buffer);
                data = buffer.ToArray();
            }
            var length = data.Length;
            while (length > 0 && data[length - 1] == 0)
                length--;

            try
            {
                // PreserveWhitespace keeps strings made only of spaces or line breaks, which would
                // otherwise be dropped as insignificant text. Single throws unless the root holds
                // exactly one element.
                var document = XDocument.Parse(Encoding.UTF8.GetString(data, 0, length), LoadOptions.PreserveWhitespace);
                var reader = new GraphReader();
                var result = reader.Read(document.Root.Elements().Single());
                // Callbacks run only after Read has returned, so each object sees the fully linked
                // graph.
                reader.NotifyDeserialized();
                return result;
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException || ex is TargetInvocationException || ex is ArgumentException)
            {
                // Only these four kinds are wrapped; any other exception, including a
                // SerializationException thrown by the reader, passes out unchanged.
                throw new SerializationException(Resources.SerializationFormatterUnableToDeserialize, ex);
            }
        }

        /// <summary>
        /// Yields the most derived type's fields first, then each base's. Asking each level with
        /// DeclaredOnly is what reaches private fields of base types, and [NonSerialized] fields
        /// are left out.
        /// </summary>
        private static IEnumerable<FieldInfo> GetSerializableFields(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var field in t.GetFields(InstanceMembers | BindingFlags.DeclaredOnly).Where(i => !i.IsNotSerialized))
                    yield return field;
        }

        private static string GetFieldKey(FieldInfo field)
        {
            // Qualifying by the declaring type lets a base and a derived class each keep a field
            // of the same name, as Base+_id and Derived+_id.
            return field.DeclaringType.Name + "+" + field.Name;
        }

        private sealed class GraphWriter
        {
            /// <summary>
            /// Compares by reference, so two distinct but Equal objects get separate ids; ids count
            /// up from 0 in order of first visit.
            /// </summary>
            private readonly Dictionary<object, int> _ids = new Dictionary<object, int>(new ReferenceComparer<object>());

            public XElement Write(object value)
            {
                // Each null becomes a fresh placeholder and so takes its own id; only
                // ReadSerializable turns a NullPlaceholder back into null.
                if (value == null)
                    value = new NullPlaceholder();

                var type = value.GetType();
                if (value is Type typeValue)
                    return new XElement("y", typeValue.AssemblyQualifiedName);
                // Written as the underlying integer in invariant culture, with the enum type in t;
                // an int-based value of 3 gives the text 3.
                if (type.IsEnum)
                    return new XElement("e", new XAttribute("t", type.AssemblyQualifiedName),
                        Convert.ToString(Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                if (_primitiveTypes.TryGetValue(type.Name, out var primitiveType) && primitiveType == type)
                    return WritePrimitive(value, type);
                // Like primitives, byte arrays are not tracked: one array reached twice is written
                // twice and read back as two arrays.
                if (value is byte[] bytes)
                    return new XElement("b", Convert.ToBase64String(bytes));

                // Value types are never tracked, so a struct is written in full wherever it
                // appears and has no i attribute. A reference type gets its id before its members
                // are written, so a cycle back to it becomes an r element.
                if (!type.IsValueType)
                {
                    if (_ids.TryGetValue(value, out var existing))
                        return new XElement("r", new XAttribute("i", existing));
                    _ids.Add(value, _ids.Count);
                }
                var id = type.IsValueType ? null : new XAttribute("i", _ids[value]);

                if (value is Array array)
                {
                    // Multidimensional arrays throw; jagged arrays pass, since each inner array is
                    // written as an element of its own.
                    if (array.Rank != 1)
                        throw new SerializationException("Only one-dimensional arrays are supported: " + type);
                    return new XElement("a", id, new XAttribute("t", type.GetElementType().AssemblyQualifiedName),
                        array.Cast<object>().Select(Write).ToArray());
                }

                if (value is ISerializable serializable)
                {
                    // GetObjectData may change the type through SetType, so t records
                    // info.ObjectType, the type the reader will build, not the runtime type.
                    var info = new SerializationInfo(type, new FormatterConverter());
                    serializable.GetObjectData(info, _context);
                    var members = new List<XElement>();
                    foreach (var entry in info)
                        members.Add(new XElement("m", new XAttribute("n", entry.Name), Write(entry.Value)));
                    return new XElement("s", id, new XAttribute("t", info.ObjectType.AssemblyQualifiedName), members);
                }

                if (type.IsSerializable)
                    return new XElement("f", id, new XAttribute("t", type.AssemblyQualifiedName),
                        GetSerializableFields(type).Select(i => new XElement("m", new XAttribute("n", GetFieldKey(i)), Write(i.GetValue(value)))).ToArray());

                throw new SerializationException("Type is not serializable: " + type.AssemblyQualifiedName);
            }

            /// <summary>
            /// A string that XML can't hold as text, such as one with control characters, is
            /// written as Base64 of its UTF-8 bytes.
            /// </summary>
            private static XElement WritePrimitive(object value, Type type)
            {
                string text;
                var base64 = false;
                switch (value)
                {
                    case string s:
                        // Single surrogate halves fail IsXmlChar, yet pairs are valid XML, so they
                        // don't force Base64; a string holding U+0001 is written as Base64.
                        base64 = s.Any(i => !XmlConvert.IsXmlChar(i) && !char.IsSurrogate(i));
                        text = base64 ? Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) : s;
                        break;
                    case char c:
                        // Written as its code, as 65 for 'A', so characters XML can't hold as text
                        // still round-trip.
                        text = ((int)c).ToString(CultureInfo.InvariantCulture);
                        break;
                    case DateTime dt:
                        // The o and c formats are the ones ReadPrimitive parses back, keeping the
                        // DateTime kind and full tick precision.
                        text = dt.ToString("o", CultureInfo.InvariantCulture);
                        break;
                    case DateTimeOffset dto:
                        text = dto.ToString("o", CultureInfo.InvariantCulture);
                        break;
                    case TimeSpan ts:
                        text = ts.ToString("c", CultureInfo.InvariantCulture);
                        break;
                    default:
                        text = Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                }
                // t holds the short name, such as Int32, which ReadPrimitive looks up in the same
                // table; b=1 marks Base64 text.
                return new XElement("p", new XAttribute("t", type.Name), base64 ? new XAttribute("b", "1") : null, text);
            }
        }

        private sealed class GraphReader
        {
            /// <summary>
            /// Maps the writer's ids to the objects built for them; an r element can only point to
            /// an id whose element opened earlier, which is the order the writer emits.
            /// </summary>
            private readonly Dictionary<int, object> _objects = new Dictionary<int, object>();
            /// <summary>
            /// Filled only by ReadSerializable and by ReadFields for objects with an id, so arrays
            /// and structs get no callbacks.
            /// </summary>
            private readonly List<object> _completed = new List<object>();

            public object Read(XElement element)
            {
                switch (element.Name.LocalName)
                {
                    case "p":
                        return ReadPrimitive(element);
                    case "e":
                        var enumType = GetType(element);
                        return Enum.ToObject(enumType, Convert.ChangeType(element.Value, Enum.GetUnderlyingType(enumType), CultureInfo.InvariantCulture));
                    case "y":
                        return Type.GetType(element.Value, true);
                    case "b":
                        return Convert.FromBase64String(element.Value);
                    case "r":
                        return _objects[(int)element.Attribute("i")];
                    case "a":
                        return ReadArray(element);
                    case "s":
                        return ReadSerializable(element);
                    case "f":
                        return ReadFields(element);
                    default:
                        throw new SerializationException(Resources.SerializationFormatterUnableToDeserialize + " (" + element.Name + ")");
                }
            }

            /// <summary>
            /// Tells each rebuilt object, children before their parents, that the graph is
            /// complete.
            /// </summary>
            public void NotifyDeserialized()
            {
                foreach (var obj in _completed)
                {
                    // An ISerializationNotification object gets only Deserialized; its
                    // OnDeserialized methods and IDeserializationCallback are skipped.
                    if (obj is ISerializationNotification notification)
                    {
                        notification.Deserialized();
                        continue;
                    }
                    // Pushing from the runtime type up to object and then enumerating from the top
                    // of the stack runs base-most methods first: for Derived : Base, Base's
                    // OnDeserialized methods run before Derived's.
                    var hierarchy = new Stack<Type>();
                    for (var t = obj.GetType(); t != null; t = t.BaseType)
                        hierarchy.Push(t);
                    foreach (var type in hierarchy)
                        foreach (var method in type.GetMethods(InstanceMembers | BindingFlags.DeclaredOnly).Where(i => i.IsDefined(typeof(OnDeserializedAttribute), false)))
                            method.Invoke(obj, new object[] { _context });
                    (obj as IDeserializationCallback)?.OnDeserialization(null);
                }
            }

            private static Type GetType(XElement element)
            {
                return Type.GetType((string)element.Attribute("t"), true);
            }

            private static object ReadPrimitive(XElement element)
            {
                var type = _primitiveTypes[(string)element.Attribute("t")];
                var text = element.Value;
                if (type == typeof(string))
                    return element.Attribute("b") != null ? Encoding.UTF8.GetString(Convert.FromBase64String(text)) : text;
                if (type == typeof(char))
                    return (char)int.Parse(text, CultureInfo.InvariantCulture);
                // RoundtripKind restores the kind the o format encoded: a trailing Z gives Utc, an
                // offset gives Local, and neither gives Unspecified.
                if (type == typeof(DateTime))
                    return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(DateTimeOffset))
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (type == typeof(TimeSpan))
                    return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
                if (type == typeof(Guid))
                    return Guid.Parse(text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            private object ReadArray(XElement element)
            {
                var items = element.Elements().ToArray();
                // The array is created at full length and registered before its items are read, so
                // an item that refers back to it resolves.
                var array = Array.CreateInstance(GetType(element), items.Length);
                _objects.Add((int)element.Attribute("i"), array);
                for (var index = 0; index < items.Length; index++)
                    array.SetValue(Read(items[index]), index);
                return array;
            }

            /// <summary>
            /// The object is registered before its members are read, so a reference back to it
            /// from inside resolves; its constructor then runs on that same instance.
            /// </summary>
            private object ReadSerializable(XElement element)
            {
                var type = GetType(element);
                // No constructor runs here, and fields stay zero until the serialization
                // constructor runs; a member that refers back to this object while being read gets
                // it in that state.
                var obj = RuntimeHelpers.GetUninitializedObject(type);
                _objects.Add((int)element.Attribute("i"), obj);

                var info = new SerializationInfo(type, new FormatterConverter());
                foreach (var member in element.Elements("m"))
                    info.AddValue((string)member.Attribute("n"), Read(member.Elements().Single()));

                var constructor = type.GetConstructor(InstanceMembers, null, _serializationConstructorTypes, null)
                    ?? throw new SerializationException(Resources.SerializationFormatterUnableToDeserialize + " (" + type.FullName + ")");
                // Invoking a ConstructorInfo on an existing instance runs the constructor on it
                // without allocating, so references handed out earlier stay valid.
                constructor.Invoke(obj, new object[] { info, _context });
                _completed.Add(obj);

                return obj is NullPlaceholder ? null : obj;
            }

            private object ReadFields(XElement element)
            {
                var type = GetType(element);
                var obj = RuntimeHelpers.GetUninitializedObject(type);
                var id = element.Attribute("i");
                // Only reference types carry an id; a struct is neither registered nor queued for
                // callbacks.
                if (id != null)
                    _objects.Add((int)id, obj);

                var values = element.Elements("m").ToDictionary(i => (string)i.Attribute("n"), i => i.Elements().Single());
                // Fields with no matching m element keep their zero value, and m elements that
                // match no field are ignored.
                foreach (var field in GetSerializableFields(type))
                    if (values.TryGetValue(GetFieldKey(field), out var value))
                        field.SetValue(obj, Read(value));
                if (id != null)
                    _completed.Add(obj);

                return obj;
            }
        }
    }
}
