using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

using JalreZa.Data;
using JalreZa.Serialization;
using JalreZa.Business;
using JalreZa.Tools;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Business.FieldManager;

namespace JalreZa.Business
{
    /// <summary>
    /// Tv tb_ObjectPropertyDial
    ///
    /// Company track object properties/attributes
    /// </summary>
    [Serializable()]
    public sealed class ObjectPropertyDialEntry
        : DialEntryBase<ObjectPropertyDialEntry>
    {
        #region Properties

        /// <summary>
        /// GET Property: IDObjectTable
        /// </summary>
        public int IDObjectTable
        {
            // No setter is exposed. When nothing has been loaded, ReadProperty returns the
            // registered default and stores it, so later reads find field data.
            get { return ReadProperty(IDObjectTableProperty); }
        }
        /// <summary>
        /// Property definition
        /// </summary>
        private static IPropertyInfo<int> IDObjectTableProperty =
            RegisterProperty<int>(p => p.IDObjectTable);

        /// <summary>
        /// GET Property: IDObjectPropertyType
        /// </summary>
        public int IDObjectPropertyType
        {
            get { return ReadProperty(IDObjectPropertyTypeProperty); }
        }
        /// <summary>
        /// Property definition
        /// </summary>
        private static IPropertyInfo<int> IDObjectPropertyTypeProperty =
            RegisterProperty<int>(p => p.IDObjectPropertyType);

        /// <summary>
        /// GET Property: IDObjectPropertyCategory
        /// </summary>
        public int IDObjectPropertyCategory
        {
            get { return ReadProperty(IDObjectPropertyCategoryProperty); }
        }
        /// <summary>
        /// Property definition
        /// </summary>
        private static IPropertyInfo<int> IDObjectPropertyCategoryProperty =
            RegisterProperty<int>(p => p.IDObjectPropertyCategory);

        /// <summary>
        /// GET Property: Source
        /// </summary>
        public string Source
        {
            get { return ReadProperty(SourceProperty); }
        }
        /// <summary>
        /// Property definition
        /// </summary>
        private static IPropertyInfo<string> SourceProperty =
            RegisterProperty<string>(p => p.Source);

        /// <summary>
        /// GET Property: ValueProvider
        /// </summary>
        public string ValueProvider
        {
            get { return ReadProperty(ValueProviderProperty); }
        }
        /// <summary>
        /// Property definition
        /// </summary>
        private static IPropertyInfo<string> ValueProviderProperty =
            RegisterProperty<string>(p => p.ValueProvider);
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        private ObjectPropertyDialEntry()
        { /* Prevent direct creation */ }

        /// <summary>
        /// Returns a clean new object, used by the data portal when creating a new object
        /// </summary>
        /// <returns></returns>
        internal static ObjectPropertyDialEntry New()
        {
            // The new entry has no loaded fields, so every getter returns its registered default
            // until values are loaded.
            return new ObjectPropertyDialEntry();
        }

        /// <summary>
        /// Load constructor from the <see cref="DataMap"/>
        /// </summary>
        /// <param name="map"></param>
        private ObjectPropertyDialEntry(DataMap map)
            : base(map)
        { /* require use of factory methods */ }

        /// <summary>
        /// Create entry from the <see cref="DataMap"/>
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        internal static ObjectPropertyDialEntry Get(DataMap map)
        {
            // This is the only way to build an entry from a DataMap, because the DataMap
            // constructor is private.
            return new ObjectPropertyDialEntry(map);
        }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        private ObjectPropertyDialEntry(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { /* Prevent Direct Deserialization */ }

        #endregion
    }

    /// <summary>
    /// `ObjectTable` `ObjectPropertyTypes`` and `ObjectPropertyCategory` determine what kind of object this `ObjectPropertyDial` represents.
    ///
    /// Management of object properties/attributes (customize objects without changing database)
    /// </summary>
    [Serializable()]
    public sealed class ObjectPropertyDial
        : DialBase<ObjectPropertyDial, ObjectPropertyDialEntry>
    {
        #region Methods
        /// <summary>
        /// Add a new entry to this dial.
        /// </summary>
        public override IDialEntry GetNewEntry()
        {
            // The entry is added to this dial before it is returned. The caller gets a reference
            // that is already in the collection, and dropping that reference does not remove the
            // entry.
            ObjectPropertyDialEntry returnValue = ObjectPropertyDialEntry.New();
            this.Add(returnValue);
            return returnValue;
        }
        #endregion

        #region Factory Methods
        /// <summary>
        /// On the server the dial is filled in-process from the criteria. Everywhere else the same
        /// criteria go through DataPortal. Both paths build the criteria the same way, so a change
        /// to Criteria affects both.
        /// </summary>
        public static ObjectPropertyDial Get(string code)
        {
            var criteria = new Criteria(code);
            // Only the Server execution location fetches locally. Every other location, including
            // any added later, takes the DataPortal path.
            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
            {
                var returnValue = new ObjectPropertyDial();
                returnValue.Fetch(criteria);
                return returnValue;
            }
            return DataPortal.Fetch<ObjectPropertyDial>(criteria);
        }

        /// <summary>
        /// This mirrors Get. On the server, Task.Run moves the synchronous Fetch off the caller's
        /// thread, and any exception from Fetch surfaces when the task is awaited.
        /// </summary>
        public static Task<ObjectPropertyDial> GetAsync(string code)
        {
            var criteria = new Criteria(code);
            if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
                return Task.Run(() =>
                {
                    var returnValue = new ObjectPropertyDial();
                    returnValue.Fetch(criteria);
                    return returnValue;
                });

            // Off the server, the portal's own task is returned unchanged, with no extra wrapping.
            return DataPortal.FetchAsync<ObjectPropertyDial>(criteria);
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        private ObjectPropertyDial()
        { /* Prevent Direct Creation */ }

        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        private ObjectPropertyDial(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { /* Prevent Direct Deserialization */ }
        #endregion

        /// <summary>
        /// Returns the factory that turns each DataMap into an entry. It points at Get, so entries
        /// are built through the private DataMap constructor.
        /// </summary>
        protected override Func<DataMap, ObjectPropertyDialEntry> GetGetChildMethod()
        {
            return ObjectPropertyDialEntry.Get;
        }
    }

}
