using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JalreZa.Properties;
using JalreZa.Serialization;
using JalreZa.Serialization.Mobile;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// Holds the field data of one business object, one slot per property registered for its type
    /// and its base types. A property's Index is its slot.
    /// </summary>
    [Serializable]
    public sealed class FieldDataManager : IMobileObject
    {
        private const string StateKey = "_fdm";

        /// <summary>
        /// The consolidated list of each type, base types' properties first, so a base property
        /// has the same index in every derived type.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfoList> _consolidatedLists = new Dictionary<Type, PropertyInfoList>();

        private PropertyInfoList _propertyList;
        private IFieldData[] _fieldData;

        public FieldDataManager(Type businessObjectType)
        {
            SetPropertyList(businessObjectType);
            _fieldData = new IFieldData[_propertyList.Count];
        }

        /// <summary>
        /// Points the manager at the property list of the type.
        /// </summary>
        public void SetPropertyList(Type businessObjectType)
        {
            _propertyList = GetConsolidatedList(businessObjectType);
        }

        private static PropertyInfoList GetConsolidatedList(Type type)
        {
            lock (_consolidatedLists)
            {
                if (!_consolidatedLists.TryGetValue(type, out var result))
                {
                    var hierarchy = new Stack<Type>();
                    for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                        hierarchy.Push(t);

                    result = new PropertyInfoList();
                    while (hierarchy.Count > 0)
                    {
                        var list = PropertyInfoManager.GetRegisteredProperties(hierarchy.Pop());
                        lock (list)
                        {
                            list.IsLocked = true;
                            result.AddRange(list);
                        }
                    }
                    for (var index = 0; index < result.Count; index++)
                        result[index].Index = index;

                    result.IsLocked = true;
                    _consolidatedLists.Add(type, result);
                }
                return result;
            }
        }

        #region Property lists

        public IPropertyInfo[] GetRegisteredProperties()
        {
            return _propertyList.ToArray();
        }

        /// <summary>
        /// Returns every property registered for the type and its base types.
        /// </summary>
        public static IPropertyInfo[] GetRegisteredProperties(Type objectType)
        {
            return GetConsolidatedList(objectType).ToArray();
        }

        /// <summary>
        /// Returns null when no property of that name is registered.
        /// </summary>
        public IPropertyInfo FindPropertyByName(string name)
        {
            return _propertyList.FirstOrDefault(i => i.Name == name);
        }

        public static IPropertyInfo FindPropertyByName(Type objectType, string name)
        {
            return GetConsolidatedList(objectType).FirstOrDefault(i => i.Name == name);
        }

        private int GetIndex(IPropertyInfo propertyInfo)
        {
            var index = propertyInfo.Index;
            if (index < 0 || index >= _propertyList.Count || !ReferenceEquals(_propertyList[index], propertyInfo))
                throw new InvalidOperationException(Resources.PropertyNotRegistered + " (" + propertyInfo.Name + ")");
            return index;
        }

        #endregion

        #region Field data

        /// <summary>
        /// Returns null when the field was never loaded or set.
        /// </summary>
        public IFieldData GetFieldData(IPropertyInfo propertyInfo)
        {
            return _fieldData[GetIndex(propertyInfo)];
        }

        private IFieldData GetOrCreateFieldData(IPropertyInfo propertyInfo)
        {
            var index = GetIndex(propertyInfo);
            return _fieldData[index] ?? (_fieldData[index] = propertyInfo.NewFieldData(propertyInfo.Name));
        }

        /// <summary>
        /// Stores the value without making the field dirty.
        /// </summary>
        public IFieldData LoadFieldData<P>(IPropertyInfo<P> propertyInfo, P value)
        {
            var field = SetFieldData(propertyInfo, value);
            field.MarkClean();
            return field;
        }

        public IFieldData LoadFieldData(IPropertyInfo propertyInfo, object value)
        {
            var field = SetFieldData(propertyInfo, value);
            field.MarkClean();
            return field;
        }

        /// <summary>
        /// Stores the value and marks the field dirty.
        /// </summary>
        public IFieldData SetFieldData<P>(IPropertyInfo<P> propertyInfo, P value)
        {
            var field = GetOrCreateFieldData(propertyInfo);
            if (field is IFieldData<P> typedField)
                typedField.Value = value;
            else
                field.Value = value;
            return field;
        }

        public IFieldData SetFieldData(IPropertyInfo propertyInfo, object value)
        {
            var field = GetOrCreateFieldData(propertyInfo);
            field.Value = value;
            return field;
        }

        public bool FieldExists(IPropertyInfo propertyInfo)
        {
            return _fieldData[GetIndex(propertyInfo)] != null;
        }

        /// <summary>
        /// True when the field exists and holds a value other than null.
        /// </summary>
        public bool FieldHasValue(IPropertyInfo propertyInfo)
        {
            return _fieldData[GetIndex(propertyInfo)]?.Value != null;
        }

        public bool IsFieldDirty(IPropertyInfo propertyInfo)
        {
            return _fieldData[GetIndex(propertyInfo)]?.IsDirty ?? false;
        }

        public bool HasFields => _fieldData.Any(i => i != null);

        #endregion

        #region Status

        /// <summary>
        /// Only fields whose property tracks dirty state count.
        /// </summary>
        public bool IsDirty()
        {
            return _fieldData.Any(i => i != null && i.AffectsIsDirty && i.IsDirty);
        }

        public bool IsValid()
        {
            return _fieldData.All(i => i == null || !i.AffectsIsValid || i.IsValid);
        }

        public bool IsBusy()
        {
            return _fieldData.Any(i => i != null && i.AffectsIsBusy && i.IsBusy);
        }

        public void MarkClean()
        {
            foreach (var field in _fieldData)
                field?.MarkClean();
        }

        #endregion

        #region Children

        public IEnumerable<P> GetChildren<P>()
        {
            return _fieldData.Where(i => i != null).Select(i => i.Value).OfType<P>();
        }

        public IEnumerable<P> GetChildren<P>(string[] propertyNames)
        {
            return _fieldData.Where(i => i != null && propertyNames.Contains(i.Name)).Select(i => i.Value).OfType<P>();
        }

        #endregion

        #region IMobileObject

        /// <summary>
        /// Writes into the owner's state: "_fdm" marks that field data follows, and each field
        /// goes under "_fdm.Name" with its dirty flag under "_fdm.Name!".
        /// </summary>
        void IMobileObject.GetState(SerializationInfo info)
        {
            info.AddValue(StateKey, true);
            foreach (var field in _fieldData.Where(i => i != null))
            {
                info.AddValue(StateKey + "." + field.Name, field.Value);
                info.AddValue(StateKey + "." + field.Name + "!", field.IsSelfDirty);
            }
        }

        void IMobileObject.SetState(SerializationInfo info)
        {
            var names = info.GetNameSet();
            foreach (var property in _propertyList)
            {
                var key = StateKey + "." + property.Name;
                if (names.Contains(key))
                {
                    var field = SetFieldData(property, info.GetValue(key, typeof(object)));
                    if (!info.GetBoolean(key + "!"))
                        field.MarkClean();
                }
            }
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            ((IMobileObject)this).GetState(info);
        }

        #endregion
    }
}
