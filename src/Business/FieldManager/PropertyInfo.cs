using JalreZa.Business.FieldManager.PropertyMetadata;
using JalreZa.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// Describes information about a managed property
    /// exposed by a Core business object property.
    /// </summary>
    public sealed class PropertyInfo<T> : IPropertyInfo<T>, IComparable
    {
        /// <summary>
        /// Gets the unique name of the property.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Gets the System.Type of the property value.
        /// </summary>
        public Type Type => _type;

        /// <summary>
        /// Gets the friendly display name of the property.
        /// </summary>
        public string FriendlyName
        {
            // When the func is set, it takes precedence over the stored friendly name. A null or
            // empty result falls back to Name, so a property named "Total" with friendly name ""
            // shows as "Total".
            get
            {
                var name = _getFriendlyName != null ? _getFriendlyName() : _friendlyName;
                if (!string.IsNullOrEmpty(name))
                    return name;
                return _name;
            }
        }

        /// <summary>
        /// Gets the default value (if any) for the property.
        /// </summary>
        public T DefaultValue => _defaultValue;

        /// <summary>
        /// This is -1 until assigned.
        /// </summary>
        public int Index { get => _index; set => _index = value; }

        /// <summary>
        /// Gets a list of all the metadata associated with the property.
        /// </summary>
        public IEnumerable<IPropertyMetadata> Metadata => _metadata != null ? _metadata.Values.AsEnumerable() : Enumerable.Empty<IPropertyMetadata>();

        /// <summary>
        /// Gets an instance of the specified metadata type for the property.
        /// </summary>
        /// <typeparam name="P">Type of object for which to search.</typeparam>
        public P GetMetadata<P>() where P : IPropertyMetadata
        {
            IPropertyMetadata item;
            // Lookup uses the exact runtime type each item was registered with. Requesting a base
            // type of a registered metadata type returns default.
            if (_metadata != null && _metadata.TryGetValue(typeof(P), out item))
                return (P)item;
            return default(P);
        }

        /// <summary>
        /// Gets the track status rule data for the property.
        /// </summary>
        public TrackStatus TrackStatus { get; private set; }

        /// <summary>
        /// Boxes the typed default for callers using the non-generic interface.
        /// </summary>
        object IPropertyInfo.DefaultValue => DefaultValue;

        /// <summary>
        /// Creates an instance of the object, with the
        /// specified property metadata.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="propertyMetadata">List of metadata objects.</param>
        public PropertyInfo(string name, params IPropertyMetadata[] propertyMetadata) : this(name, "", propertyMetadata)
        {
        }

        /// <summary>
        /// Creates an instance of the object, with the
        /// specified property metadata.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="friendlyName">Friendly display name of the property.</param>
        /// <param name="propertyMetadata">List of metadata objects.</param>
        public PropertyInfo(string name, string friendlyName, params IPropertyMetadata[] propertyMetadata) : this(name, friendlyName, GetEmptyValue(), propertyMetadata)
        {
        }

        /// <summary>
        /// Creates an instance of the object, with the
        /// specified property metadata.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="getFriendlyName">Func that will provides the friendly dysplay name of the property.</param>
        /// <param name="propertyMetadata">List of metadata objects.</param>
        public PropertyInfo(string name, Func<string> getFriendlyName, params IPropertyMetadata[] propertyMetadata) : this(name, "", getFriendlyName, GetEmptyValue(), propertyMetadata)
        {
        }

        /// <summary>
        /// Creates an instance of the object, with the
        /// specified property metadata.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="friendlyName">Friendly display name of the property.</param>
        /// <param name="defaultValue">Default value for the property.</param>
        /// <param name="propertyMetadata">List of metadata objects.</param>
        public PropertyInfo(string name, string friendlyName, T defaultValue, params IPropertyMetadata[] propertyMetadata) : this(name, friendlyName, null, defaultValue, propertyMetadata)
        {
        }

        /// <summary>
        /// Creates an instance of the object, with the
        /// specified property metadata.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        /// <param name="getFriendlyName">Func that will provides the friendly dysplay name of the property.</param>
        /// <param name="defaultValue">Default value for the property.</param>
        /// <param name="propertyMetadata">List of metadata objects.</param>
        public PropertyInfo(string name, Func<string> getFriendlyName, T defaultValue, params IPropertyMetadata[] propertyMetadata) : this(name, "", getFriendlyName, defaultValue, propertyMetadata)
        {
        }

        private int _index = -1;

        /// <summary>
        /// All public constructors funnel here. A null metadata array leaves no dictionary, so
        /// Metadata is empty and GetMetadata returns default.
        /// </summary>
        private PropertyInfo(string name, string friendlyName, Func<string> getFriendlyName, T defaultValue, params IPropertyMetadata[] propertyMetadata)
        {
            _name = name;
            _type = typeof(T);
            _friendlyName = friendlyName;
            _getFriendlyName = getFriendlyName;
            _defaultValue = defaultValue;

            TrackStatus tracking = null;
            if (propertyMetadata != null)
            {
                _metadata = new Dictionary<Type, IPropertyMetadata>(propertyMetadata.Length);
                foreach (var item in propertyMetadata)
                {
                    // Metadata is keyed by runtime type, so two items of the same type throw from
                    // Dictionary.Add.
                    _metadata.Add(item.GetType(), item);
                    // The first item that is a TrackStatus, including derived types, wins. Later
                    // ones remain in metadata but do not affect tracking.
                    if (tracking == null)
                        tracking = item as TrackStatus;
                }
            }

            // TrackStatus.Default is used when no TrackStatus item is supplied, so TrackStatus is
            // never null.
            TrackStatus = tracking ?? TrackStatus.Default;
        }

        /// <summary>
        /// Creates a new field data object.
        /// </summary>
        /// <param name="name">Name of the property.</param>
        public IFieldData<T> NewFieldData(string name)
        {
            // The new field data copies the dirty, valid and busy flags from this property's
            // tracking settings.
            var tracking = TrackStatus;
            return new FieldData<T>(name, tracking.AffectsIsDirty, tracking.AffectsIsValid, tracking.AffectsIsBusy);
        }

        IFieldData IPropertyInfo.NewFieldData(string name)
        {
            return NewFieldData(name);
        }

        /// <summary>
        /// Orders properties by name using culture-sensitive string comparison. obj must implement
        /// IPropertyInfo, or the cast throws.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            return _name.CompareTo(((IPropertyInfo)obj).Name);
        }

        private string _name;
        private Type _type;
        private string _friendlyName;
        private Func<string> _getFriendlyName;
        private T _defaultValue;
        private Dictionary<Type, IPropertyMetadata> _metadata;

        /// <summary>
        /// Supplies the default for constructors that take no explicit default value.
        /// </summary>
        private static T GetEmptyValue()
        {
            return EmptyValues.Get<T>();
        }
    }
}
