using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using JalreZa.Business.FieldManager;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;
using JalreZa.Properties;

namespace JalreZa.Business
{
    /// <summary>
    /// This is a base class for objects that need to use the <see cref="PropertyInfoManager"/> and <see cref="FieldDataManager"/> services.
    /// It also manages the IsSelfDirty and IsSelfNew values of the object, maintaining their own state.
    /// </summary>
    [Serializable()]
    public abstract class ManagedObjectBase<T>
      : MobileObject,
        IManagedProperties,
        IFriendlyNameSource
      where T : ManagedObjectBase<T>
    {
        #region Field Manager

        /// <summary>
        /// Created on first access through FieldManager. Null means no managed field has been
        /// touched yet.
        /// </summary>
        private FieldDataManager _fieldManager;

        /// <summary>
        /// Gets a reference to the FieldManager used by this object
        /// to manage its fields and managed child objects.
        /// </summary>
        protected FieldDataManager FieldManager
        {
            get
            {
                // Because creation happens on demand, an object whose fields were never used has
                // no manager to serialize.
                if (_fieldManager == null)
                    _fieldManager = new FieldDataManager(this.GetType());
                return _fieldManager;
            }
        }

        /// <summary>
        /// Checks for a manager without creating one. The IManagedProperties flags below use it to
        /// answer false instead of allocating.
        /// </summary>
        protected bool HasFieldManager
        { get { return _fieldManager != null; } }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the object.
        /// </summary>
        protected ManagedObjectBase()
        {
            // prevent direct creation
        }

        /// <summary>
        /// Initializes a new instance of the object
        /// for use in serialization.
        /// </summary>
        /// <param name="info">Serialization info.</param>
        /// <param name="context">Streaming context.</param>
        protected ManagedObjectBase(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
            // prevent direct creation during deserialization
        }

        #endregion

        #region Register Properties

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        protected static P RegisterProperty<P>(Type objectType, P info)
          where P : IPropertyInfo
        {
            return PropertyInfoManager.RegisterProperty<P>(objectType, info);
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression,
            params IPropertyMetadata[] propertyMetadata)
        {
            // The registration key is the DeclaringType of the property the lambda selects, not T.
            // A property declared on a base class therefore registers under that base. The lambda
            // must select a property, and its CLR name becomes the registered name.
            return RegisterProperty<PropertyInfo<P>>
              (Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).DeclaringType,
              new PropertyInfo<P>(
                Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).Name, propertyMetadata));
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>. The property type is
        /// taken from the lambda, so P need not be written out.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, P>> propertyLambdaExpression,
            params IPropertyMetadata[] propertyMetadata)
        {
            var property = Reflection.Reflect<T>.GetProperty(propertyLambdaExpression);
            return RegisterProperty<PropertyInfo<P>>(property.DeclaringType, new PropertyInfo<P>(property.Name, propertyMetadata));
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="friendlyName">Friendly name value of the property.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression,
            string friendlyName,
            params IPropertyMetadata[] propertyMetadata)
        {
            // The same rule applies: the declaring type is the key and the property name is the
            // registered name. Only the extra friendly-name argument differs.
            return RegisterProperty<PropertyInfo<P>>
              (Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).DeclaringType,
              new PropertyInfo<P>(
                Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).Name, friendlyName, propertyMetadata));
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="getFriendlyName">Method that will return the friendly name value of the property.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression,
            Func<string> getFriendlyName,
            params IPropertyMetadata[] propertyMetadata)
        {
            return RegisterProperty<PropertyInfo<P>>
              (Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).DeclaringType,
              new PropertyInfo<P>(
                Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).Name, getFriendlyName, propertyMetadata));
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="friendlyName">Friendly name value of the property.</param>
        /// <param name="defaultValue">Default value for the property.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression,
            string friendlyName, P defaultValue,
            params IPropertyMetadata[] propertyMetadata)
        {
            return RegisterProperty<PropertyInfo<P>>
              (Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).DeclaringType,
              new PropertyInfo<P>(
                Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).Name, friendlyName, defaultValue, propertyMetadata));
        }

        /// <summary>
        /// Adds an <see cref="PropertyInfo" /> object to the static list of
        /// properties maintained by the <see cref="PropertyInfoManager"/>.
        /// </summary>
        /// <param name="propertyLambdaExpression">Lambda expression indicating the property to register.</param>
        /// <param name="getFriendlyName">Method that will return the friendly name value of the property.</param>
        /// <param name="defaultValue">Default value for the property.</param>
        /// <param name="propertyMetadata">Property metadata to associate with the registered property.</param>
        protected static IPropertyInfo<P> RegisterProperty<P>(Expression<Func<T, object>> propertyLambdaExpression,
            Func<string> getFriendlyName, P defaultValue,
            params IPropertyMetadata[] propertyMetadata)
        {
            return RegisterProperty<PropertyInfo<P>>
              (Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).DeclaringType,
              new PropertyInfo<P>(
                Reflection.Reflect<T>.GetProperty(propertyLambdaExpression).Name, getFriendlyName, defaultValue, propertyMetadata));
        }

        #endregion

        #region Read and Load property value methods

        /// <summary>
        /// Reads the value from the specified property.
        /// </summary>
        /// <typeparam name="P">Type of the property on the object.</typeparam>
        /// <param name="propertyInfo">PropertyInfo object for the property to read.</param>
        protected P ReadProperty<P>(IPropertyInfo<P> propertyInfo)
        {
            // Starts from default(P), but every branch below overwrites it.
            P returnValue = default(P);
            IFieldData data = FieldManager.GetFieldData(propertyInfo);
            if (data != null)
            {
                // When the stored data is not typed as P, the value is cast. A mismatched stored
                // type throws InvalidCastException here.
                IFieldData<P> typedData = data as IFieldData<P>;
                if (typedData != null)
                    returnValue = typedData.Value;
                else
                    returnValue = (P)data.Value;
            }
            else
            {
                // Reading has a side effect: the default is stored as field data, so this branch
                // runs only once per property.
                returnValue = propertyInfo.DefaultValue;
                // Set the field value so we don't have to create the default value next time
                FieldManager.LoadFieldData(propertyInfo, returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// Unlike the typed overload, this read never stores the default. Repeated reads keep
        /// returning DefaultValue without creating field data.
        /// </summary>
        protected Object ReadProperty(IPropertyInfo propertyInfo)
        {
            var data = FieldManager.GetFieldData(propertyInfo);
            if (data != null)
                return data.Value;

            return propertyInfo.DefaultValue;
        }

        /// <summary>
        /// Loads the value for the specified property.
        /// </summary>
        /// <typeparam name="P">Type of the property on the object.</typeparam>
        /// <param name="propertyInfo">PropertyInfo object for the property to load.</param>
        /// <param name="newValue">Value to be loaded into the property.</param>
        protected void LoadProperty<P>(IPropertyInfo<P> propertyInfo, P newValue)
        {
            try
            {
                // Any failure in this block, including a cast mismatch, is rethrown with the
                // property name in the message and the original exception as the inner exception.
                P oldValue = default(P);
                IFieldData data = FieldManager.GetFieldData(propertyInfo);
                if (data == null)
                {
                    // A missing field is first seeded with the default, so the comparison below is
                    // made against the default. For example, loading 0 into an int property whose
                    // default is 0 counts as no change.
                    oldValue = propertyInfo.DefaultValue;
                    data = FieldManager.LoadFieldData(propertyInfo, oldValue);
                }
                else
                {
                    IFieldData<P> typedData = data as IFieldData<P>;
                    if (typedData != null)
                        oldValue = typedData.Value;
                    else
                        oldValue = (P)data.Value;
                }

                // Passing false loads the value quietly: no OnPropertyChanged and no callback.
                LoadPropertyValue(propertyInfo, oldValue, newValue, false);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format(JalreZa.Properties.Resources.PropertyLoadException, propertyInfo.Name, ex.Message), ex);
            }
        }

        internal protected void LoadPropertyValue<P>(IPropertyInfo<P> propertyInfo, P oldValue, P newValue, bool setFieldData, Action<P, P> propertyChangedCallback = null)
        {
            var hasChanged = false;
            // Comparison is null-safe. Null to null is no change. Otherwise oldValue.Equals
            // decides, so a type without value equality counts as changed whenever a different
            // instance is passed.
            if (oldValue == null)
            {
                // handle comparison when old value is null
                hasChanged = newValue != null;
            }
            else
            {
                // handle comparison when old value is not null
                hasChanged = !oldValue.Equals(newValue);
            }
            // Everything below runs only on a change, so reloading the same value does not hook or
            // notify twice.
            if (hasChanged)
            {
                // Hooks are removed from the outgoing value before they are added to the incoming
                // one.
                var oldValueAsBusObj = oldValue as IBusinessObject;
                if (oldValueAsBusObj != null)
                    OnRemoveEventHooks(oldValueAsBusObj);
                var newValueAsBusObj = newValue as IBusinessObject;
                if (newValueAsBusObj != null)
                    OnAddEventHooks(newValueAsBusObj);
                // If the property type was IChild, pass on the parent reference
                var newValueAsChild = newValue as IChild;
                if (newValueAsChild != null)
                    OnChildLoading(newValueAsChild);
                // With setFieldData the order is: store, then the callback with the old and new
                // values, then OnPropertyChanged. Both the callback and OnPropertyChanged see the
                // new value already stored.
                if (setFieldData)
                {
                    FieldManager.SetFieldData(propertyInfo, newValue);
                    if (propertyChangedCallback != null)
                        propertyChangedCallback.Invoke(oldValue, newValue);
                    OnPropertyChanged(propertyInfo);
                }
                else
                    FieldManager.LoadFieldData(propertyInfo, newValue);
            }
        }

        /// <summary>
        /// The untyped load skips the change comparison and all event hook handling. It calls only
        /// OnChildLoading and always stores the value.
        /// </summary>
        protected void LoadProperty(IPropertyInfo propertyInfo, Object newValue)
        {
            // If the property type was IChild, pass on the parent reference
            var newValueAsChild = newValue as IChild;
            if (newValueAsChild != null)
                OnChildLoading(newValueAsChild);

            FieldManager.LoadFieldData(propertyInfo, newValue);
        }

        #endregion

        #region Event hooks

        /// <summary>
        /// Called by OnSetChildProperties, this method is used to add the event hooks when a child object is added to this
        /// business object's FieldManager.
        /// </summary>
        /// <param name="child">BusinessObject whose event hooks need to be added.</param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnAddEventHooks(IBusinessObject child)
        {
            // do nothing by default
        }

        /// <summary>
        /// Called before setting a new value in a property, this method is used to remove event hooks.
        /// </summary>
        /// <param name="child">BusinessObject whose event hooks need to be removed.</param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnRemoveEventHooks(IBusinessObject child)
        {
            // do nothing by default
        }

        /// <summary>
        /// Called when a property of type IChild is being loaded.
        /// </summary>
        /// <param name="child">Child object being so.</param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
        protected virtual void OnChildLoading(IChild child)
        {
            // do nothing by default
        }

        /// <summary>
        /// Called after a property value has been changed.
        /// </summary>
        /// <param name="propertyInfo">PropertyInfo corresponding to
        /// the changed property.</param>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected virtual void OnPropertyChanged(IPropertyInfo propertyInfo)
        {
            // do nothing by default
        }

        #endregion

        #region IManagedProperties

        /// <summary>
        /// These members return false when no manager exists, without creating one.
        /// </summary>
        bool IManagedProperties.HasManagedProperties
        { get { return HasFieldManager && FieldManager.HasFields; } }

        bool IManagedProperties.FieldExists(IPropertyInfo property)
        { return HasFieldManager && FieldManager.FieldExists(property); }

        bool IManagedProperties.FieldHasValue(IPropertyInfo property)
        { return HasFieldManager && FieldManager.FieldHasValue(property); }

        bool IManagedProperties.IsFieldDirty(IPropertyInfo property)
        { return HasFieldManager && FieldManager.IsFieldDirty(property); }

        /// <summary>
        /// Unlike the flags above, this member, the reads, the loads and GetChildren go through
        /// FieldManager, so they create the manager if none exists.
        /// </summary>
        IPropertyInfo[] IManagedProperties.GetManagedProperties()
        { return FieldManager.GetRegisteredProperties(); }

        object IManagedProperties.ReadProperty(IPropertyInfo propertyInfo)
        { return ReadProperty(propertyInfo); }

        P IManagedProperties.ReadProperty<P>(IPropertyInfo<P> propertyInfo)
        { return ReadProperty(propertyInfo); }

        void IManagedProperties.LoadProperty(IPropertyInfo propertyInfo, object newValue)
        { LoadProperty(propertyInfo, newValue); }

        void IManagedProperties.LoadProperty<P>(IPropertyInfo<P> propertyInfo, P newValue)
        { LoadProperty(propertyInfo, newValue); }

        IEnumerable<P> IManagedProperties.GetChildren<P>()
        { return FieldManager.GetChildren<P>(); }

        IEnumerable<P> IManagedProperties.GetChildren<P>(string[] propertyNames)
        { return FieldManager.GetChildren<P>(propertyNames); }

        #endregion

        #region IFriendlyNameSource Members

        /// <summary>
        /// Gets the friendly name of a property.
        /// </summary>
        /// <param name="propertyName">Name of the property to retrieve the friendly name of.</param>
        public string GetFriendlyName(string propertyName)
        {
            // Dotted paths are not walked here, unlike FriendlyNameHelper. An unknown name is
            // returned unchanged.
            var propInfo = FieldManager.FindPropertyByName(propertyName);
            if (propInfo != null && !String.IsNullOrEmpty(propInfo.FriendlyName))
                return propInfo.FriendlyName;
            return propertyName;
        }

        #endregion

        #region Serialization Notification

        /// <summary>
        /// Override this method to be notified before serialization occurs.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnGetState(SerializationInfo info)
        {
            // Base state is written first. Field data is written only when a manager exists, so an
            // object whose fields were never touched serializes no field state.
            base.OnGetState(info);
            if (_fieldManager != null)
                ((IMobileObject)_fieldManager).GetState(info);
        }

        /// <summary>
        /// Override this method to prepare for deserialization.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnSetState(SerializationInfo info)
        {
            // The key set is read before the base restores its state. The field manager is
            // restored only when an "_fdm" entry is present, so an object saved without a manager
            // is not given one.
            var names = info.GetNameSet();
            base.OnSetState(info);
            // handle references to live objects
            if (names.Contains("_fdm"))
                ((IMobileObject)this.FieldManager).SetState(info);
        }

        /// <summary>
        /// Override this method to prepare for deserialization.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Advanced)]
        protected override void OnDeserialized()
        {
            base.OnDeserialized();
            // notify contained items too
            if (_fieldManager != null)
            {
                // The property list is reset from the runtime type. Then OnAddEventHooks runs for
                // each business-object child, so hooks are in place after deserialization just as
                // after a load.
                _fieldManager.SetPropertyList(this.GetType());
                foreach (IBusinessObject child in _fieldManager.GetChildren<IBusinessObject>())
                    OnAddEventHooks(child);
            }
        }

        #endregion
    }
}
