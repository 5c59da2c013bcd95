using System;
using JalreZa.Business.FieldManager;

namespace JalreZa.Business.ObjectLogging
{
    /// <summary>
    /// Adds property metadata to indicate that the property has a history log.
    /// </summary>
    public sealed class LogHistory : IPropertyMetadata
    {
        /// <summary>
        ///  The property code of the Object Property Dial, found in copObjectPropertyDial.LogHistory column. Used to get the log history properties.
        /// </summary>
        public string PropertyCode { get; private set; }
        /// <summary>
        /// The property that represents the object.
        /// </summary>
        public IPropertyInfo ObjectKeyProperty { get; private set; }
        /// <summary>
        /// The array of properties needed to get the combined property value for an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>.
        /// The combined value is determined by the value of these properties concatenated.
        /// Also used to get the object code for an <see cref="IObjectLog">IObjectLog</see>.
        /// </summary>
        public (IPropertyInfo, string)[] ObjectCodeProperties { get; private set; }
        /// <summary>
        /// Default method to determine the value of a property to be logged.
        /// </summary>
        public Func<object, IPropertyInfo, object> ValueBuilder { get; private set; }
        /// <summary>
        /// Default method to determine the structure of the property code used to identify an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>. 
        /// </summary>
        public Func<object, IPropertyInfo, string, string> ObjectPropertyCodeBuilder { get; private set; }
        /// <summary>
        /// Whether to use the <see cref="IFieldData">IFieldData</see> or <see cref="IFieldData{T}">IFieldData{T}</see> value provider.
        /// </summary>
        public bool UseValueProvider { get; private set; }
        /// <summary>
        /// Registers a property with the <see cref="PropertyInfoManager">PropertyInfoManager</see>.
        /// </summary>
        /// <param name="propertyCode">The property code of the Object Property Dial, found in copObjectPropertyDial.LogHistory column. Used to get the log history properties.</param>
        /// <param name="objectKeyProperty">The property that represents the object.</param>
        /// <param name="useValueProvider">Whether to use the <see cref="IFieldData">IFieldData</see> or <see cref="IFieldData{T}">IFieldData{T}</see> value provider.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public LogHistory(string propertyCode, IPropertyInfo objectKeyProperty = null, bool useValueProvider = false)
            : this(propertyCode, objectKeyProperty, null, null, null, useValueProvider) { }
        /// <summary>
        /// Registers a property with the <see cref="PropertyInfoManager">PropertyInfoManager</see>.
        /// </summary>
        /// <param name="propertyCode">The property code of the Object Property Dial, found in copObjectPropertyDial.LogHistory column. Used to get the log history properties.</param>
        /// <param name="objectKeyProperty">The property that represents the object.</param>
        /// <param name="objectCodeProperties">The array of properties needed to get the combined property value for an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>.
        /// The combined value is determined by the value of these properties concatenated.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public LogHistory(string propertyCode, IPropertyInfo objectKeyProperty, params (IPropertyInfo, string)[] objectCodeProperties)
            : this(propertyCode, objectKeyProperty, null, objectCodeProperties) { }
        /// <summary>
        /// Registers a property with the <see cref="PropertyInfoManager">PropertyInfoManager</see>.
        /// </summary>
        /// <param name="propertyCode">The property code of the Object Property Dial, found in copObjectPropertyDial.LogHistory column. Used to get the log history properties.</param>
        /// <param name="objectKeyProperty">The property that represents the object.</param>
        /// <param name="valueBuilder">Method to determine the value of a property to be logged.</param>
        /// <param name="objectCodeProperties">The array of properties needed to get the combined property value for an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>.
        /// The combined value is determined by the value of these properties concatenated.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public LogHistory(string propertyCode, IPropertyInfo objectKeyProperty, Func<object, IPropertyInfo, object> valueBuilder, params (IPropertyInfo, string)[] objectCodeProperties)
            : this(propertyCode, objectKeyProperty, valueBuilder, null, objectCodeProperties) { }
        /// <summary>
        /// Registers a property with the <see cref="PropertyInfoManager">PropertyInfoManager</see>.
        /// </summary>
        /// <param name="propertyCode">The property code of the Object Property Dial, found in copObjectPropertyDial.LogHistory column. Used to get the log history properties.</param>
        /// <param name="objectKeyProperty">The property that represents the object.</param>
        /// <param name="valueBuilder">Method to determine the value of a property to be logged.</param>
        /// <param name="objectPropertyCodeBuilder">Method to determine the structure of the property code used to identify an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>.</param>
        /// <param name="objectCodeProperties">The array of properties needed to get the combined property value for an <see cref="IObjectPropertyLog">IObjectPropertyLog</see>.
        /// The combined value is determined by the value of these properties concatenated.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public LogHistory(string propertyCode, IPropertyInfo objectKeyProperty, Func<object, IPropertyInfo, object> valueBuilder, Func<object, IPropertyInfo, string, string> objectPropertyCodeBuilder, params (IPropertyInfo, string)[] objectCodeProperties)
            : this(propertyCode, objectKeyProperty, valueBuilder, objectPropertyCodeBuilder, objectCodeProperties, false) { }
        /// <summary>
        /// All public constructors end here. A null code throws ArgumentNullException and an empty
        /// code throws ArgumentException. Whitespace-only codes are accepted.
        /// </summary>
        private LogHistory(string propertyCode, IPropertyInfo objectKeyProperty, Func<object, IPropertyInfo, object> valueBuilder, Func<object, IPropertyInfo, string, string> objectPropertyCodeBuilder, (IPropertyInfo, string)[] objectCodeProperties, bool useValueProvider)
        {
            if (propertyCode == null)
                throw new ArgumentNullException(nameof(propertyCode));
            if (propertyCode == string.Empty)
                throw new ArgumentException(nameof(propertyCode));
            PropertyCode = propertyCode;
            // A params call with no arguments already gives an empty array. Null arrives only from
            // the first public constructor or an explicit null, and this line turns it into an
            // empty array too.
            ObjectCodeProperties = objectCodeProperties ?? Array.Empty<(IPropertyInfo, string)>();
            ObjectKeyProperty = objectKeyProperty;
            ValueBuilder = valueBuilder;
            ObjectPropertyCodeBuilder = objectPropertyCodeBuilder;
            // Only the first public constructor can set this to true. The others always pass
            // false.
            UseValueProvider = useValueProvider;
        }
    }
}
