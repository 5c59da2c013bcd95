using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security;
using System.Threading.Tasks;
using JalreZa.Data;
using JalreZa.Transport;
using JalreZa.Validation;
using JalreZa.Business.FieldManager;
using JalreZa.Business.LoadManager;
using JalreZa.Security;
using JalreZa.Transport.Client;
using JalreZa.Extensions;
using JalreZa.Reflection;
using JalreZa.Serialization;
using JalreZa.Services;
using JalreZa.Tools;
using JalreZa.Components;
using PropertyMetadata = JalreZa.Business.FieldManager.PropertyMetadata;

namespace JalreZa.Business
{
  [Serializable()]
  [BusinessObjectDataLock()]
  public abstract class BusinessBase<T> : ManagedObjectBase<T>,
    IEditableBusinessObject, ITrackStatus, INotifyBusy, IPersistableObject, IPersistable,
    IBusinessObject, IManagedProperties, ISavable, Transport.Server.IDataPortalTarget,
    INotifyPropertyChanged, INotifyChildChanged, INotifyDataErrorInfo,
    JalreZa.Validation.IDataMessageInfo, IValidable, ICloneable, IChild, IParent,
    IAuthorizeReadWrite, IBusinessObjectComparer, IDialContainerClient
    where T : BusinessBase<T>
  {
    private static readonly Type _validationRulesType = typeof(ValidationRules);

    [NonSerialized()]
    AuthorizationRules _authorizationRules;

    [NonSerialized()]
    IDefaultPrincipal _lastPrincipal;

    #region Constructors

    /// <summary>
    /// Creates an instance of the object and assigns it a unique id.
    /// </summary>
    protected BusinessBase()
    {
      // Client-side instances get negative ids counting down (-1, -2, …) and server-side instances
      // get positive ids counting up (1, 2, …), so ids made on each side never collide. At
      // long.MinValue or long.MaxValue the counter restarts at -1 or 1. The static field belongs
      // to each closed BusinessBase<T>, so every T has its own sequence.
      // The lock keeps two threads from taking the same id.
      lock (_uniqueIDLock)
      {
        if (ApplicationContext.ExecutionLocation != ApplicationContext.ExecutionLocations.Server)
          _lastUniqueID = _lastUniqueID == long.MinValue ? -1L : _lastUniqueID - 1L;
        else
          _lastUniqueID = _lastUniqueID == long.MaxValue ? 1L : _lastUniqueID + 1L;
        // This id is what EqualsByUniqueID compares, and OnGetState/OnSetState carry it across
        // serialization.
        _uniqueID = _lastUniqueID;
      }
      InitializeBusinessRules();
    }

    /// <summary>
    /// Creates an instance of the object from serialized data.
    /// </summary>
    /// <param name="info">The serialized object data.</param>
    /// <param name="context">The serialization context.</param>
    protected BusinessBase(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // The base constructor has already run OnSetState, which restored the serialized id, so
      // no new id is taken here and EqualsByUniqueID still matches the sender's instance.
    }

    #endregion

    #region Authorization Rules

    /// <summary>
    /// Gets the AuthorizationRules associated with the current object and
    /// the current ApplicationContext.User.
    /// </summary>
    protected AuthorizationRules AuthorizationRules
    {
      get 
      {
        // The cached rules belong to one principal, compared by reference. When
        // ApplicationContext.User is swapped for another object, the cache is dropped and rebuilt
        // for the new user.
        if (ApplicationContext.User != _lastPrincipal)
        {
          _authorizationRules = null;
          _lastPrincipal = ApplicationContext.User;
        }
        if (_authorizationRules == null)
        {
          if (IsAuthorizable)
          {
            // The rules are looked up by GetCode(), which defaults to the type name, so all
            // instances of a type share rules unless GetCode is overridden.
            var code = this.GetCode();
            // The synchronous result is returned right away even in strict mode, so callers always
            // get a non-null rule set.
            _authorizationRules = SharedAuthorizationRules.Get(code);
            // For strict rules, a fresh copy is also fetched asynchronously and replaces the
            // cached one when it arrives.
            if (_authorizationRules.IsStrict)
            {
              // The continuation runs on the synchronization-context scheduler so that the
              // PropertyChanged raised below reaches UI bindings on their own thread.
              SharedAuthorizationRules.GetAsync(code).ContinueWith(t =>
              {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                  _authorizationRules = t.Result;
                  // An empty property name tells bindings that every property may have changed,
                  // because read and write permissions may differ under the new rules.
                  OnPropertyChanged(string.Empty);
                }
                else if (t.Status == TaskStatus.Faulted)
                {
                  // A failed fetch is rethrown inside the continuation so that its task faults and
                  // HandleException receives the error. A cancelled fetch leaves the synchronous
                  // rules in place.
                  throw t.Exception;
                }
              }, Threading.Async.SynchronizationContextTaskScheduler).HandleException();
            }
          }
          else
          {
            // Types that are not authorizable get the Loose rule set instead of a lookup.
            _authorizationRules = AuthorizationRules.Loose;
          }
        }
        return _authorizationRules;
      }
    }



    /// <summary>
    /// Gets a value indicating whether authorization checks are enabled
    /// for this type.
    /// </summary>
    protected virtual bool IsAuthorizable
    {
      // Defaults to false, so authorization lookups only happen in types that override this.
      get { return false; }
    }


    #endregion

    #region ReadOnly

    private bool _isReadOnly;
    private bool _suppressReadOnly;

    [ItemProperty(false)]
    public virtual bool IsReadOnly
    {
      // SuppressReadOnly wins over IsReadOnly without changing the stored flag, so turning
      // suppression off restores the earlier read-only state.
      get { return !_suppressReadOnly && _isReadOnly; }
      set
      {
        // Notification is raised only on a real change. The empty name makes bindings re-evaluate
        // every property, since writability of all of them depends on this flag.
        if (!_isReadOnly.Equals(value))
        {
          _isReadOnly = value;
          OnPropertyChanged(string.Empty);
        }
      }
    }

    /// <summary>
    /// If IsReadOnly is true, this property allows you to override it temporarily. 
    /// </summary>
    /// <value><c>true</c> if [suppress read only]; otherwise, <c>false</c>.</value>
    [ItemProperty(false)]
    public virtual bool SuppressReadOnly
    {
      get { return _suppressReadOnly; }
      set
      {
        if (!_suppressReadOnly.Equals(value))
        {
          // Same whole-object refresh as IsReadOnly, because this flag also changes what
          // CanWriteProperty returns.
          _suppressReadOnly = value;
          OnPropertyChanged(string.Empty);
        }
      }
    }

    #endregion

    #region Authorization Methods

    public bool CanReadProperty(string propertyName, bool throwOnFalse)
    {
      // With throwOnFalse set, a denied read throws a SecurityException that includes the property
      // name. Otherwise the result is just returned.
      bool result = CanReadProperty(propertyName);
      if (throwOnFalse && result == false)
        throw new SecurityException(
          Properties.Resources.PropertyGetNotAllowed + " (" + propertyName + ")");
      return result;
    }
    /// <summary>
    /// Returns <see langword="true" /> if the user is allowed to read this property.
    /// </summary>
    /// <param name="propertyName">
    /// Name of the property to read.
    /// </param>
    /// <returns>
    /// <see langword="true" /> if the user is allowed to read this property.
    /// </returns>
    ///<remarks>
    ///<para>
    /// The user must be authorized by having one of these roles in order to read the property value: 
    /// </para><para>
    /// Administrator, AuthenticatedUser, or any role listed in the object's AuthorizationRules. 
    /// </para>
    /// <para>
    /// If both GetProperty and SetProperty permissions are defined for the property and 
    /// both checks are applicable to the current state of the object, then GetProperty
    ///  permissions have precedence over SetProperty permissions.</para>
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual bool CanReadProperty(string propertyName)
    {
      return AuthorizationRules.IsReadAllowed(propertyName);
    }

    public bool CanWriteProperty(string propertyName, bool throwOnFalse)
    {
      bool result = CanWriteProperty(propertyName);
      if (throwOnFalse && result == false)
        throw new SecurityException(
          Properties.Resources.PropertySetNotAllowed + " (" + propertyName + ")");
      return result;
    }

    /// <summary>
    /// Returns <see langword="true" /> if the user is allowed to change this property.
    /// </summary>
    /// <param name="propertyName">
    /// Name of the property to change.
    /// </param>
    /// <returns>
    /// <see langword="true" /> if the user is allowed to change this property.
    /// </returns>
    /// <remarks>
    /// <para>
    /// The user must be authorized by having one of these roles in order to change the property value: 
    /// </para><para>
    /// Administrator, AuthenticatedUser, or any role listed in the object's AuthorizationRules. 
    /// </para>
    /// <para>
    /// If both GetProperty and SetProperty permissions are defined for the property and both checks 
    /// are applicable to the current state of the object, then GetProperty permissions have precedence 
    /// over SetProperty permissions.
    /// </para>
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual bool CanWriteProperty(string propertyName)
    {
      // Read-only is checked first, so a read-only object refuses every write whatever its
      // authorization rules say.
      return !IsReadOnly && AuthorizationRules.IsWriteAllowed(propertyName);
    }

    public bool CanExecuteMethod(string methodName, bool throwOnFalse)
    {
      bool result = CanExecuteMethod(methodName);
      if (throwOnFalse && result == false)
        throw new SecurityException(
          Properties.Resources.MethodExecuteNotAllowed + " (" + methodName + ")");
      return result;
    }
    /// <summary>
    /// Returns <see langword="true" /> if the user is allowed to execute the
    /// specified method.
    /// </summary>
    /// <param name="methodName">The method name to check.</param>
    /// <remarks>
    /// <para>
    /// The user must be authorized by having one of these roles in order 
    /// to execute the method: 
    /// Administrator, AuthenticatedUser, or any role listed in the 
    /// object's AuthorizationRules. 
    /// </para>
    /// <para>
    /// If both GetProperty and SetProperty permissions are defined for 
    /// the property and both checks are applicable to the current state 
    /// of the object, then GetProperty permissions have precedence over 
    /// SetProperty permissions.
    /// </para>
    /// </remarks>
    /// <returns>
    /// <see langword="true" /> if the user is allowed to execute this method.
    /// </returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public virtual bool CanExecuteMethod(string methodName)
    {
      // The "CheckPermissions" setting defaults to true. Setting it to false allows every method
      // without consulting the authorization rules.
      return !ApplicationContext.ConfigurationManager.GetValue<bool>("CheckPermissions", true) || 
             AuthorizationRules.IsExecuteAllowed(methodName);
    }


    #endregion

    #region  State Methods

    /// <summary>
    /// Resets authorization caching for this type.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected void ResetAuthorizationCache()
    {
      // The next access to AuthorizationRules rebuilds the cache, even if the principal has not
      // changed.
      this._authorizationRules = null;
    }

    /// <summary>
    /// Returns a code that is unique for the object type and object id so the
    /// auth rules for this particular object instance can be distinguished.
    /// </summary>
    public virtual string GetCode()
    {
      return GetType().Name;
    }

    /// <summary>
    /// Marks the object for deletion.
    /// </summary>
    public virtual void Delete()
    {
      // This only flags the object. Nothing is removed until the next save sends it through the
      // data portal.
      MarkDeleted();
    }

    [NonSerialized()]
    private bool _bypassPropertyChecks;

    /// <summary>
    /// Object for using a using statement to skip authorization
    /// checks on property access.
    /// </summary>
    protected internal IDisposable BypassPropertyChecks
    {
      // Each access returns a new block. Disposing it always sets the flag back to false, so
      // nested blocks do not restore an outer block's state.
      get { return new StateBlock(StartBypassPropertyChecks, FinishBypassPropertyChecks); }
    }

    private void StartBypassPropertyChecks()
    {
      _bypassPropertyChecks = true;
    }

    private void FinishBypassPropertyChecks()
    {
      _bypassPropertyChecks = false;
    }

    /// <summary>
    /// This method is called on a newly deserialized object
    /// after deserialization is complete.
    /// </summary>
    protected override void OnDeserialized()
    {
      // The rule and parent links are not serialized, so they are rewired here after the base
      // class has restored fields.
      base.OnDeserialized();
      if (_validationRules != null)
      {
        // The deserialized rule set still points at no target and has no handler for async rule
        // changes, so both are attached again.
        _validationRules.SetTarget(this);
          _validationRules.ValidatingRules.CollectionChanged += ValidatingRules_CollectionChanged;
      }
      if (HasFieldManager)
      {
        // _parent is NonSerialized, so each child is given this object as its parent again.
        foreach (IChild item in this.FieldManager.GetChildren<IBusinessObject>().OfType<IChild>())
          item.SetParent(this);
      }
      // This covers the case where this process has not yet registered shared rules for the type.
      InitializeBusinessRules();
    }

    #endregion

    #region Get Property Helper Methods

    /// <summary>
    /// Returns the value of a property using a propertyInfo object.
    /// </summary>
    /// <typeparam name="P">Type of the property.</typeparam>
    /// <param name="propertyInfo">PropertyInfo object.</param>
    /// <returns></returns>
    protected P GetProperty<P>(IPropertyInfo<P> propertyInfo)
    {
      P result = default(P);

      // A read denied by authorization returns the property's default value instead of throwing.
      if (_bypassPropertyChecks || CanReadProperty(propertyInfo.Name, false))
      {
        result = this.ReadProperty(propertyInfo);
      }
      else
      {
        // Callers cannot tell a denied read from a stored default value.
        result = propertyInfo.DefaultValue;
      }

      return result;
    }

    /// <summary>
    /// Gets property boxed.
    /// </summary>
    /// <param name="propertyInfo"></param>
    /// <returns></returns>
    protected object GetProperty(IPropertyInfo propertyInfo)
    {
      object result = null;
      if (_bypassPropertyChecks || CanReadProperty(propertyInfo.Name, false))
      {
        // An uninitialized field yields null here, not the property's default.
        var fieldData = FieldManager.GetFieldData(propertyInfo);
        if (fieldData != null)
          result = fieldData.Value;
      }
      else
      {
        result = propertyInfo.DefaultValue;
      }

      return result;
    }

    #region Set Property Helper Methods

    /// <summary>
    /// Sets the value of a property using a PropertyInfo object.
    /// </summary>
    /// <typeparam name="P">Property type</typeparam>
    /// <param name="propertyInfo">PropertyInfo object</param>
    /// <param name="newValue">New value for the property.</param>
    /// <param name="propertyChangedCallback"></param>
    protected void SetProperty<P>(IPropertyInfo<P> propertyInfo, P newValue,
      Action<P, P> propertyChangedCallback = null)
    {
      // Passing true makes an unauthorized write throw SecurityException. The check sits outside
      // the try, so that exception is not wrapped.
      if (_bypassPropertyChecks || CanWriteProperty(propertyInfo.Name, true))
      {
        try
        {
          P oldValue = default(P);

          IFieldData fieldData = FieldManager.GetFieldData(propertyInfo);
          // When the field was never set, the default value is loaded first so that the old value
          // for change comparison is the default.
          if (fieldData == null)
          {
            oldValue = propertyInfo.DefaultValue;
            fieldData = FieldManager.LoadFieldData(propertyInfo, oldValue);
          }
          else
          {
            // The typed interface is used when available to avoid boxing. Otherwise the boxed
            // value is cast, which throws if the stored type does not match P.
            var typedFieldData =
              fieldData as IFieldData<P>;
            if (typedFieldData != null)
              oldValue = typedFieldData.Value;
            else
              oldValue = (P) fieldData.Value;
          }

          // Whether checks were bypassed is passed on as the fourth argument, so writes made
          // inside BypassPropertyChecks are handled differently from ordinary writes.
          LoadPropertyValue(propertyInfo, oldValue, newValue, !_bypassPropertyChecks, propertyChangedCallback);
        }
        catch (Exception e)
        {
          // Any failure in reading or storing the value is wrapped with the property name. The
          // original exception is kept as the inner exception.
          throw new Exception(string.Format(
            Properties.Resources.PropertyLoadException, propertyInfo.Name, e.Message), e);
        }
      }
    }

    /// <summary>
    /// Sets the value of a property using a property info object.
    /// </summary>
    /// <param name="propertyInfo"></param>
    /// <param name="newValue"></param>
    protected void SetProperty(IPropertyInfo propertyInfo, object newValue)
    {
      try
      {
        // This check is inside the try, unlike the generic overload, so the catch below has to let
        // SecurityException through.
        if (_bypassPropertyChecks || CanWriteProperty(propertyInfo.Name, true))
        {
          FieldManager.SetFieldData(propertyInfo, newValue);
        }
      }
      catch (SecurityException)
      {
        // An authorization failure is rethrown as is, so callers can still catch
        // SecurityException. All other failures are wrapped.
        throw;

      }
      catch (Exception e)
      {
        throw new Exception(string.Format(
          Properties.Resources.PropertyLoadException,
          propertyInfo.Name, e.Message), e);
      }
    }


    #endregion

    #endregion

    #region  Business and Validation Rules

    /// <summary>
    /// Sets this object as the parent of a child that is being loaded.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected override void OnChildLoading(IChild child)
    {
      base.OnChildLoading(child);
      // Every child loaded into a field gets this object as its parent, which TryGetParent and
      // GetContainerDial rely on.
      child.SetParent(this);
    }

    #endregion

    #region Async Loading Helper Methods

    [NonSerialized()]
    private AsyncLoadManager _loadManager;

    /// <summary>
    /// Gets the helper object used to track asynchronous
    /// property initializations.
    /// </summary>
    private AsyncLoadManager LoadManager
    {
      get
      {
        // The manager is created lazily and is not serialized. When loading starts or stops it
        // raises IsBusy/IsSelfBusy, and each property it finishes loading raises that property's
        // change.
        if (_loadManager == null)
          _loadManager = new AsyncLoadManager(this, () => OnLoadManagerIsLoadingChanged(),
            new Action<IPropertyInfo>(this.OnPropertyChanged));
        return _loadManager;
      }
    }

    private void OnLoadManagerIsLoadingChanged()
    {
      OnPropertyChanged("IsBusy");
      OnPropertyChanged("IsSelfBusy");
    }

    /// <summary>
    /// Called by a property getter to begin loading the property
    /// value from an async factory method.
    /// </summary>
    /// <typeparam name="P">
    /// Returns the type of the property being loaded.
    /// </typeparam>
    /// <param name="property">PropertyInfo object for the property.</param>
    /// <param name="factory">
    /// Factory method that returns a value for the property.
    /// </param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected void LoadPropertyAsync<P>(IPropertyInfo<P> property, Func<Task<P>> factory)
    {
      var loader = new TaskLoader<P>(property, factory);
      LoadManager.BeginLoad(loader);
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected void LoadBasePropertyAsync<PBase, PDerived>(IPropertyInfo<PBase> property, Func<Task<PDerived>> factory)
      where PDerived : PBase
    {
      // The loader is typed by the derived result while it is registered against a property
      // declared with the base type. The PDerived : PBase constraint keeps that assignment valid.
      var loader = new TaskLoader<PDerived>(property, factory);
      LoadManager.BeginLoad(loader);
    }

    /// <summary>
    /// Returns true if a property has not been initialized and
    /// isn't already waiting for an async initialization operation.
    /// </summary>
    /// <typeparam name="P"></typeparam>
    /// <param name="property">PropertyInfo object for the property.</param>
    /// <returns>
    /// A value indicating whether the property should be initialized
    /// by calling the SetPropertyAsync method.
    /// </returns>
    protected bool ShouldLoadPropertyAsync<P>(IPropertyInfo<P> property)
    {
      // if not initialized and not already initializing - then
      // we need some async data to be loaded
      return !FieldManager.FieldHasValue(property) && !LoadManager.IsLoadingProperty(property);
    }

    #endregion

    #region  Busy State Methods

    [NonSerialized()]
    private bool _isBusy;

    /// <summary>
    /// Mark the object as being IsBusy for use in n-tier
    /// environments where we cannot rely vipo object events
    /// to tell the UI the object is busy
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected void MarkBusy()
    {
      // MarkBusy cannot nest and throws if the object is already busy. Use BusyBlock when the
      // caller may already hold the busy state.
      if (_isBusy)
      {
        throw new InvalidOperationException(
          Properties.Resources.BusyObjectsMayNotBeMarkedBusy);
      }

      _isBusy = true;
      OnPropertyChanged("IsBusy");
    }

    /// <summary>
    /// Unmark the object as being IsBusy.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected void MarkIdle()
    {
      // Idle is set unconditionally, with no count of nested calls.
      _isBusy = false;
      OnPropertyChanged("IsBusy");
    }

    /// <summary>
    /// Object for using a using statement to mark/unmark busy
    /// </summary>
    protected IDisposable BusyBlock
    {
      get
      {
        // When the object is already busy, a no-op block is returned, so only the outermost block
        // clears the busy flag.
        if (!_isBusy)
        {
          return new StateBlock(this.MarkBusy, this.MarkIdle);
        }
        return new StateBlock(null, null);
      }
    }

    /// <summary>
    /// Indicates that the object is busy because of an async initialization.
    /// </summary>
    [ItemProperty(false)]
    public bool IsBusy
    {
      // Busy children make the parent busy too. IsSavable, and therefore Save, depends on this.
      get { return IsSelfBusy || (HasFieldManager && FieldManager.IsBusy()); }
    }

    /// <summary>
    /// Gets a value indicating whether the object is busy because 
    /// of an asynchronous rule or property load operation
    /// in progress on this specific object.
    /// </summary>
    [ItemProperty(false)]
    public bool IsSelfBusy
    {
      get
      {
        // Self-busy covers three sources: an explicit MarkBusy, async validation rules still
        // running, and async property loads in progress.
        if (_isBusy)
          return true;
        if (_validationRules != null && _validationRules.IsValidating)
          return true;
        return _loadManager != null && _loadManager.IsLoading;
      }
    }

    #endregion

    #region  Object Status Support

    /// <summary>
    /// Indicates whether the object is valid.
    /// </summary>
    [ItemProperty(false)]
    public virtual bool IsValid
    {
      // Validity includes children through the field manager. IsSelfValid looks at this object's
      // own rules only.
      get { return IsSelfValid && (!HasFieldManager || FieldManager.IsValid()); }
    }

    /// <summary>
    /// Indicates whether the object's own data is valid.
    /// </summary>
    [ItemProperty(false)]
    public virtual bool IsSelfValid
    {
      // An object whose rules were never created counts as valid.
      get { return _validationRules == null || _validationRules.IsValid; }
    }

    #region IsDirty, IsNew, IsDeleted

    /// <summary>
    /// New objects start both new and dirty, so their first save inserts them.
    /// </summary>
    private bool _isDirty = true;
    private bool _isDeleted;
    private bool _isNew = true;

    /// <summary>
    /// Gets a value indicating whether the object's data has
    /// been changed.
    /// </summary>
    [ItemProperty(false)]
    public virtual bool IsDirty
    {
      get { return IsSelfDirty || (HasFieldManager && FieldManager.IsDirty()); }
    }

    /// <summary>
    /// Gets a value indicating whether this
    /// object's data has been changed.
    /// </summary>
    /// <returns></returns>
    [ItemProperty(false)]
    public virtual bool IsSelfDirty
    {
      get { return _isDirty; }
    }

    /// <summary>
    /// Gets a value indicating whether this object
    /// is marked for deletion.
    /// </summary>
    [ItemProperty(false)]
    public bool IsDeleted
    {
      get { return _isDeleted; }
    }

    /// <summary>
    /// Gets a value indicating whether this object
    /// is new.
    /// </summary>
    [ItemProperty(false)]
    public bool IsNew
    {
      get { return _isNew; }
    }

    /// <summary>
    /// Gets a value indicating whether this object can be saved.
    /// </summary>
    [ItemProperty(false)]
    public virtual bool IsSavable
    {
      get { return IsDirty && IsValid && !IsBusy; }
    }

    /// <summary>
    /// Marks the object as being new.
    /// </summary>
    protected virtual void MarkNew()
    {
      // Clearing the deleted flag here means a deleted object marked new again will be inserted
      // rather than deleted.
      _isNew = true;
      _isDeleted = false;
      MarkDirty();
    }

    /// <summary>
    /// Marks the object as not being new.
    /// </summary>
    protected virtual void MarkOld()
    {
      _isNew = false;
      // Marking old always cleans the object too, including its children.
      MarkClean();
    }

    /// <summary>
    /// Marks the object for deletion. The object will be
    /// deleted as part of the next save operation.
    /// </summary>
    protected void MarkDeleted()
    {
      _isDeleted = true;
      MarkDirty();
    }

    /// <summary>
    /// Marks the object as unchanged.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void MarkClean()
    {
      _isDirty = false;

      // Children in the field manager are cleaned as well, so IsDirty becomes false for the whole
      // graph.
      if (HasFieldManager)
        this.FieldManager.MarkClean();

      OnStatePropertyChanged("IsDirty");
    }

    /// <summary>
    /// Marks the object as changed.
    /// </summary>
    protected virtual void MarkDirty()
    {
      // The event is raised only on a clean-to-dirty transition, to avoid repeated notifications
      // on every edit.
      if (_isDirty == false)
      {
        _isDirty = true;
        OnStatePropertyChanged("IsDirty");
      }
    }


    void IPersistableObject.MarkOld()
    {
      MarkOld();
    }

    #endregion

    #endregion

    #region  Saving

    /// <summary>
    /// Saves the object to the database.
    /// </summary>
    /// <returns></returns>
    public T Save()
    {
      // Deleted objects may be saved while invalid, so a record with broken rules can still be
      // deleted.
      if (!IsValid && !IsDeleted)
      {
        throw new ValidationException(
          Properties.Resources.NoSaveInvalidException);
      }

      // Busy means pending async rules or loads, and saving then could send incomplete data.
      if (IsBusy)
      {
        throw new ValidationException(
          Properties.Resources.BusyObjectsMayNotBeSaved);
      }

      T result;
      // A clean object is not sent to the portal. The same instance is returned and OnSaved still
      // runs.
      if (IsDirty)
      {
        using (BusyBlock)
        {
          // The portal may return a different instance. Callers should keep the returned object,
          // not this one. BusyBlock holds the busy state during the call and clears it even if the
          // update throws.
          result = (T)(object)DataPortal.Update(this);
        }
      }
      else
      {
        result = (T)(object)this;
      }

      OnSaved(result, null, null);
      return result;
    }

    /// <summary>
    /// Saves the object to the database.
    /// </summary>
    public async Task<T> SaveAsync()
    {
      // Same rules as Save: deleted objects may be saved while invalid, and busy objects are
      // refused.
      if (!IsValid && !IsDeleted)
      {
        throw new ValidationException(
          Properties.Resources.NoSaveInvalidException);
      }

      if (IsBusy)
      {
        throw new ValidationException(
          Properties.Resources.BusyObjectsMayNotBeSaved);
      }

      T result;
      if (IsDirty)
      {
        using (BusyBlock)
        {
          // BusyBlock stays in effect across the await, so the object reports busy until the
          // update completes or fails.
          result = await DataPortal.UpdateAsync((T)(object)this);
        }
      }
      else { result = (T)(object)this; }

      OnSaved(result, null, null);
      return result;
    }

    /// <summary>
    /// Saves the object to the database.
    /// </summary>
    /// <param name="callback">Callback method.</param>
    public virtual void BeginSave(
      EventHandler<DataPortalResult<T>> callback)
    {
      // This variant never throws for these checks. The error is delivered through the callback,
      // and nothing happens when callback is null.
      if (!IsValid && !IsDeleted)
      {
        var ex = new ValidationException(
          Properties.Resources.NoSaveInvalidException);
        if (callback != null)
          callback.Invoke(this,
            new DataPortalResult<T>(default(T), ex, null));
        return;
      }

      if (IsBusy)
      {
        var ex = new ValidationException(
          Properties.Resources.BusyObjectsMayNotBeSaved);
        if (callback != null)
          callback.Invoke(this,
            new DataPortalResult<T>(default(T), ex, null));
        return;
      }

      if (IsDirty)
      {
        // Busy is set explicitly because the lambda finishes after this method returns, so a using
        // block cannot span the call.
        MarkBusy();
        DataPortal.BeginUpdate<T>(this,
          (o, e) =>
          {
            // MarkIdle runs first, so OnSaved and the callback see this object idle, may save it
            // again, and a throw from either cannot leave it busy. This holds even when e.Error is
            // set.
            MarkIdle();
            OnSaved(e.Object, e.Error, e.UserState);
            if (callback != null)
              callback.Invoke(e.Object,
                new DataPortalResult<T>(e.Object, e.Error, e.UserState));
          });
      }
      else
      {
        // A clean object completes synchronously with itself as the result and no portal call.
        OnSaved((T)(object)this, null, null);
        if (callback != null)
          callback.Invoke(this,
            new DataPortalResult<T>((T)(object)this, null, null));
      }
    }

    /// <summary>
    /// Override this method to perform additional processing when the
    /// object has been saved.
    /// </summary>
    /// <param name="newObject">The new version of the object.</param>
    /// <param name="e">Contains any error that occurred in the
    /// data portal during an asynchronous operation.</param>
    /// <param name="userState">User state data.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnSaved(T newObject, Exception e, object userState)
    {
    }

    #endregion

    #region  ISavable Support

    void ISavable.BeginSave(EventHandler<IDataPortalResult> callback)
    {
      // The wrapper only adapts the callback type. A null callback is tolerated.
      BeginSave(
        (o, e) => { if (callback != null) callback(o, e); });
    }

    async Task<object> ISavable.SaveAsync()
    {
      return await SaveAsync();
    }

    #endregion

    #region Data Access

    /// <summary>
    /// Determines whether the NotFound "exception" should be thrown
    /// or simply reported in the exception log.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual ExceptionReportMode FetchNotFoundReportMode
    {
      // By default a missing record is always reported through the thrown AvalancheException.
      get { return ExceptionReportMode.Always; }
    }

    /// <summary>
    /// Throws an exception instance that indicates the requested data was
    /// not found. This is used from the DataPortal_XYZ methods with 
    /// object criteria to indicate that the object couldn't be loaded. 
    /// </summary>
    protected void ThrowNotFound()
    {
      // The "NotFound" code lets callers identify this case. The report mode comes from
      // FetchNotFoundReportMode.
      throw new AvalancheException(Properties.Resources.ObjectNotFoundException, "NotFound", FetchNotFoundReportMode);
    }

    #region Fetch Methods

    /// <summary>
    /// Fetches values using the provided criteria.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="criteria">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected void Fetch(string procedureName, ICriteria criteria, int timeout = -1)
    {
      Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, criteria);
    }

    /// <summary>
    /// Fetches values using the provided parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected void Fetch(string procedureName, DataMap parameters, int timeout = -1)
    {
      Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, parameters);
    }

    /// <summary>
    /// Fetches values using the provided mappings and parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="mappings">The mapping array.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected void Fetch(string procedureName, DataMapping[] mappings, DataMap parameters, int timeout = -1)
    {
      Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Fetches values using the provided criteria.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="criteria">The parameters.</param>
    protected void Fetch(string connectionStringCode, string procedureName, int timeout, ICriteria criteria)
    {
      // Criteria are turned into parameters. The mappings come from the properties marked for
      // fetch.
      var parameters = criteria.GetParameters();
      var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
      Fetch(connectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Fetches values using the provided parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="parameters">The parameters.</param>
    protected void Fetch(string connectionStringCode, string procedureName, int timeout, DataMap parameters)
    {
      var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
      Fetch(connectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Fetches values using the provided mappings and parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="mappings">The mapping array.</param>
    /// <param name="parameters">The parameters.</param>
    protected void Fetch(string connectionStringCode, string procedureName, int timeout,
      DataMapping[] mappings, DataMap parameters)
    {
      // The persister is resolved from the service provider on every call.
      var maps = ServiceProvider.GetService<IPersister>()
        .Fetch(connectionStringCode, procedureName, timeout, mappings, parameters);

      // No rows means not found, and this always throws. When several rows come back, only the
      // first is loaded.
      if (maps.Length == 0)
        ThrowNotFound();

      FetchValues(maps[0]);
    }

    #endregion

    #region Try Fetch Methods

    /// <summary>
    /// Tries to fetch values using the provided criteria.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="criteria">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected bool TryFetch(string procedureName, ICriteria criteria, int timeout = -1)
    {
      return TryFetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, criteria);
    }

    /// <summary>
    /// Tries to fetch values using the provided parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected bool TryFetch(string procedureName, DataMap parameters, int timeout = -1)
    {
      return TryFetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, parameters);
    }

    /// <summary>
    /// Tries to fetch values using the provided mappings and parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="mappings">The mapping array.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    protected bool TryFetch(string procedureName, DataMapping[] mappings, DataMap parameters, int timeout = -1)
    {
      return TryFetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Tries to fetch values using the provided criteria.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="criteria">The parameters.</param>
    protected bool TryFetch(string connectionStringCode, string procedureName, int timeout, ICriteria criteria)
    {
      var parameters = criteria.GetParameters();
      var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
      return TryFetch(connectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Tries to fetch values using the provided parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="parameters">The parameters.</param>
    protected bool TryFetch(string connectionStringCode, string procedureName, int timeout,
      DataMap parameters)
    {
      var mappings = DataMapper.GetMappings<PropertyMetadata.Fetch>(this);
      return TryFetch(connectionStringCode, procedureName, timeout, mappings, parameters);
    }

    /// <summary>
    /// Tries to fetch values using the provided mappings and parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="mappings">The mapping array.</param>
    /// <param name="parameters">The parameters.</param>
    protected bool TryFetch(string connectionStringCode, string procedureName, int timeout,
      DataMapping[] mappings, DataMap parameters)
    {
      var maps = ServiceProvider.GetService<IPersister>()
        .Fetch(connectionStringCode, procedureName, timeout, mappings, parameters);

      // Only the first row is loaded when several come back.
      if (maps.Length > 0)
      {
        FetchValues(maps[0]);
        return true;
      }

      // With no rows, the object is marked clean and false is returned. IsNew is not changed.
      this.MarkClean();
      return false;
    }

    #endregion

    /// <summary>
    /// Fetches values from the mapping.
    /// </summary>
    /// <param name="map">The mapping instance.</param>
    protected virtual void FetchValues(DataMap map)
    {
      // Override this to load extra values from the row. Call the base to keep the mapped
      // properties.
      DataMapper.SetMap(this, map);
    }

    #region Update Methods

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Operation timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    protected void Update(string procedureName, int timeout = -1, bool inTransaction = true)
    {
      Update(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, inTransaction);
    }

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    protected void Update(string procedureName, DataMap parameters, int timeout = -1, bool inTransaction = true)
    {
      Update(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, inTransaction, parameters);
    }

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <typeparam name="TObject">Type of the object containing the mapped properties.</typeparam>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="parameters">The parameters.</param>
    /// <param name="timeout">Operation timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    protected void Update<TObject>(string procedureName, DataMap parameters, int timeout = -1, bool inTransaction = true)
      where TObject :IPersistableObject
    {
      Update<TObject>(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, inTransaction, parameters);
    }

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    protected void Update(string connectionStringCode, string procedureName, int timeout, bool inTransaction)
    {
      // IsNew decides whether the insert or the update mappings supply the parameters, so the same
      // procedure name can serve both cases.
      var mappings = IsNew
        ? DataMapper.GetMappings<PropertyMetadata.Insert>(this)
        : DataMapper.GetMappings<PropertyMetadata.Update>(this);

      Update(connectionStringCode, procedureName, timeout,
        inTransaction, mappings, null);
    }
    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    /// <param name="parameters">Parameters to pass to the command execution.</param>
    protected void Update(string connectionStringCode, string procedureName, int timeout,
      bool inTransaction, DataMap parameters)
    {
      // A caller's DataMap is extended with the mapped property values, not copied.
      var mappings = IsNew
        ? DataMapper.GetMappings<PropertyMetadata.Insert>(this)
        : DataMapper.GetMappings<PropertyMetadata.Update>(this);

      Update(connectionStringCode, procedureName, timeout,
        inTransaction, mappings, parameters);
    }

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <typeparam name="TObject">Type of the object containing the mapped properties.</typeparam>
    /// <param name="connectionStringCode">Name of the connection string configuration to use.</param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    /// <param name="parameters">Parameters to pass to the command execution.</param>
    protected void Update<TObject>(string connectionStringCode, string procedureName, int timeout,
      bool inTransaction, DataMap parameters)
      where TObject :IPersistableObject
    {
      // The mappings are taken from the properties of TObject, while the values are still read
      // from this instance.
      var mappings = IsNew
        ? DataMapper.GetMappings<PropertyMetadata.Insert, TObject>(this)
        : DataMapper.GetMappings<PropertyMetadata.Update, TObject>(this);

      Update(connectionStringCode, procedureName, timeout,
        inTransaction, mappings, parameters);
    }

    /// <summary>
    /// Updates the record from the object's values using the provided parameters.
    /// </summary>
    /// <param name="connectionStringCode">
    /// Name of the connection string configuration to use.
    /// </param>
    /// <param name="procedureName">Name of the stored procedure to execute.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="inTransaction">Value indicating whether to call the procedure within a transaction scope.</param>
    /// <param name="mappings">Definitions of mappings between properties and parameters.</param>
    /// <param name="parameters">Parameters to pass to the command execution.</param>
    protected void Update(string connectionStringCode, string procedureName, int timeout,
      bool inTransaction, DataMapping[] mappings, DataMap parameters)
    {
      var service = ServiceProvider.GetService<IPersister>();
      var map = DataMapper.GetMap(this, mappings);

      // Without caller parameters, the property map itself is sent. Otherwise the caller's DataMap
      // is changed in place by appending the map.
      if (parameters == null)
      {
        parameters = map;
      }
      else
      {
        parameters.AddRange(map);
      }

      // The loop below reads output values back from the same parameter collection after the
      // execute call.
      service.Execute(connectionStringCode, procedureName, timeout, inTransaction, parameters);

      foreach (var parameter in parameters)
      {
        var mapping = parameter.Key;
        // Only output mappings tied to a property are copied back, for example generated keys or
        // row versions.
        if (mapping.Output != null && mapping.PropertyInfo != null)
        {
          var converter = mapping.Converter;
          var value = converter != null ? converter.ConvertSource(parameter.Value) : parameter.Value;
          // A null result, after conversion, is stored as the property's default value, not as
          // null.
          if (value == null) value = mapping.PropertyInfo.DefaultValue;
          // LoadProperty is used, so output values bypass the authorization checks of SetProperty.
          LoadProperty(mapping.PropertyInfo, value);
        }
      }
    }

    #endregion

    #endregion

    #region  Serialization Notification

    /// <summary>
    /// Serialize this object's values, including field manager values
    /// </summary>
    /// <param name="info">The object data required to serialize the object.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected override void OnGetState(SerializationInfo info)
    {
      base.OnGetState(info);

      // The key names written here must match those read in OnSetState.
      info.AddValue("_isReadOnly", _isReadOnly);
      info.AddValue("_isDeleted", _isDeleted);
      info.AddValue("_isDirty", _isDirty);
      info.AddValue("_isNew", _isNew);
      info.AddValue("_suppressReadOnly", _suppressReadOnly);
      info.AddValue("_uniqueID", _uniqueID);
      // Validation rules travel with the object, so broken-rule state survives a portal round
      // trip.
      info.AddValue("_validationRules", _validationRules);
    }

    /// <summary>
    /// Deserialize this object's values and reload them into the current object
    /// </summary>
    /// <param name="info">The object data required to serialize the object.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected override void OnSetState(SerializationInfo info)
    {
      base.OnSetState(info);
      // The set of names is needed because "_validationRules" may be absent from the data.
      var propertiesNames = info.GetNameSet();

      _isReadOnly = info.GetValue<bool>("_isReadOnly");
      _isDeleted = info.GetValue<bool>("_isDeleted");
      _isDirty = info.GetValue<bool>("_isDirty");
      _isNew = info.GetValue<bool>("_isNew");
      _suppressReadOnly = info.GetValue<bool>("_suppressReadOnly");
      // The serialized id replaces the id the constructor assigned, so EqualsByUniqueID still
      // matches the sender's instance.
      _uniqueID = info.GetValue<long>("_uniqueID");
      // When the key is missing, the existing rule set is kept.
      if (propertiesNames.Contains("_validationRules"))
        _validationRules = (ValidationRules)info.GetValue("_validationRules", _validationRulesType);
    }

    #endregion

    #region  IDataPortalTarget Members

    /// <summary>
    /// Override this method to create the object on the server side.
    /// Not supported by default.
    /// </summary>
    /// <param name="criteria">The criteria object indicating the call to be made.</param>
    protected virtual void DataPortalCreate(object criteria)
    {
      // Every portal operation throws NotSupportedException until a derived class overrides it.
      throw new NotSupportedException(Properties.Resources.CreateNotSupportedException);
    }

    /// <summary>
    /// Override this method to fetch the object on the server side.
    /// Not supported by default.
    /// </summary>
    /// <param name="criteria">The criteria object indicating the call to be made.</param>
    protected virtual void DataPortalFetch(object criteria)
    {
      throw new NotSupportedException(Properties.Resources.FetchNotSupportedException);
    }

    /// <summary>
    /// Override this method to update the object on the server side.
    /// Not supported by default.
    /// </summary>
    protected virtual void DataPortalUpdate()
    {
      throw new NotSupportedException(Properties.Resources.UpdateNotSupportedException);
    }

    /// <summary>
    /// Override this method to delete an object on the server side.
    /// Not supported by default.
    /// </summary>
    /// <param name="criteria">The criteria object indicating the call to be made.</param>
    protected virtual void DataPortalDelete(object criteria)
    {
      throw new NotSupportedException(Properties.Resources.DeleteNotSupportedException);
    }

    /// <summary>
    /// Override this method to delete this object on the server side.
    /// Not supported by default.
    /// </summary>
    protected virtual void DataPortalDeleteSelf()
    {
      throw new NotSupportedException(Properties.Resources.DeleteNotSupportedException);
    }

    /// <summary>
    /// Override this method to execute a command on the server side.
    /// Not supported by default.
    /// </summary>
    /// <param name="criteria">The criteria object indicating the call to be made.</param>
    protected virtual void DataPortalExecute(object criteria)
    {
      throw new NotSupportedException(Properties.Resources.ExecuteNotSupportedException);
    }


    /// <summary>
    /// Called by the server-side DataPortal prior to calling the 
    /// requested DP_xyz method.
    /// </summary>
    /// <param name="e">The DataPortalContext object passed to the DataPortal.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnDataPortalInvoke(DataPortalEventArgs e)
    {/* do nothing, this is a placeholder for actual user code */}

    /// <summary>
    /// Called by the server-side DataPortal after calling the 
    /// requested DP_xyz method.
    /// </summary>
    /// <param name="e">The DataPortalContext object passed to the DataPortal.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnDataPortalInvokeComplete(DataPortalEventArgs e)
    {/* do nothing, this is a placeholder for actual user code */}

    /// <summary>
    /// Called by the server-side DataPortal if an exception
    /// occurs during data access.
    /// </summary>
    /// <param name="e">The DataPortalContext object passed to the DataPortal.</param>
    /// <param name="ex">The Exception thrown during processing.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnDataPortalException(DataPortalEventArgs e, Exception ex)
    {/* do nothing, this is a placeholder for actual user code */}


    void Transport.Server.IDataPortalTarget.Create(object criteria)
    {
      DataPortalCreate(criteria);
    }

    void Transport.Server.IDataPortalTarget.Fetch(object criteria)
    {
      DataPortalFetch(criteria);
    }

    void Transport.Server.IDataPortalTarget.Update()
    {
      DataPortalUpdate();
    }

    void Transport.Server.IDataPortalTarget.Delete(object criteria)
    {
      DataPortalDelete(criteria);
    }

    void Transport.Server.IDataPortalTarget.DeleteSelf()
    {
      DataPortalDeleteSelf();
    }

    void Transport.Server.IDataPortalTarget.Execute(object criteria)
    {
      DataPortalExecute(criteria);
    }

    void Transport.Server.IDataPortalTarget.OnInvoke(DataPortalEventArgs e)
    {
      OnDataPortalInvoke(e);
    }

    void Transport.Server.IDataPortalTarget.OnInvokeComplete(DataPortalEventArgs e)
    {
      OnDataPortalInvokeComplete(e);
    }

    void Transport.Server.IDataPortalTarget.OnException(DataPortalEventArgs e, Exception ex)
    {
      OnDataPortalException(e, ex);
    }

    #endregion

    #region  INotifyPropertyChanged Members

    /// <summary>
    /// Event raised when a property has been changed.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler PropertyChanged;

    #region INotifyPropertyChanged helpers

    /// <summary>
    /// Raises the PropertyChanged event, indicating the specified
    /// property has been changed.
    /// </summary>
    /// <param name="propertyName">The property that has been changed.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Virtual method to raise the <see cref="PropertyChanged" /> event.
    /// </summary>
    /// <param name="propertyInfo">
    /// A PropertyInfo object containing data about the property that has changed.
    /// </param>
    /// <remarks>
    /// This method automatically raises events for the target
    /// property, IsDirty and IsSavable.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected override void OnPropertyChanged(IPropertyInfo propertyInfo)
    {
      // A property without TrackStatus metadata uses the default tracking, which decides whether
      // the change affects IsDirty and IsValid.
      var propertyTracking = propertyInfo.GetMetadata<PropertyMetadata.TrackStatus>() ??
        PropertyMetadata.TrackStatus.Default;
      // The base notification runs first. Rule checks then report every property the rules
      // touched, each with both a change and an errors-changed event.
      base.OnPropertyChanged(propertyInfo);

      // notify UI of changes on instance for this property
      foreach (var name in ValidationRules.CheckRules(propertyInfo))
      {
        OnPropertyChanged(name);
        OnErrorsChanged(name);
      }

      // notify UI of general change in state
      if (propertyTracking.AffectsIsDirty)
      {
        // first mark the object as dirty because
        // if the property is an ITrackStatus then
        // it modified the IsSelfDirty value
        if (!_itrackStatusType.IsAssignableFrom(propertyInfo.Type))
          MarkDirty();
        // IsDirty is still raised for those properties, so the UI re-reads the combined value.
        OnPropertyChanged("IsDirty");
      }
      if (propertyTracking.AffectsIsValid)
      {
        OnPropertyChanged("IsValid");
      }
      // IsSavable depends on both IsDirty and IsValid, so it is refreshed when either may have
      // changed.
      if (propertyTracking.AffectsIsDirty || propertyTracking.AffectsIsValid)
        OnPropertyChanged("IsSavable");
    }

    /// <summary>
    /// This is a helper method that raises OnPropertyChanged events for
    /// properties that need to get refreshed as a group to reflect internal
    /// state.
    /// </summary>
    /// <param name="propertyName">
    /// Name of internal property group to update.
    /// </param>
    private void OnStatePropertyChanged(string propertyName)
    {
      // Only the "IsDirty" group is handled. Any other name raises nothing.
      if (propertyName == "IsDirty")
      {
        OnPropertyChanged("IsDirty");
        OnPropertyChanged("IsSavable");
      }
    }

    #endregion


    #endregion

    #region  INotifyDataErrorInfo Members

    /// <summary>
    /// Event raised when the errors of a property have changed.
    /// </summary>
    [field: NonSerialized]
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    #region INotifyDataErrorInfo helpers

    /// <summary>
    /// Raises the ErrorsChanged event, indicating the specified
    /// property has errors.
    /// </summary>
    /// <param name="propertyName">The property that has been changed.</param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnErrorsChanged(string propertyName)
    {
      if (ErrorsChanged != null)
      {
        ErrorsChanged(this, new DataErrorsChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Gets the errors for the specified property, or for the object.
    /// </summary>
    /// <param name="propertyName">
    /// The name of the property to retrieve errors for.
    /// </param>
    protected virtual System.Collections.IEnumerable GetErrors(string propertyName)
    {
      // A null or empty name returns no errors here, even though INotifyDataErrorInfo uses that to
      // ask for object-level errors.
      var brokenRules = _validationRules == null || string.IsNullOrEmpty(propertyName) ? null :
        _validationRules.GetBrokenRules().GetBrokenRules(propertyName);
      if (brokenRules != null)
        return brokenRules.Where(i => i.Severity == RuleSeverity.Error).Select(i => i.Description);
      else
        return Enumerable.Empty<string>();
    }

    bool INotifyDataErrorInfo.HasErrors
    {
      // HasErrors reflects this object only, not its children.
      get { return !IsSelfValid; }
    }

    System.Collections.IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
    {
      return GetErrors(propertyName);
    }

    #endregion

    #region IDataMessageInfo

    /// <summary>
    /// Gets all messages ass associated with this business object, including any
    /// child objects.
    /// </summary>
    /// <returns></returns>
    public virtual IEnumerable<MessageInfo> GetAllMessages()
    {
      // Messages of every severity are included, for this object and, through IDataMessageInfo,
      // recursively for its children.
      var messages = _validationRules?.GetBrokenRules()?.Select(i => new MessageInfo(i.Description, i.Severity)) ??
        Enumerable.Empty<MessageInfo>();
      var childrenMessages = HasFieldManager
          ? FieldManager.GetChildren<IBusinessObject>().OfType<IDataMessageInfo>() ?? Enumerable.Empty<IDataMessageInfo>()
        : Enumerable.Empty<IDataMessageInfo>();
      // Union drops messages that compare equal, so identical messages from different objects
      // appear once.
      return messages.Union(
        childrenMessages.SelectMany(i => i.GetAllMessages()));
    }

    #endregion

    #endregion

    #region  Validation Rules Support

    /// <summary>
    /// Manually triggers the CheckRules method when
    /// something outside of the business object affects validation.
    /// </summary>
    public void CheckRules()
    {
      ValidationRules.CheckRules();
    }

    /// <summary>
    /// Manually triggers the CheckRules method for
    /// the specified property.
    /// </summary>
    /// <param name="propertyNames">
    /// Names of the properties to check.
    /// </param>
    /// <returns>
    /// Array of names of properties referenced by rules.
    /// </returns>
    public string[] CheckRules(params string[] propertyNames)
    {
      // A null array throws. An empty array returns an empty result without checking any rules.
      if (propertyNames == null) throw new ArgumentNullException("propertyNames");
      if (propertyNames.Length == 0) return new string[] { };
      // The names of affected properties are merged with duplicates removed, since one rule can
      // touch several properties.
      return propertyNames.SelectMany(i => ValidationRules.CheckRules(i)).Distinct().ToArray();
    }

    /// <summary>
    /// Suppresses rule checking, such as is needed during a bulk update.
    /// </summary>
    public void SuppressRuleChecking()
    {
      // Suppression stays on until ResumeRuleChecking is called. No rules are re-run when it is
      // resumed.
      ValidationRules.SuppressRuleChecking = true;
    }

    /// <summary>
    /// Resumes property rule checking.
    /// </summary>
    public void ResumeRuleChecking()
    {
      ValidationRules.SuppressRuleChecking = false;
    }

    #region Set up and attach child events

    /// <summary>
    /// Subscribes to the change notifications of a child object.
    /// </summary>
    /// <param name="child">The child object to be added.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected override void OnAddEventHooks(IBusinessObject child)
    {
      base.OnAddEventHooks(child);

      INotifyPropertyChanged notifyChild = child as INotifyPropertyChanged;
      if (notifyChild != null)
      {
        // Each interface is hooked separately, so a child that is both an object and a collection
        // raises through both paths. OnRemoveEventHooks must detach the same set.
        notifyChild.PropertyChanged += Child_PropertyChanged;
      }
      INotifyCollectionChanged notifyCollectionChild = child as INotifyCollectionChanged;
      if (notifyCollectionChild != null)
      {
        notifyCollectionChild.CollectionChanged += Child_CollectionChanged;
      }

      INotifyChildChanged notifyChildChanged = child as INotifyChildChanged;
      if (notifyChildChanged != null)
      {
        // Subscribe
        notifyChildChanged.ChildChanged += Child_Changed;
      }
    }

    /// <summary>
    /// Unsubscribes from the change notifications of a child object.
    /// </summary>
    /// <param name="child">The child object to be removed.</param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    protected override void OnRemoveEventHooks(IBusinessObject child)
    {
      base.OnRemoveEventHooks(child);

      INotifyPropertyChanged notifyChild = child as INotifyPropertyChanged;
      if (notifyChild != null)
      {
        notifyChild.PropertyChanged -= Child_PropertyChanged;
      }
      INotifyCollectionChanged notifyCollectionChild = child as INotifyCollectionChanged;
      if (notifyCollectionChild != null)
      {
        notifyCollectionChild.CollectionChanged -= Child_CollectionChanged;
      }

      INotifyChildChanged notifyChildChanged = child as INotifyChildChanged;
      if (notifyChildChanged != null)
      {
        // Unsubscribe
        notifyChildChanged.ChildChanged -= Child_Changed;
      }
    }

    #endregion

    #region Child change notification

    /// <summary>
    /// Handlers are not serialized, so subscribers have to re-subscribe on a deserialized copy.
    /// </summary>
    [NonSerialized()]
    private EventHandler<ChildChangedEventArgs> _childChangedHandlers;

    /// <summary>
    /// Event raised when a child object has been changed
    /// </summary>
    /// <remarks>
    /// Inheritors can also override the OnChildChanged
    /// method to respond to child changed events.
    /// </remarks>
    public event EventHandler<ChildChangedEventArgs> ChildChanged
    {
      add { _childChangedHandlers += value; }
      remove { _childChangedHandlers -= value; }
    }

    /// <summary>
    /// Override this method to be notified when a child object
    /// has been changed.
    /// </summary>
    /// <param name="e"></param>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual void OnChildChanged(ChildChangedEventArgs e)
    {
      if (_childChangedHandlers != null)
        _childChangedHandlers(this, e);
    }

    private void RaiseChildChanged(object childObject, PropertyChangedEventArgs propertyArgs)
    {
      ChildChangedEventArgs args = new ChildChangedEventArgs(childObject, propertyArgs);
      OnChildChanged(args);
    }

    private void RaiseChildChanged(object childObject, PropertyChangedEventArgs propertyArgs, NotifyCollectionChangedEventArgs collectionArgs)
    {
      ChildChangedEventArgs args = new ChildChangedEventArgs(childObject, propertyArgs, collectionArgs);
      OnChildChanged(args);
    }

    private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // handle our own propertychanged events
      switch (e.PropertyName)
      {
        // Status changes of a child are re-raised under the same name on this object, because the
        // parent's aggregate status depends on them.
        case "IsBusy":
        case "IsDirty":
        case "IsValid":
        case "IsSavable":
          // if this is one of our propertychanged events, then just
          // bubble it up so we cause an event to the UI
          RaiseRelatedPropertyChanged(e.PropertyName);
          break;
        default:
          // but handle any child property's changed event, so the UI
          // can be updated
          RaiseChildChanged(sender, e);
          break;
      }
    }
    /// <summary>
    /// Collection changes are forwarded with no property arguments.
    /// </summary>
    private void Child_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      RaiseChildChanged(sender, null, e);
    }
    private void Child_Changed(object sender, ChildChangedEventArgs e)
    {
      // Grandchild changes are passed up unchanged, so the event keeps the original child as its
      // source.
      OnChildChanged(e);
    }
    private void RaiseRelatedPropertyChanged(string propertyName)
    {
      // An empty name refreshes all four aggregate status properties. Any other name outside those
      // four is ignored.
      if (string.IsNullOrEmpty(propertyName))
      {
        OnPropertyChanged("IsBusy");
        OnPropertyChanged("IsDirty");
        OnPropertyChanged("IsValid");
        OnPropertyChanged("IsSavable");
      }
      else if (propertyName == "IsBusy" ||
          propertyName == "IsDirty" ||
          propertyName == "IsValid" ||
          propertyName == "IsSavable")
      {
        OnPropertyChanged(propertyName);
      }
    }

    #endregion

    #region  Validation Rules

    private ValidationRules _validationRules;

    /// <summary>
    /// Gets the <see cref="ValidationRules" /> object for this object.
    /// </summary>
    /// <remarks>
    /// Use this property to register broken rules or to check rules.
    /// </remarks>
    protected ValidationRules ValidationRules
    {
      get
      {
        // The rule set is created on first use and hooked for async rule tracking. After
        // deserialization it may exist without a target, which is set again here.
        if (_validationRules == null)
        {
          _validationRules = new ValidationRules(this);
          _validationRules.ValidatingRules.CollectionChanged += ValidatingRules_CollectionChanged;
        }
        else if (_validationRules.Target == null)
          _validationRules.SetTarget(this);
        return _validationRules;
      }
    }


    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [ItemProperty(false)]
    public virtual BrokenRulesCollection BrokenRulesCollection
    {
      get
      {
        // Without a rule set, each call returns a new empty collection that is not stored.
        return _validationRules == null ? new BrokenRulesCollection() : _validationRules.GetBrokenRules();
      }
    }

    private void InitializeBusinessRules()
    {
      Type type = GetType();
      // Double-checked locking on the Type object. Shared rules for each type are added once per
      // process, however many instances are created concurrently.
      if (!SharedValidationRules.RulesExistFor(type))
      {
        lock (type)
        {
          if (!SharedValidationRules.RulesExistFor(type))
          {
            // AddBusinessRules runs once per type, not per instance, so it must not depend on
            // instance state.
            AddBusinessRules();
          }
        }
      }
    }

    /// <summary>
    /// Override this method to add validation rules,
    /// authorization role/rules, calculated properties,
    /// and dynamic masking rules.
    /// </summary>
    protected virtual void AddBusinessRules()
    { }

    private void ValidatingRules_CollectionChanged(object sender, ValidationRules.CollectionChangedEventArgs e)
    {
      bool busyChanged = false;
      if (e.Action == ValidationRules.CollectionChangedAction.Remove)
      {
        // our async rules list changed and items were removed
        foreach (IAsyncRuleMethod item in e.OldItems)
        {
          // A removed async rule counts as finished only when no other running copy of it remains
          // in the list. Only then are its properties refreshed.
          lock (_validationRules.ValidatingRules)
          {
            if (!_validationRules.ValidatingRules.Contains(item))
            {
              // our IsBusy state changed
              busyChanged = true;
              foreach (var property in item.AsyncRuleArgs.Properties)
              {
                OnPropertyChanged(property.Name);
              }
            }
          }
        }
      }
      else if (e.Action == ValidationRules.CollectionChangedAction.Reset)
      {
        // our async rules list was cleared
        busyChanged = true;
      }
      if (busyChanged)
        OnPropertyChanged("IsBusy");
    }

    #endregion

    #endregion

    #region  ICloneable Members

    object ICloneable.Clone()
    {
      return GetClone();
    }

    /// <summary>
    /// Creates a clone of the object.
    /// </summary>
    /// <returns>
    /// A new object containing the exact data of the original object.
    /// </returns>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected virtual object GetClone()
    {
      // The clone is a full copy of the object graph. Non-serialized fields such as the parent,
      // handlers and cached rules are not copied.
      return ObjectCloner.Clone(this);
    }

    /// <summary>
    /// Creates a clone of the object.
    /// </summary>
    /// <returns>
    /// A new object containing the exact data of the original object.
    /// </returns>
    public T Clone()
    {
      return (T)GetClone();
    }

    #endregion

    #region  System.Object Overrides

    /// <summary>
    /// Returns the parent of this EditableRoot object.
    /// </summary>
    /// <returns>
    /// A reference to the parent object.
    /// </returns>
    /// <remarks>
    /// Nested objects will have a parent object set by their parent
    /// as part of the nesting process.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    protected IParent Parent
    {
      get { return _parent; }
    }

    public bool TryGetParent<P>(out P parent)
    {
      IChild child = this;
      // The walk starts at this object's parent, never this object, and returns the nearest
      // ancestor of type P. It stops when a parent is not an IChild.
      while (child != null)
      {
        var parentBO = child.GetParent();
        if(parentBO is P)
        {
          parent = (P)parentBO;
          return true;           
        }
        child = parentBO as IChild;
      }

      parent = default(P);
      return false;
    }

    public bool TryGetParent<P>(Func<P, bool> predicate, out P parent)
    {
      IChild child = this;
      while (child != null)
      {
        var parentBO = child.GetParent();
        // Ancestors of type P that fail the predicate are skipped and the walk goes on upward.
        if(parentBO is P)
        {
          var resultParent = (P)parentBO;
          if (predicate(resultParent))
          {
            parent = resultParent;
            return true;            
          }
        }
        child = parentBO as IChild;
      }

      parent = default(P);
      return false;
    }
    #endregion

    #region  IChild Members

    [NonSerialized()]
    private IParent _parent;

    /// <summary>
    /// The parent link is not serialized. OnDeserialized and OnChildLoading set it again.
    /// </summary>
    private void SetParent(IParent parent)
    {
      _parent = parent;
    }

    IParent IChild.GetParent()
    {
      return _parent;
    }

    void IChild.SetParent(IParent parent)
    {
      SetParent(parent);
    }

    #endregion

    #region  Private Fields

    private static long _lastUniqueID;
    private static readonly object _uniqueIDLock = new object();
    private long _uniqueID;

    #endregion

    #region Field Access helpers

    /// <summary>
    /// Invoke a getter method of an instance, such as another field.
    /// </summary>
    /// <param name="objectName">The object name of the getter to invoke</param>
    /// <returns></returns>
    protected object GetInstanceValue(string objectName)
    {
      return MethodCaller.CallPropertyOrFieldGetter(this, objectName);
    }

    /// <summary>
    /// Invoke a setter method of an instance, such as another field.
    /// </summary>
    /// <param name="objectName">The object name of the setter to invoke</param> 
    /// <param name="objectValue">The method to invoke</param>
    protected void SetInstanceValue(string objectName, object objectValue)
    {
      MethodCaller.CallPropertyOrFieldSetter(this, objectName, objectValue);
    }

    #endregion

    public bool EqualsByUniqueID(object obj)
    {
      // Two objects match only when the argument is of type T and carries the same unique id.
      // Field values are not compared.
      return obj is T && _uniqueID.Equals(((T)obj)._uniqueID);
    }

    /// <summary>
    /// This type is used by OnPropertyChanged to skip MarkDirty for ITrackStatus-typed properties.
    /// </summary>
    private static Type _itrackStatusType = typeof(ITrackStatus);

    #region IDialContainerClient implementation

    [NonSerialized()]
    private IDialContainer _dialContainer;

    IDialContainer IDialContainerClient.DialContainer
    {
      get { return _dialContainer; }
      set { _dialContainer = value; }
    }

    protected IDial GetContainerDial(string code)
    {
      // Lookup order: this object's own container, then the nearest ancestor with a container,
      // then ToolSupport.GetDial.
      if (_dialContainer == null)
      {
        IDialContainerClient parentWithDialContainer;
        if(!this.TryGetParent(i => i.DialContainer != null, out parentWithDialContainer))
          return ToolSupport.GetDial(code);
        return parentWithDialContainer.DialContainer.GetDial(code);
      }
      return _dialContainer.GetDial(code);
    }

    #endregion IDialContainerClient implementation
  }
}
