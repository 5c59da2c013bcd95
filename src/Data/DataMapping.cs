/*
 * Describes one named value exchanged with the data layer: its column name (SourceName), value
 * type and optional output description. When it is built from a property, it also carries that
 * property, its converter and whether the value is sent as input. Name-only mappings also come
 * from strings and tuples through the implicit conversions. Property-based ones take their
 * direction from Insert or Update metadata.
 */
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using System;
using System.ComponentModel;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Data
{
    public sealed class DataMapping
    {
        public string Name { get; private set; }
        public string SourceName { get; private set; }
        public Type Type { get; private set; }
        public OutputMapping Output { get; private set; }

        internal IPropertyInfo PropertyInfo { get; private set; }
        internal IDataConverter Converter { get; private set; }
        internal bool IsInput { get; private set; }

        /// <summary>
        /// Lets DataMap rename one scratch instance for lookups, which works because its comparer
        /// reads only Name.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal void SetName(string name) => Name = name;

        private static readonly Type DefaultType = typeof(object);

        public DataMapping(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            SourceName = name;
            Type = DefaultType;
        }

        public DataMapping(string name, OutputMapping output) : this(name)
        {
            Output = output;
            Type = output.Type;
        }

        public DataMapping(IPropertyInfo propertyInfo, PropertyMetadata.Persistence persistence)
        {
            if (propertyInfo == null)
                throw new ArgumentNullException(nameof(propertyInfo));

            if (persistence == null)
                throw new ArgumentNullException(nameof(persistence));

            var converter = persistence.Converter;
            var mappingMetadata = propertyInfo.GetMetadata<PropertyMetadata.Mapping>();
            var keyMetadata = propertyInfo.GetMetadata<PropertyMetadata.Key>();


            // With a converter, the type is the converter's SourceType, the form ConvertTarget
            // produces for the data layer; otherwise it is the property's own type.
            var type = converter?.SourceType ?? propertyInfo.Type;
            OutputMapping output = null;
            var isKey = keyMetadata?.IsKey ?? false;
            var hasOutput = false;
            var hasInput = true;

            // A key property on insert is always output and never input, even when its metadata
            // says IsInput. Non-key insert and update follow their IsInput and IsOutput flags. Any
            // other metadata, such as Fetch, keeps input true and no output. The output is the
            // metadata's Output, or one cast from the mapped type.
            switch (persistence)
            {
                case PropertyMetadata.Insert insert:
                    hasOutput = isKey || insert.IsOutput;
                    hasInput = !isKey && insert.IsInput;
                    output = hasOutput ? insert.Output ?? (OutputMapping)type : null;
                    break;

                case PropertyMetadata.Update update:
                    hasOutput = update.IsOutput;
                    hasInput = update.IsInput;
                    output = hasOutput ? update.Output ?? (OutputMapping)type : null;
                    break;
            }

            Name = propertyInfo.Name;
            // SourceName uses the Mapping metadata's name when present. Name stays the property
            // name, and that is what DataMap matches keys on.
            SourceName = mappingMetadata?.Name ?? propertyInfo.Name;
            Type = type;
            Output = output;
            PropertyInfo = propertyInfo;
            Converter = converter;
            IsInput = hasInput;
        }


        public static implicit operator DataMapping(string s) => new DataMapping(s);
        public static implicit operator DataMapping((string name, Type type) tuple) => new DataMapping(tuple.name, (OutputMapping)tuple.type);
        public static implicit operator DataMapping((string name, OutputMapping output) tuple) => new DataMapping(tuple.name, tuple.output);

        /// <summary>
        /// Gives an empty-named instance that DataMap renames through SetName for each lookup.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        internal static DataMapping GetCachableKey() => new DataMapping(string.Empty);
    }
}
