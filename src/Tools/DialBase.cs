using System;
using System.Linq;
using System.Runtime.Serialization;

using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.Properties;
using JalreZa.Serialization;
using JalreZa.Services;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Tools
{
  /// <summary>
  /// Dial base
  /// </summary>
  /// <typeparam name="T">Type of the dial</typeparam>
  /// <typeparam name="C">Type of the dial entries</typeparam>
  [Serializable]
  public abstract class DialBase<T, C> : BusinessListBase<T, C>, IDial
    where T : DialBase<T, C>
    where C : BusinessBase<C>, IDialEntry, IChild
  {
    #region Members

    /// <summary>
    /// These defaults hold until the factory or a fetch overwrites them. Both members start as
    /// "Code", so by default the entry code serves as value and display text.
    /// </summary>
    private string _code = String.Empty;
    private DialSelectionMode _selectionMode;
    private bool _isServerStatic = true;
    private bool _clientCache;
    private DateTime _timestamp = DateTime.MinValue;
    private string _valueMember = "Code";
    private string _displayMember = "Code";

    /// <summary>
    /// Not serialized, so a deserialized shallow copy no longer skips event hooks.
    /// </summary>
    [NonSerialized]
    private bool _isShallowCopy;

    #endregion //Members

    #region Indexers

    public C this[String code]
    {
      get
      {
        // Linear search with ordinal string equality. Returns null when no entry matches, and the
        // first match when codes repeat.
        foreach (var entry in this)
        {
          if (entry.Code == code)
            return entry;
        }
        return default(C);
      }
    }

    IDialEntry IDial.this[String code]
    {
      get { return this[code]; }
    }

    IDialEntry IDial.this[Int32 index]
    {
      get { return this[index]; }
    }

    #endregion //Indexers

    #region Properties

    #region Code

    /// <summary>
    /// Code.
    /// </summary>
    /// <value>The code.</value>
    public string Code
    {
      get { return _code; }
      protected set { _code = value; }
    }

    #endregion

    #region SelectionMode

    public DialSelectionMode SelectionMode
    {
      get { return _selectionMode; }
      set { _selectionMode = value; }
    }

    #endregion

    #region IsServerStatic

    /// <summary>
    /// Gets or sets whether the Dial is static on the server.
    /// </summary>
    public bool IsServerStatic
    {
      get { return _isServerStatic; }
      set { _isServerStatic = value; }
    }

    #endregion

    #region ClientCache

    /// <summary>
    /// Gets or sets whether the Dial should be cached on the client.
    /// </summary>
    public bool ClientCache
    {
      get { return _clientCache; }
      set { _clientCache = value; }
    }

    #endregion

    #region Timestamp

    /// <summary>
    /// Gets or sets the timestamp of the last change.
    /// As the client is not aware of any changes on the server,
    /// this property can only be used when the server itself requests the Dial.
    /// </summary>
    public DateTime Timestamp
    {
      get { return _timestamp; }
      set { _timestamp = value; }
    }

    #endregion

    #region ValueMember

    /// <summary>
    /// Gets or sets the name of the properties of the items
    /// whose value members are used/populated.
    /// </summary>
    public virtual string ValueMember
    {
      get { return _valueMember; }
      set { _valueMember = value; }
    }

    #endregion

    #region DisplayMember

    /// <summary>
    /// Gets or sets the name of the properties of the items
    /// whose value members are displayed.
    /// </summary>
    public virtual string DisplayMember
    {
      get { return _displayMember; }
      set { _displayMember = value; }
    }

    #endregion

    #endregion //Properties

    #region Methods

    #region GetEntry

    IDialEntry IDial.GetEntry(string entryPropertyName, object entryPropertyValue)
    {
      return GetEntry(entryPropertyName, entryPropertyValue);
    }

    /// <summary>
    /// Returns an entry with a property that has the specified value.
    /// </summary>
    /// <param name="entryPropertyName">Name of the entry property.</param>
    /// <param name="entryPropertyValue">Value of the entry property.</param>
    /// <returns>A matching entry.</returns>
    public C GetEntry(String entryPropertyName, Object entryPropertyValue)
    {
      switch (entryPropertyName)
      {
        case "ID":
          // Equals takes the boxed argument, so a value of another numeric type, such as a long,
          // never matches an int ID.
          return this.FirstOrDefault(i => i.ID.Equals(entryPropertyValue));
        case "Code":
          // An entry whose Code is null throws here instead of being skipped.
          return this.FirstOrDefault(i => i.Code.Equals(entryPropertyValue));
        default:
          // Any other name is looked up by property name. An entry whose value is null throws on
          // Equals.
          return this.FirstOrDefault(i => i.GetPropertyValue(entryPropertyName).Equals(entryPropertyValue));
      }
    }

    public C GetEntry<P>(Func<C, P> entryPropertySelector, P entryPropertyValue)
    {
      return this.FirstOrDefault(i => entryPropertySelector(i).Equals(entryPropertyValue));
    }

    #endregion

    #region GetEntry

    IDialEntry IDial.GetEntry(string displayText)
    {
      return GetEntry(displayText);
    }

    /// <summary>
    /// Returns an entry with a property that has the specified display text.
    /// </summary>
    /// <returns>A matching entry.</returns>
    public C GetEntry(string displayText)
    {
      foreach (var entry in this)
      {
        // Compares display text case-insensitively under the current culture and returns the first
        // match, or null when none matches.
        if (entry.DisplayText.Equals(displayText, StringComparison.CurrentCultureIgnoreCase))
          return entry;
      }
      return default(C);
    }

    #endregion

    #region Clone

    IDial IDial.Clone()
    {
      return Clone();
    }

    #endregion

    #region AddNullEntry

    /// <summary>
    /// Adds a 'null' entry at index 0.
    /// </summary>
    /// <returns>The null entry.</returns>
    public virtual IDialEntry AddNullEntry()
    {
      // GetNewEntry both creates and adds the entry, so the null entry ends up wherever Add puts
      // it. The overriding type supplies the entry.
      var newEntry = this.GetNewEntry();
      // Int32.MinValue and an empty code mark the null entry. An empty code also makes FullName
      // return only the name.
      newEntry.SetPropertyValue("ID", Int32.MinValue);
      newEntry.SetPropertyValue("Code", String.Empty);
      newEntry.SetPropertyValue("Name", Resources.NullValueItemName);
      //The static null entry is to be added in the child classes.
      return newEntry;
    }

    #endregion //AddNullEntry

    #region GetNewEntry

    public virtual IDialEntry GetNewEntry()
    {
      //Dummy method
      return null;
    }

    #endregion //GetNewEntry

    #region GetClone

    IDial IDial.GetClone(bool addNullEntry)
    {
      return GetClone(addNullEntry);
    }

    IDial IDial.GetClone(bool addNullEntry, Func<IDialEntry, bool> predicate)
    {
      return GetClone(addNullEntry, predicate);
    }

    /// <summary>
    /// Returns a clone of the dial. Adds a null entry on request.
    /// </summary>
    public T GetClone(bool addNullEntry)
    {
      var copy = Clone();

      // The clone is made writable so the null entry can be added. It stays writable after being
      // returned.
      copy.IsReadOnly = false;

      if (addNullEntry)
      {
        copy.AddNullEntry();
      }

      return copy;
    }

    /// <summary>
    /// Returns a clone of the dial entries that match the specified predicate.
    /// Also adds a null entry on request.
    /// </summary>
    public T GetClone(bool addNullEntry, Func<C, bool> predicate)
    {
      // Copies only the settings, then adds cloned entries that match the predicate. The copy
      // therefore never shares entry instances with this dial.
      var copy = GetShallowCopyCore();
      copy.IsReadOnly = false;

      // Collection change notifications are batched while entries are added.
      using (copy.CollectionChangedBatch(false))
      {
        foreach (var child in this.Where(predicate).Select(i => i.Clone()))
        {
          child.IsReadOnly = false;
          copy.Add(child);
        }

        if (addNullEntry)
        {
          copy.AddNullEntry();
        }
      }

      return copy;
    }

    #endregion

    #region GetShallowCopy

    IDial IDial.GetShallowCopy(bool addNullEntry)
    {
      return GetShallowCopy(addNullEntry);
    }

    /// <summary>
    /// Returns a shallow copy of the dial, containing references to the child objects.
    /// Also adds a null entry on request.
    /// </summary>
    public T GetShallowCopy(bool addNullEntry)
    {
      var copy = GetShallowCopyCore();
      // Must be set before Add so the copy skips event hooks for entries it only borrows.
      copy._isShallowCopy = true;

      copy.IsReadOnly = false;

      using (copy.CollectionChangedBatch(false))
      {
        foreach (var child in this)
        {
          copy.Add(child);
          // Parent is set back to this dial after Add, so shared entries keep the original as
          // their parent. Selection and member lookups therefore still follow the original.
          child.SetParent(this);
        }

        if (addNullEntry)
        {
          // The null entry is added to the copy only, and the copy is locked read-only again
          // afterward.
          copy.AddNullEntry();
        }
      }

      copy.IsReadOnly = true;

      return copy;
    }

    IDial IDial.GetShallowCopy(bool addNullEntry, Func<IDialEntry, bool> predicate)
    {
      return GetShallowCopy(addNullEntry, predicate);
    }

    /// <summary>
    /// Returns a shallow copy of the dial entries that match the specified predicate,
    /// containing references to the child objects.
    /// Also adds a null entry on request.
    /// </summary>
    public T GetShallowCopy(bool addNullEntry, Func<C, bool> predicate)
    {
      var copy = GetShallowCopyCore();
      copy._isShallowCopy = true;

      copy.IsReadOnly = false;
      using (copy.CollectionChangedBatch(false))
      {
        foreach (var child in this.Where(predicate))
        {
          copy.Add(child);
          // Same parent reset as in the unfiltered shallow copy.
          child.SetParent(this);
        }

        if (addNullEntry)
        {
          copy.AddNullEntry();
        }
      }
      copy.IsReadOnly = true;

      return copy;
    }

    protected virtual T GetShallowCopyCore()
    {
      // Passing true to CreateInstance allows the non-public parameterless constructors these
      // types declare. The copy starts empty and only the settings fields are carried over.
      var copy = (T)Activator.CreateInstance(GetType(), true);

      copy._code = _code;
      copy._selectionMode = _selectionMode;
      copy._isServerStatic = _isServerStatic;
      copy._clientCache = _clientCache;
      copy._timestamp = _timestamp;
      copy._valueMember = _valueMember;
      copy._displayMember = _displayMember;

      return copy;
    }

    #endregion

    #region Eventing

    /// <summary>
    /// Adds event hooks for a new item.
    /// </summary>
    /// <param name="item">
    /// Item to hook events for.
    /// </param>
    override protected void OnAddEventHooks(C item)
    {
      // Shallow copies hold entries owned by another dial, so they never hook or unhook the events
      // of those entries.
      if (!_isShallowCopy)
      {
        base.OnAddEventHooks(item);
      }
    }

    /// <summary>
    /// Removes event hooks for a removed item.
    /// </summary>
    /// <param name="item">
    /// Item to unhook events for.
    /// </param>
    override protected void OnRemoveEventHooks(C item)
    {
      if (!_isShallowCopy)
      {
        base.OnRemoveEventHooks(item);
      }
    }

    #endregion //Eventing

    #endregion //Methods

    #region Serialization

    protected DialBase()
    {
      //prevent direct creation
    }

    protected DialBase(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      //Nothing else to do
    }

    protected override void OnGetState(SerializationInfo info)
    {
      base.OnGetState(info);

      //add our local fields to the SerializationInfo
      info.AddValue("_code", _code);
      info.AddValue("_selectionMode", _selectionMode);
      info.AddValue("_isServerStatic", _isServerStatic);
      info.AddValue("_clientCache", _clientCache);
      info.AddValue("_timestamp", _timestamp);
      info.AddValue("_valueMember", _valueMember);
      info.AddValue("_displayMember", _displayMember);
    }

    protected override void OnSetState(SerializationInfo info)
    {
      base.OnSetState(info);

      //get our state information from SerializationInfo
      var names = info.GetNameSet();

      // Each field is read only when present, so state missing a field keeps that field's default.
      if (names.Contains("_code"))
        _code = info.GetValue<String>("_code");
      if (names.Contains("_selectionMode"))
        _selectionMode = info.GetValue<DialSelectionMode>("_selectionMode");
      if (names.Contains("_isServerStatic"))
        _isServerStatic = info.GetBoolean("_isServerStatic");
      if (names.Contains("_clientCache"))
        _clientCache = info.GetBoolean("_clientCache");
      if (names.Contains("_timestamp"))
        _timestamp = info.GetValue<DateTime>("_timestamp");
      if (names.Contains("_valueMember"))
        _valueMember = info.GetValue<String>("_valueMember");
      if (names.Contains("_displayMember"))
        _displayMember = info.GetValue<String>("_displayMember");
    }

    #endregion //Serialization

    #region Data Access

    protected abstract Func<DataMap, C> GetGetChildMethod();

    protected virtual void Fetch(Criteria criteria)
    {
      // Code must be set before the tool dial lookup below, which indexes by _code.
      Code = criteria.Code;

      var formatter = ServiceProvider.GetService<IPersisterStatementFormatter>();

      Func<Object, String> valueFormatter = null;

      if (formatter is object)
      {
        valueFormatter = formatter.FormatValue;
      }

      const string toolDialCode = "Dial"; 

      // This dial's code is looked up in the registry dial "Dial". An unknown code gives a null
      // entry, and the property reads below then throw.
      var toolDialEntry = (Components.ToolSupport.GetDial(toolDialCode) as ToolDial)[this._code];

      // An empty connection code in the registry entry falls back to the application default.
      var dataConnectionStringCode = string.IsNullOrEmpty(toolDialEntry.DataConnectionStringCode)
        ? ApplicationContext.DefaultConnectionStringCode
        : toolDialEntry.DataConnectionStringCode;
    
      var loadSQL = Components.ParameterSupport.ReplaceParameters(toolDialEntry.LoadSQL, criteria.Parameters, valueFormatter);
    
      // Only the type "PROC" runs as a stored procedure. Every other value runs as text.
      var commandType = toolDialEntry.Type == "PROC"
        ? "StoredProcedure"
        : "Text";
    
      var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
      
      Fetch(dataConnectionStringCode, loadSQL, commandType, -1, mappings, null, GetGetChildMethod());
    }

    protected override void DataPortalFetch(object criteria)
    {
      Fetch((Criteria)criteria);
    }

    #region Criteria

    [Serializable]
    protected class Criteria : CriteriaBase<Criteria>
    {
      protected static readonly IPropertyInfo<string> CodeProperty = RegisterProperty<string>(p => p.Code);
      public string Code
      {
        get { return ReadProperty(CodeProperty); }
        private set { LoadProperty(CodeProperty, value); }
      }

      protected static readonly IPropertyInfo<ParameterMap> ParametersProperty = RegisterProperty<ParameterMap>(p => p.Parameters);
      public ParameterMap Parameters
      {
        get { return ReadProperty(ParametersProperty); }
        private set { LoadProperty(ParametersProperty, value); }
      }

      public Criteria(string code)
      {
        Code = code;
      }

      public Criteria(string code, ParameterMap parameters)
        : this(code)
      {
        Parameters = parameters;
      }

      #region Serialization

      protected Criteria(SerializationInfo info, StreamingContext context) 
        : base(info, context) { }

      #endregion
    }

    #endregion

    #endregion //Data Access
  }
}
