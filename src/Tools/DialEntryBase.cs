using System;
using System.Linq;
using System.Runtime.Serialization;

using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Data;
using JalreZa.Properties;
using JalreZa.Serialization;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Tools
{
  /// <summary>
  /// Base for dial entries. Entries are children of a dial and read their value and display members
  /// from that parent, so an entry outside a dial has no parent members to use.
  /// </summary>
  [Serializable]
  public abstract class DialEntryBase<T> : BusinessBase<T>,
    IDialEntry
    where T : DialEntryBase<T>
  {

    #region Business Properties
    /// <summary>
    /// ID Property Info
    /// </summary>
    protected static readonly IPropertyInfo<int> IDProperty = RegisterProperty<int>(p => p.ID, Resources.DialEntryBase_ID);
    /// <summary>
    /// The ID value
    /// </summary>
    /// <value>
    /// Entry ID
    /// </value>
    public int ID
    {
      get { return ReadProperty(IDProperty); }
      set { SetProperty(IDProperty, value); }
    }

    /// <summary>
    /// Code Property Info
    /// </summary>
    protected static readonly IPropertyInfo<string> CodeProperty = RegisterProperty<string>(p => p.Code, Resources.DialEntryBase_Code);
    /// <summary>
    /// The Code value
    /// </summary>
    /// <value>
    /// The Code value
    /// </value>
    public string Code
    {
      get { return ReadProperty(CodeProperty); }
      set { SetProperty(CodeProperty, value); }
    }

    /// <summary>
    /// Name Property Info
    /// </summary>
    protected static readonly IPropertyInfo<string> NameProperty = RegisterProperty<string>(p => p.Name, Resources.DialEntryBase_Name);
    /// <summary>
    /// The Name value
    /// </summary>
    /// <value>
    /// The Name value
    /// </value>
    public string Name
    {
      get { return ReadProperty(NameProperty); }
      set { SetProperty(NameProperty, value); }
    }

    public string FullName
    {
      get
      {
        if (!string.IsNullOrEmpty(this.Code))
        {
          // With a code the result reads "Name - Code", e.g. Name "Red", Code "R" gives "Red - R".
          // Without a code only the name is returned, so no dangling separator appears.
          return this.Name + " - " + this.Code;
        }
        else
        {
          return this.Name;
        }
      }
    }

    public string InverseFullName
    {
      get
      {
        if (!string.IsNullOrEmpty(this.Code))
        {
          // Reverse of FullName: Code "R", Name "Red" gives "R - Red".
          return this.Code + " - " + this.Name;
        }
        else
        {
          return this.Name;
        }
      }
    }

    /// <summary>
    /// Icon Property Info
    /// </summary>
    protected static readonly IPropertyInfo<string> IconProperty = RegisterProperty<string>(p => p.Icon, Resources.DialEntryBase_Icon, new PropertyMetadata.Insert(false), new PropertyMetadata.Update(false));
    /// <summary>
    /// The Icon value
    /// </summary>
    /// <value>
    /// The Icon value
    /// </value>
    public string Icon
    {
      get { return ReadProperty(IconProperty); }
    }

    /// <summary>
    /// IsSelected Property Info
    /// </summary>
    protected static readonly IPropertyInfo<bool> IsSelectedProperty = RegisterProperty<bool>(p => p.IsSelected, Resources.DialEntryBase_IsSelected, new PropertyMetadata.Fetch(false), new PropertyMetadata.Insert(false), new PropertyMetadata.Update(false));
    /// <summary>
    /// The IsSelected value
    /// </summary>
    /// <value>
    /// The IsSelected value
    /// </value>
    public virtual bool IsSelected
    {
      get { return ReadProperty(IsSelectedProperty); }
      set
      {
        // Assigning the current value does nothing, which also stops the deselect loop below from
        // recursing back into this entry.
        if (!IsSelected.Equals(value))
        {
          if(value)
          {
            var parentDial = ParentDial;
            // In single selection mode, selecting one entry clears every other selected sibling
            // first, so at most one entry is ever selected. Deselecting never touches siblings.
            if (parentDial is object &&
                parentDial.SelectionMode == DialSelectionMode.Single)
            {
              foreach (var child in parentDial.Cast<T>().Where(i => i.IsSelected && !ReferenceEquals(i, this)))
              {
                child.IsSelected = false;
              }
            }
          }

          SetProperty(IsSelectedProperty, value);
        }
      }
    }

    /// <summary>
    /// Reads and writes the flag through LoadProperty, bypassing the single-selection logic and the
    /// SetProperty path used by the public setter.
    /// </summary>
    internal bool IsSelectedInternal
    {
      get { return ReadProperty(IsSelectedProperty); }
      set { LoadProperty(IsSelectedProperty, value); }
    }

    /// <summary>
    /// IsSelectable Property Info
    /// </summary>
    protected static readonly IPropertyInfo<bool> IsSelectableProperty = RegisterProperty<bool>(p => p.IsSelectable, new PropertyMetadata.Fetch(false), new PropertyMetadata.Insert(false), new PropertyMetadata.Update(false), new PropertyMetadata.TrackStatus(false, false, false));
    /// <summary>
    /// The IsSelectable value
    /// </summary>
    /// <value>
    /// The IsSelectable value
    /// </value>
    [ItemProperty(false)]
    public virtual bool IsSelectable
    {
      get { return ReadProperty(IsSelectableProperty); }
      set { SetProperty(IsSelectableProperty, value); }
    }
    #endregion

    #region IDialEntry

    #region Value

    public virtual Object Value
    {
      // With no parent dial the member name passed is null, so the lookup does not use ValueMember
      // or DisplayMember.
      get { return GetPropertyValue(this.ParentDial?.ValueMember); }
    }

    #endregion //Value

    #region DisplayText

    public virtual String DisplayText
    {
      // A null looked-up value gives empty text.
      get { return this.GetPropertyValue(this.ParentDial?.DisplayMember)?.ToString() ?? string.Empty; }
    }

    #endregion //DisplayText

    protected IDial ParentDial
    {
      get { return this.Parent as IDial; }
    }

    #region GetPropertyValue

    public object GetPropertyValue(String propertyName)
    {
      return this.GetInstanceValue(propertyName);
    }

    #endregion

    #region SetPropertyValue

    public void SetPropertyValue(String propertyName, Object value)
    {
      // Checks write access with the throw flag set before the value is written.
      this.CanWriteProperty(propertyName, true);
      this.SetInstanceValue(propertyName, value);
    }

    #endregion

    #endregion //IDialEntry

    #region Constructors

    /// <summary>
    /// default constructor
    /// </summary>
    protected DialEntryBase()
    {
      //Prevent direct creation
    }

    /// <summary>
    /// Creates a new object
    /// </summary>
    /// <param name="map">Data map</param>
    protected DialEntryBase(DataMap map)
      : this()
    {
      // The entry is filled straight from the data map during construction.
      Fetch(map);
    }

    #endregion

    #region Serialization Handling
    /// <summary>
    /// Initializes an instance of the object from its serialized state.
    /// </summary>
    /// <param name="info">The SerializationInfo from which to
    /// initialize the object.</param>
    /// <param name="context">The source and destination of the
    /// serialized stream.</param>
    protected DialEntryBase(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // serialization succeeded; return
      return;
    }
    #endregion

    #region Child Data Methods

    private void Fetch(DataMap map)
    {
      this.FetchValues(map);
    }

    #endregion
  }
}
