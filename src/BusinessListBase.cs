using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System;
using JalreZa.Business;
using JalreZa.Data;
using JalreZa.Serialization.Mobile;
using JalreZa.Tools;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;
using JalreZa.Validation;

namespace JalreZa
{
    /// <summary>
    /// This is a base class from which collection
    /// objects can be derived.
    /// </summary>
    /// <typeparam name="T">Type of the business collection object.</typeparam>
    /// <typeparam name="C">Type of the child objects contained
    /// in the list.</typeparam>
    [Serializable]
    public abstract class BusinessListBase<T, C> : MobileList<T, C>,
      IBusinessObject, IEditableBusinessObjectList, ITrackStatus, INotifyBusy, IPersistableList, IPersistable,
      ISavable, IDataPortalTarget, INotifyChildChanged, IDataMessageInfo, ICloneable,
      IChild, IParent, IFriendlyNameSource, IDialContainerClient
      where T : BusinessListBase<T, C>
      where C : class, IMobileObject, IEditableBusinessObject, IPersistableObject, IChild
    {
        /// <summary>
        /// Creates an instance of the object.
        /// </summary>
        protected BusinessListBase()
        {
        }

        /// <summary>
        /// Creates an instance of the object from serialized data.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Serialization context.</param>
        protected BusinessListBase(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #region Cut Point Management

        private bool _isReadOnly;

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BusinessListBase{T, C}"/> is read only.
        /// Setting the value also applies it to all child objects.
        /// </summary>
        /// <value>
        /// <c>true</c> if is read only; otherwise, <c>false</c>.
        /// </value>
        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                // Setting the same value again does nothing, so it raises no Reset.
                if (!_isReadOnly.Equals(value))
                {
                    _isReadOnly = value;

                    // The batch holds back notifications while each child is updated, then raises
                    // a single Reset for the whole list.
                    using (CollectionChangedBatch(true))
                    {
                        foreach (var item in this)
                            item.IsReadOnly = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the code associated with this business base instance
        /// </summary>
        /// <returns>The name of the type by default.</returns>
        public virtual string GetCode()
        {
            return GetType().Name;
        }

        System.Collections.IEnumerable IEditableBusinessObjectList.GetDeletedList()
        {
            // The explicit interface returns an empty sequence while nothing has been deleted.
            // That way the DeletedList getter never has to create the list just so it can be read.
            return _deletedList?.AsEnumerable() ?? Enumerable.Empty<C>();
        }

        /// <summary>
        /// Marks the object as busy.
        /// </summary>
        /// <remarks>
        /// Calling this method causes <see cref="IsBusy"/> to return 
        /// true until <see cref="MarkIdle"/> is called.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected void MarkBusy()
        {
            // Busy marks do not nest. A second MarkBusy call before MarkIdle throws, so Save
            // cannot start while another save is still running.
            if (_isBusy)
                throw new InvalidOperationException(JalreZa.Properties.Resources.BusyObjectsMayNotBeMarkedBusy);

            _isBusy = true;
            OnPropertyChanged(nameof(IsBusy));
        }

        /// <summary>
        /// Marks the object as not busy.
        /// </summary>
        /// <remarks>
        /// Calling this method causes <see cref="IsBusy"/> to return 
        /// false.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected void MarkIdle()
        {
            _isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
        }

        [NonSerialized]
        private bool _isBusy;

        /// <summary>
        /// Gets a value indicating whether this object
        /// or its child objects are currently busy.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                // Deleted children count toward the busy state, so the list does not report idle
                // while a pending delete is still working.
                if (IsSelfBusy) return true;

                // test all deleted child objects
                foreach (C item in DeletedList)
                    if (item.IsBusy)
                        return true;

                // all deleted objects are idle
                // test all child objects
                foreach (C item in this)
                    if (item.IsBusy)
                        return true;

                // if we get this far nobody is busy so return false
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether
        /// this object is currently busy.
        /// </summary>
        public bool IsSelfBusy
        {
            get { return _isBusy; }
        }

        /// <summary>
        /// Returns a value indicating whether this object is valid.
        /// This will be true if all the child objects are also valid.
        /// </summary>
        public virtual bool IsValid
        {
            get
            {
                // test all child objects
                if ((from i in this where !i.IsValid select 1).Any()) return false;

                // all child objects are valid, so also valid
                return true;
            }
        }

        /// <summary>
        /// Returns a value indicating whether this object is dirty.
        /// This will be true if any child object is dirty or any
        /// deleted child object is not new.
        /// </summary>
        public virtual bool IsDirty
        {
            get
            {
                // test all deleted child objects
                foreach (C item in DeletedList)
                    if (!item.IsNew)
                        return true;

                // all deletes are non-persistent, so check
                // the rest of the list
                foreach (C item in this)
                    if (item.IsDirty)
                        return true;

                // if we get this far, we're clean
                return false;
            }
        }

        /// <summary>
        /// Returns a value indicating whether this object is savable.
        /// This is true if it is dirty, valid and not busy.
        /// </summary>
        public virtual bool IsSavable
        {
            get { return IsDirty && IsValid && !IsBusy; }
        }

        bool ITrackStatus.IsSelfValid
        {
            get { return IsValid; }
        }

        bool ITrackStatus.IsSelfDirty
        {
            get { return IsDirty; }
        }

        bool ITrackStatus.IsDeleted
        {
            get { return false; }
        }

        bool ITrackStatus.IsNew
        {
            get { return false; }
        }

        IPersistableObject IPersistableList.AddNew()
        {
            throw new NotSupportedException();
        }

        Business.FieldManager.IPropertyInfo[] IPersistableList.GetItemManagedProperties()
        {
            return Business.FieldManager.FieldDataManager.GetRegisteredProperties(typeof(C));
        }

        IEnumerable<IPersistableObject> IPersistableList.GetPersistableItems()
        {
            // Union removes duplicates, so an object that is in both the deleted list and the live
            // list is returned once, after the deleted items.
            return DeletedList.Union(this);
        }

        /// <summary>
        /// Saves this object to the database, automatically
        /// performing an insert, update or delete operation.
        /// </summary>
        public T Save()
        {
            // The checks run in this order: invalid first, then busy. An invalid list throws even
            // if it is also busy. A list that is not dirty skips the data portal and returns
            // itself.
            if (!IsValid)
                throw new ValidationException(JalreZa.Properties.Resources.NoSaveInvalidException);

            if (IsBusy)
                throw new ValidationException(JalreZa.Properties.Resources.BusyObjectsMayNotBeSaved);

            T result;
            if (IsDirty)
            {
                // The busy mark is cleared in the finally block, so a failed update does not leave
                // the list stuck as busy. It would never become savable again.
                MarkBusy();
                try
                {
                    result = DataPortal.Update((T)this);
                }
                finally
                {
                    MarkIdle();
                }
            }
            else
            {
                result = (T)this;
            }

            // OnSaved runs only after a successful update or a save that had nothing to do. If
            // Update throws, OnSaved is skipped.
            OnSaved(result, null, null);
            return result;
        }

        /// <summary>
        /// Saves this object to the database asynchrounously, automatically
        /// performing an insert, update or delete operation.
        /// </summary>
        public async Task<T> SaveAsync()
        {
            if (!IsValid)
                throw new ValidationException(JalreZa.Properties.Resources.NoSaveInvalidException);

            if (IsBusy)
                throw new ValidationException(JalreZa.Properties.Resources.BusyObjectsMayNotBeSaved);

            T result;
            if (IsDirty)
            {
                MarkBusy();
                try
                {
                    result = await DataPortal.UpdateAsync((T)this);
                }
                finally
                {
                    MarkIdle();
                }
            }
            else
            {
                result = (T)this;
            }

            OnSaved(result, null, null);
            return result;
        }

        /// <summary>
        /// Starts an async operation to a save this object.
        /// </summary>
        /// <param name="callback">
        /// Method to call when the operation has
        /// completed.
        /// </param>
        public virtual void BeginSave(EventHandler<DataPortalResult<T>> callback)
        {
            // Errors are passed to the callback instead of being thrown. With a null callback, a
            // failed save does nothing that the caller can see.
            if (!IsValid)
            {
                var exception = new ValidationException(JalreZa.Properties.Resources.NoSaveInvalidException);
                if (callback != null)
                    callback(this, new DataPortalResult<T>(null, exception, null));
                return;
            }

            if (IsBusy)
            {
                var exception = new ValidationException(JalreZa.Properties.Resources.BusyObjectsMayNotBeSaved);
                if (callback != null)
                    callback(this, new DataPortalResult<T>(null, exception, null));
                return;
            }

            if (IsDirty)
            {
                MarkBusy();
                DataPortal.BeginUpdate<T>(this,
                  (o, e) =>
                  {
                      // MarkIdle runs first, so OnSaved and the callback see the list idle, may
                      // save it again, and a throw from either cannot leave it busy.
                      MarkIdle();

                      OnSaved(e.Object, e.Error, e.UserState);

                      if (callback != null)
                          callback(e.Object, new DataPortalResult<T>(e.Object, e.Error, e.UserState));
                  });
            }
            else
            {
                OnSaved(this as T, null, null);
                if (callback != null)
                    callback(this, new DataPortalResult<T>((T)this, null, null));
            }
        }

        /// <summary>
        /// This method is called on a newly saved object
        /// after the operation is complete.
        /// </summary>
        /// <param name="newObject"></param>
        /// <param name="e">
        /// If an exception occurred, contains the exception
        /// object. Will be null if no exception occurred.
        /// </param>
        /// <param name="userState">
        /// The userState object passed as a parameter to the
        /// AsyncSave call.
        /// </param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnSaved(T newObject, Exception e, object userState)
        {
        }

        void ISavable.BeginSave(EventHandler<IDataPortalResult> callback)
        {
            this.BeginSave((o, e) => callback?.Invoke(o, e));
        }

        async Task<object> ISavable.SaveAsync()
        {
            return await SaveAsync();
        }

        /// <summary>
        /// Loads the list from a stored procedure using the default connection.
        /// </summary>
        /// <param name="procedureName">Name of the stored procedure.</param>
        /// <param name="getChild">Creates a child object from a row.</param>
        /// <param name="timeout">Command timeout.</param>
        protected void Fetch(string procedureName, Func<DataMap, C> getChild, int timeout = -1)
        {
            Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure using the default connection
        /// and the parameters of the given criteria.
        /// </summary>
        /// <param name="procedureName">Name of the stored procedure.</param>
        /// <param name="criteria">Criteria providing the parameters.</param>
        /// <param name="getChild">Creates a child object from a row.</param>
        /// <param name="timeout">Command timeout.</param>
        protected void Fetch(string procedureName, ICriteria criteria, Func<DataMap, C> getChild, int timeout = -1)
        {
            Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, criteria, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure using the default connection
        /// and the given parameters.
        /// </summary>
        /// <param name="procedureName">Name of the stored procedure.</param>
        /// <param name="parameters">Parameters of the stored procedure.</param>
        /// <param name="getChild">Creates a child object from a row.</param>
        /// <param name="timeout">Command timeout.</param>
        protected void Fetch(string procedureName, DataMap parameters, Func<DataMap, C> getChild, int timeout = -1)
        {
            Fetch(ApplicationContext.DefaultConnectionStringCode, procedureName, timeout, parameters, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure.
        /// </summary>
        protected void Fetch(string connectionStringCode, string procedureName, int timeout, Func<DataMap, C> getChild)
        {
            // The fetch mappings come from the child properties registered for C, through
            // IPersistableList.
            DataMapping[] mappings = DataMapper.GetMappings<Business.FieldManager.PropertyMetadata.Fetch>(this);
            Fetch(connectionStringCode, procedureName, timeout, mappings, null, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure using the parameters of the given criteria.
        /// </summary>
        protected void Fetch(string connectionStringCode, string procedureName, int timeout, ICriteria criteria, Func<DataMap, C> getChild)
        {
            DataMap parameters = criteria.GetParameters();
            DataMapping[] mappings = DataMapper.GetMappings<Business.FieldManager.PropertyMetadata.Fetch>(this);
            Fetch(connectionStringCode, procedureName, timeout, mappings, parameters, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure using the given parameters.
        /// </summary>
        protected void Fetch(string connectionStringCode, string procedureName, int timeout, DataMap parameters, Func<DataMap, C> getChild)
        {
            DataMapping[] mappings = DataMapper.GetMappings<Business.FieldManager.PropertyMetadata.Fetch>(this);
            Fetch(connectionStringCode, procedureName, timeout, mappings, parameters, getChild);
        }

        /// <summary>
        /// Loads the list from a stored procedure using the given mappings and parameters.
        /// </summary>
        protected void Fetch(string connectionStringCode, string procedureName, int timeout, DataMapping[] mappings, DataMap parameters, Func<DataMap, C> getChild)
        {
            DataMap[] rows = Services.ServiceProvider.GetService<IPersister>().Fetch(connectionStringCode, procedureName, timeout, mappings, parameters);
            Fetch(rows, getChild);
        }

        /// <summary>
        /// Loads the list from a statement of the given type using the given mappings and parameters.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected void Fetch(string connectionStringCode, string statement, string statementType, int timeout, DataMapping[] mappings, DataMap parameters, Func<DataMap, C> getChild)
        {
            DataMap[] rows = Services.ServiceProvider.GetService<IPersister>().Fetch(connectionStringCode, statement, statementType, timeout, mappings, parameters);
            Fetch(rows, getChild);
        }

        /// <summary>
        /// Adds a child object for each of the given rows.
        /// </summary>
        /// <param name="map">The rows to load.</param>
        /// <param name="getChild">Creates a child object from a row.</param>
        protected void Fetch(DataMap[] map, Func<DataMap, C> getChild)
        {
            // Batching with shouldRaiseReset set to false adds every row without any notification,
            // and no Reset is raised afterwards. An empty array adds nothing. A null array throws.
            using (CollectionChangedBatch(false))
            {
                for (int index = 0; index < map.Length; index++)
                    base.Add(getChild(map[index]));
            }
        }

        /// <summary>
        /// Called by the server-side DataPortal to create the object.
        /// </summary>
        /// <param name="criteria">Criteria object describing request.</param>
        protected virtual void DataPortalCreate(object criteria)
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.CreateNotSupportedException);
        }

        /// <summary>
        /// Called by the server-side DataPortal to load the object.
        /// </summary>
        /// <param name="criteria">Criteria object describing request.</param>
        protected virtual void DataPortalFetch(object criteria)
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.FetchNotSupportedException);
        }

        /// <summary>
        /// Called by the server-side DataPortal to update the object.
        /// </summary>
        protected virtual void DataPortalUpdate()
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.UpdateNotSupportedException);
        }

        /// <summary>
        /// Override this method to allow retrieval of an object's state before the
        /// server-side DataPortal executes a requested method.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnDataPortalInvoke(DataPortalEventArgs e)
        {
        }

        /// <summary>
        /// Override this method to allow retrieval of an object's state after the
        /// server-side DataPortal has executed a requested method.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnDataPortalInvokeComplete(DataPortalEventArgs e)
        {
        }

        /// <summary>
        /// Override this method to allow retrieval of an object's state after the
        /// server-side DataPortal has experienced an exception while executing a requested method.
        /// </summary>
        /// <param name="e">
        /// Event arguments.
        /// </param>
        /// <param name="ex">
        /// The exception thrown during the data portal operation.
        /// </param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnDataPortalException(DataPortalEventArgs e, Exception ex)
        {
        }
        #region Server DataPortal methods

        void IDataPortalTarget.Create(object criteria)
        {
            DataPortalCreate(criteria);
        }

        void IDataPortalTarget.Fetch(object criteria)
        {
            DataPortalFetch(criteria);
        }

        void IDataPortalTarget.Update()
        {
            DataPortalUpdate();
        }

        void IDataPortalTarget.Delete(object criteria)
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.DeleteNotSupportedException);
        }

        void IDataPortalTarget.DeleteSelf()
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.DeleteNotSupportedException);
        }

        void IDataPortalTarget.Execute(object criteria)
        {
            throw new NotSupportedException(JalreZa.Properties.Resources.ExecuteNotSupportedException);
        }

        void IDataPortalTarget.OnInvoke(DataPortalEventArgs e)
        {
            OnDataPortalInvoke(e);
        }

        void IDataPortalTarget.OnInvokeComplete(DataPortalEventArgs e)
        {
            OnDataPortalInvokeComplete(e);
        }

        void IDataPortalTarget.OnException(DataPortalEventArgs e, Exception ex)
        {
            OnDataPortalException(e, ex);
        }
        #endregion
        #endregion

        #region Child Change Notification

        [NonSerialized]
        private EventHandler<ChildChangedEventArgs> _childChangedHandlers;

        /// <summary>
        /// Event raised when a child object has been changed.
        /// </summary>
        public event EventHandler<ChildChangedEventArgs> ChildChanged
        {
            add { _childChangedHandlers += value; }
            remove { _childChangedHandlers -= value; }
        }

        /// <summary>
        /// Raises the <see cref="ChildChanged" /> event, indicating that a child
        ///             object has been changed.
        /// </summary>
        /// <param name="e">A <see cref="ChildChangedEventArgs"/> object that contains the event data.</param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnChildChanged(ChildChangedEventArgs e)
        {
            if (_childChangedHandlers != null)
                _childChangedHandlers(this, e);
        }

        private void RaiseChildChanged(object childObject, PropertyChangedEventArgs propertyArgs, NotifyCollectionChangedEventArgs collectionArgs)
        {
            ChildChangedEventArgs args = new ChildChangedEventArgs(childObject, propertyArgs, collectionArgs);
            OnChildChanged(args);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            string name = e.PropertyName;

            // The search runs from the end and uses reference identity. It stops at the first
            // match, so the status properties are raised once, even if the same instance appears
            // twice.
            int index = Count;
            while (index > 0)
            {
                --index;

                if (ReferenceEquals(this[index], sender))
                {
                    RaiseRelatedPropertyChanged(name);
                    break;
                }
            }

            // When a child's own status property changes, the change is not passed on as
            // ChildChanged. The list raises its own status properties for it above instead.
            if (name != nameof(IsBusy)
                && name != nameof(IsDirty)
                && name != nameof(IsValid)
                && name != nameof(IsSavable))
            {
                RaiseChildChanged(sender, e, null);
            }
        }

        private void Child_Changed(object sender, ChildChangedEventArgs e)
        {
            RaiseChildChanged(e.ChildObject, e.PropertyChangedArgs, e.CollectionChangedArgs);
        }

        #endregion

        /// <summary>
        /// Gets a value indicating whether
        /// the <see cref="BusinessListBase{T,C}.CollectionChanged"/>event
        /// should be raised.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected bool ShouldRaiseCollectionChanged
        {
            get { return _shouldRaiseCollectionChanged; }
        }

        /// <summary>
        /// Returns an IDisposable object that suppresses the collection change event
        /// until it is disposed.
        /// </summary>
        /// <param name="shouldRaiseReset">Indicates whether the Reset event should be raised on completion</param>
        /// <returns></returns>
        protected System.IDisposable CollectionChangedBatch(bool shouldRaiseReset = false)
        {
            return new CollectionChangedBatchObject(this, shouldRaiseReset);
        }

        /// <summary>
        /// Raises the <see cref="BusinessListBase{T,C}.CollectionChanged" />
        /// event within the context of the business collection
        /// when a list change occurs.
        /// </summary>
        /// <param name="e">A <see cref="System.Collections.Specialized.NotifyCollectionChangedEventArgs"/>
        /// object that contains the event data.</param>
        /// <remarks>
        /// For add, remove, replace and reset actions the list also raises the
        /// <see cref="BusinessListBase{T,C}.PropertyChanged" />
        /// event for its status properties.
        /// </remarks>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_shouldRaiseCollectionChanged)
            {
                base.OnCollectionChanged(e);

                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                    case NotifyCollectionChangedAction.Remove:
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Reset:
                        // An empty name raises Count together with all four status properties.
                        RaiseRelatedPropertyChanged(string.Empty);
                        break;
                }
            }
        }

        private static NotifyCollectionChangedEventArgs _resetCollectionEventArgs = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);

        /// <summary>
        /// Raises the Reset collection change event.
        /// </summary>
        protected void RaiseCollectionChangedReset()
        {
            OnCollectionChanged(_resetCollectionEventArgs);
        }

        /// <summary>
        /// Raises the <see cref="BusinessListBase{T,C}.PropertyChanged" />
        /// event within the context of the business collection.
        /// </summary>
        /// <param name="propertyName">The name of the property that has changed.</param>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // While notifications are off, for example during a batch or the removal step, status
            // property changes are dropped. A batch with a Reset makes up for them when it ends.
            if (_shouldRaiseCollectionChanged)
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        private void RaiseRelatedPropertyChanged(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                OnPropertyChanged(nameof(Count));
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(IsDirty));
                OnPropertyChanged(nameof(IsValid));
                OnPropertyChanged(nameof(IsSavable));
            }
            else
            {
                switch (propertyName)
                {
                    case nameof(IsBusy):
                        OnPropertyChanged(nameof(IsBusy));
                        OnPropertyChanged(nameof(IsSavable));
                        break;
                    case nameof(IsDirty):
                        OnPropertyChanged(nameof(IsDirty));
                        break;
                    case nameof(IsValid):
                        OnPropertyChanged(nameof(IsValid));
                        break;
                    case nameof(IsSavable):
                        OnPropertyChanged(nameof(IsSavable));
                        break;
                }
            }
        }

        #region Event Handler Management

        [NonSerialized]
        private bool _eventHandlersCreated;
        [NonSerialized]
        private PropertyChangedEventHandler _childPropertyChangedHandler;
        [NonSerialized]
        private EventHandler<ChildChangedEventArgs> _childChangedHandler;

        /// <summary>
        /// This method is called when a new item is added to the collection.
        /// </summary>
        /// <param name="item">New item.</param>
        /// <remarks>
        /// To cascade changes from the contained items up
        /// to the collection, you may override this
        /// method to add <see cref="INotifyPropertyChanged.PropertyChanged"/>
        /// or <see cref="ChildChanged"/>
        /// event handlers to the new item.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnAddEventHooks(C item)
        {
            // The delegates are created lazily and cached, so that the -= in OnRemoveEventHooks
            // removes exactly the same instance that += added. The fields are not serialized, so
            // after deserialization they are created again.
            if (!_eventHandlersCreated)
            {
                _eventHandlersCreated = true;
                _childPropertyChangedHandler = Child_PropertyChanged;
                _childChangedHandler = Child_Changed;
            }

            INotifyPropertyChanged netItem = item as INotifyPropertyChanged;
            if (netItem != null)
                netItem.PropertyChanged += _childPropertyChangedHandler;

            INotifyChildChanged itemCC = item as INotifyChildChanged;
            if (itemCC != null)
                itemCC.ChildChanged += _childChangedHandler;
        }

        /// <summary>
        /// This method is called when a new item is being removed from the collection.
        /// </summary>
        /// <param name="item">Item to remove.</param>
        /// <remarks>
        /// To cascade changes from the contained items up
        /// to the collection, you may override this
        /// method to remove <see cref="INotifyPropertyChanged.PropertyChanged"/>
        /// or <see cref="ChildChanged"/>
        /// event handlers from the item.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnRemoveEventHooks(C item)
        {
            if (!_eventHandlersCreated)
            {
                _eventHandlersCreated = true;
                _childPropertyChangedHandler = Child_PropertyChanged;
                _childChangedHandler = Child_Changed;
            }

            INotifyPropertyChanged netItem = item as INotifyPropertyChanged;
            if (netItem != null)
                netItem.PropertyChanged -= _childPropertyChangedHandler;

            INotifyChildChanged itemCC = item as INotifyChildChanged;
            if (itemCC != null)
                itemCC.ChildChanged -= _childChangedHandler;
        }

        #endregion

        private void DeleteChild(C child)
        {
            // Child objects should be marked as deleted, and can never be reused. 

            // make it as deleted
            child.Delete();

            // add it to the deleted collection so it can be 
            // persisted to the database, even though it is
            // no longer in the active collection.
            DeletedList.Add(child);
        }

        #region Clone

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
            return ((T)GetClone());
        }

        #endregion

        #region Parent/Child link

        /// <summary>
        /// Returns the parent of this child object.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected IParent Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Attempts to get the parent instance filtering by the specific type.
        /// </summary>
        /// <typeparam name="P">Type of the instance to return</typeparam>
        /// <param name="parent">Result variable</param>
        public bool TryGetParent<P>(out P parent)
        {
            IChild self = this;

            while (self != null)
            {
                var parentBO = self.GetParent();
                // The search returns the nearest ancestor of type P. The list itself is never
                // checked, only its parents.
                if (parentBO is P)
                {
                    parent = (P)parentBO;
                    return true;
                }
                else
                    self = parentBO as IChild;
            }

            parent = default(P);
            return false;
        }

        /// <summary>
        /// Attempts to get the parent instance filtering by the specific type.
        /// </summary>
        /// <typeparam name="P">Type of the instance to return</typeparam>
        /// <param name="predicate">Function that must return true for the instance to be returned</param>
        /// <param name="parent">Result variable</param>
        public bool TryGetParent<P>(Func<P, bool> predicate, out P parent)
        {
            IChild self = this;

            while (self != null)
            {
                var parentBO = self.GetParent();
                if (parentBO is P)
                {
                    var result = (P)parentBO;
                    if (predicate(result))
                    {
                        parent = result;
                        return true;
                    }
                }
                self = parentBO as IChild;
            }

            // The search climbs the whole chain of parents and returns the first one of type P
            // that the predicate accepts. It stops at the first parent that is not an IChild.
            parent = default(P);
            return false;
        }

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

        #region Friendly Name

        /// <summary>
        /// Returns the friendly name for a property on this object
        /// </summary>
        public string GetFriendlyName(string propertyName)
        {
            return FriendlyNameHelper.GetFriendlyName(typeof(C), propertyName);
        }

        #endregion

        #region Dial

        IDialContainer IDialContainerClient.DialContainer { get => _dialContainer; set => _dialContainer = value; }

        /// <summary>
        /// Gets a Dial from the injected IDialContainer, or if there isn't one, from the global ToolSupport directly.
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        protected IDial GetContainerDial(string code)
        {
            if (_dialContainer == null)
            {
                IDialContainerClient parent;
                // Search order: this list's own container first, then the nearest ancestor that
                // has a container, then the global ToolSupport.
                if (!this.TryGetParent<IDialContainerClient>(i => i.DialContainer != null, out parent))
                {
                    return Components.ToolSupport.GetDial(code);
                }
                return parent.DialContainer.GetDial(code);
            }
            else return _dialContainer.GetDial(code);
        }

        #endregion

        #region Parent implementation

        [NonSerialized]
        private bool _shouldRaiseCollectionChanged = true;

        [NonSerialized]
        IParent _parent;
        [NonSerialized]
        private IDialContainer _dialContainer;

        #endregion

        #region Serialization

        /// <summary>
        /// This method is called on a newly deserialized object
        /// after deserialization is complete.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnDeserialized()
        {
            // _parent is not serialized. After deserialization, every live and deleted child is
            // given this list as its parent again.
            base.OnDeserialized();

            // now that the object is updated call parent
            // for all child objects

            foreach (C child in this)
                child.SetParent(this);

            // parent all deleted child objects
            foreach (C child in DeletedList)
                child.SetParent(this);
        }

        #endregion

        #region MessageProperty and RuleHandler management

        /// <summary>
        /// Returns the <see cref="MessageInfo"/> objects of all child objects
        /// that implement <see cref="IDataMessageInfo" />.
        /// </summary>
        public virtual IEnumerable<MessageInfo> GetAllMessages()
        {
            return this.OfType<IDataMessageInfo>().SelectMany(i => i.GetAllMessages());
        }
        #endregion

        #region Server side processing

        private List<C> _deletedList;

        /// <summary>
        /// Gets a List of child-objects which were removed from the list of the parent
        /// for persistence and to detect child-deletes.
        /// </summary>
        /// <remarks>
        /// Instead of just removing the child-object from the collection, the child-object is marked
        /// as deleted and moved to this list, so that it can be persisted.
        /// </remarks>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected List<C> DeletedList
        {
            get
            {
                // The list is created the first time it is read, so callers never get null. Reads
                // such as IsBusy and IsDirty create an empty list.
                if (_deletedList == null)
                    _deletedList = new List<C>();
                return _deletedList;
            }
        }

        /// <summary>
        /// Gets a value indicating whether a removed child object is discarded
        /// instead of being marked as deleted and moved to <see cref="DeletedList"/>.
        /// The default value is "false".
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual bool CompletelyRemoveChild
        {
            get { return false; }
        }
        /// <summary>
        /// Clears the list of child objects.
        /// </summary>
        /// <remarks>
        /// The <see cref="IEditableBusinessObject.Delete"/>
        /// method of each child object is invoked and the child are added
        /// to the internal <see cref="DeletedList"/>.
        /// </remarks>
        protected override void ClearItems()
        {
            if (IsReadOnly)
                throw new System.Security.SecurityException(JalreZa.Properties.Resources.CollectionIsReadOnlyException);

            // Each child is removed through RemoveItem, so each one is unhooked and moved to
            // DeletedList, and a Remove event is raised for each. The base clear then only clears
            // an empty list. Removing from index 0 until the list is empty works because the list
            // shifts down after every removal.
            while (Count > 0)
                RemoveItem(0);

            base.ClearItems();
        }

        /// <summary>
        /// Inserts a child item at the specified index.
        /// </summary>
        /// <param name="index">The position in the list to insert the new child object.</param>
        /// <param name="item">The child object to insert.</param>
        /// <exception cref="System.Security.SecurityException">
        /// Thrown if object is marked as Read Only
        /// </exception>
        protected override void InsertItem(int index, C item)
        {
            if (IsReadOnly)
                throw new System.Security.SecurityException(JalreZa.Properties.Resources.CollectionIsReadOnlyException);

            // The parent is set before the base insert, so handlers reacting to the Add event
            // already see the list as the item's parent.
            item.SetParent(this);
            base.InsertItem(index, item);
            OnAddEventHooks(item);
        }

        /// <summary>
        /// Moves the item at the specified index to a new location in the collection.
        /// </summary>
        /// <param name="oldIndex">The zero-based index specifying the location of the item to be moved.</param>
        /// <param name="newIndex">The zero-based index specifying the new location of the item.</param>
        /// <exception cref="System.Security.SecurityException">
        /// Thrown if object is marked as Read Only
        /// </exception>
        protected override void MoveItem(int oldIndex, int newIndex)
        {
            if (IsReadOnly)
                throw new System.Security.SecurityException(JalreZa.Properties.Resources.CollectionIsReadOnlyException);

            base.MoveItem(oldIndex, newIndex);
        }

        /// <summary>
        /// Removes a child item at the specified index.
        /// </summary>
        /// <param name="index">The position of the element to be removed.</param>
        /// <remarks>
        /// Unless <see cref="CompletelyRemoveChild"/> is true, the <see cref="IEditableBusinessObject.Delete"/>
        /// method of the child object is called and the child object
        /// is added to the internal <see cref="DeletedList"/>.
        /// </remarks>
        /// <exception cref="System.Security.SecurityException">
        /// Thrown if object is marked as Read Only
        /// </exception>
        protected override void RemoveItem(int index)
        {
            if (IsReadOnly)
                throw new System.Security.SecurityException(JalreZa.Properties.Resources.CollectionIsReadOnlyException);

            C child = this[index];

            // The variable is named for property checks, but it holds the caller's notification
            // flag so the finally block can restore it. Without the restore, an exception thrown
            // by the base removal would leave notifications off. The flag is off while the base
            // removes the item, so only the single Remove event raised further down reaches
            // listeners, and that event carries the child and its index.
            bool shouldRaiseCollectionChanged = _shouldRaiseCollectionChanged;
            try
            {
                _shouldRaiseCollectionChanged = false;
                OnRemoveEventHooks(child);
                base.RemoveItem(index);
            }
            finally
            {
                _shouldRaiseCollectionChanged = shouldRaiseCollectionChanged;
            }

            // Unless CompletelyRemoveChild is true, the child is deleted and moved to DeletedList,
            // so that the next save can persist the delete. The child stays deleted and is not
            // meant to be reused.
            if (!CompletelyRemoveChild)
            {
                // Child objects should be marked as deleted, and can never be reused.
                DeleteChild(child);
            }

            // notify the world
            if (_shouldRaiseCollectionChanged)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, child, index));
        }

        /// <summary>
        /// Replaces the child object at the specified
        /// index.
        /// </summary>
        /// <param name="index">The position of the element to be replaced.</param>
        /// <param name="item">The new element.</param>
        /// <remarks>
        /// If the new item is the same as the item at the specified index, then no 
        /// child is deleted. If the two items are different then the <see cref="IEditableBusinessObject.Delete"/>
        /// method of the child object being replaced is invoked and that
        /// child is added to the internal <see cref="DeletedList"/>.
        /// </remarks>
        /// <exception cref="System.Security.SecurityException">
        /// Thrown if object is marked as Read Only
        /// </exception>
        protected override void SetItem(int index, C item)
        {
            if (IsReadOnly)
                throw new System.Security.SecurityException(JalreZa.Properties.Resources.CollectionIsReadOnlyException);

            C child = default(C);

            bool shouldRaiseCollectionChanged = _shouldRaiseCollectionChanged;
            // When the same instance is put back at its own index, child stays null. Its hooks are
            // left in place, nothing is deleted, and the Replace event carries a null old item.
            if (!ReferenceEquals(this[index], item))
            {
                child = this[index];
                OnRemoveEventHooks(child);
            }
            try
            {
                _shouldRaiseCollectionChanged = false;
                // Only the new item's parent is set. The replaced child keeps this list as its
                // parent, so it can still reach the list from inside DeletedList.
                item.SetParent(this);
                base.SetItem(index, item);
            }
            finally
            {
                _shouldRaiseCollectionChanged = shouldRaiseCollectionChanged;
            }

            // The new item only gets event hooks when it replaces a different object. If it was
            // the same instance, it is already hooked, and hooking it again would make every
            // change notify twice.
            if (child != null)
            {
                OnAddEventHooks(item);
                // Child objects should be marked as deleted, and can never be reused.
                if (!CompletelyRemoveChild)
                    DeleteChild(child);
            }

            // notify the world
            if (_shouldRaiseCollectionChanged)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, child, index));
        }

        /// <summary>
        /// Adds the state of this object to the serialization info.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnGetState(SerializationInfo info)
        {
            base.OnGetState(info);
            // The read-only flag and the deleted list are serialized. Busy state, handlers, parent
            // and dial container are not, so they start fresh after a round trip.
            info.AddValue("_isReadOnly", _isReadOnly);
            info.AddValue("_deletedList", _deletedList);
        }

        /// <summary>
        /// Restores the state of this object from the serialization info.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnSetState(SerializationInfo info)
        {
            base.OnSetState(info);
            _isReadOnly = info.GetBoolean("_isReadOnly");
            _deletedList = (List<C>)info.GetValue("_deletedList", typeof(List<C>));
        }

        #endregion

        private sealed class CollectionChangedBatchObject : IDisposable
        {
            private BusinessListBase<T, C> _businessListBase;
            private bool _shouldRaiseReset;

            internal CollectionChangedBatchObject(BusinessListBase<T, C> businessListBase, bool shouldRaiseReset)
            {
                _businessListBase = businessListBase;
                _shouldRaiseReset = shouldRaiseReset;
                // Creating the batch turns off collection and property notifications on the list.
                // Dispose always turns them back on, whatever they were before, so batches nested
                // inside each other switch notifications back on when the inner batch ends.
                _businessListBase._shouldRaiseCollectionChanged = false;
            }

            public void Dispose()
            {
                // When shouldRaiseReset is true, one Reset is raised after the batch. Through
                // OnCollectionChanged, that Reset also raises the five status properties.
                _businessListBase._shouldRaiseCollectionChanged = true;
                if (_shouldRaiseReset)
                    _businessListBase.RaiseCollectionChangedReset();
                _businessListBase = null;
            }
        }
    }
}
