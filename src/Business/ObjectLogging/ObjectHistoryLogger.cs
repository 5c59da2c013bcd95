/*
 * Records per-property change history for business objects in two phases. Track walks an object
 * graph and builds a tree of LogObject nodes naming which properties and child objects to log, and
 * holds that tree in a locked dictionary keyed by the tracked object. Log later takes the tree out
 * and walks it, reading values, object keys and property codes into an
 * ObjectPropertyValueQueueList, which is then written with the current user's ID; Remove discards
 * a tree without logging it. Objects implementing ILogChangeCustomizer can reshape both the
 * analysis step and the logging step through callbacks that run the default behavior. Failures
 * while logging are reported, not thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JalreZa.Business.FieldManager;
using JalreZa.Components;
using JalreZa.Data;
using JalreZa.ExceptionReporting;
using JalreZa.Security;
using JalreZa.Transport;

namespace JalreZa.Business.ObjectLogging;

/// <summary>
/// Track must run before Log for the same object. The set of properties and children is fixed when
/// Track runs, but values, keys, codes and the IsNew flag are read only when Log runs.
/// </summary>
public sealed class ObjectHistoryLogger(IExceptionReporter exceptionReporter) : IChangeLogger
{
    private readonly IExceptionReporter _exceptionReporter = exceptionReporter;

    /// <summary>
    /// Node of the tracked tree: the object itself, its logged properties (empty for list nodes)
    /// and the child nodes to visit after it. IsList chooses between the list path and the
    /// plain-object path when logging.
    /// </summary>
    private sealed class LogObject
    {
        public ILogChange LogChange;
        public bool IsList;
        public LogHistoryPropertyInfo[] LogProperties = [];
        public LogObject[] ChildLogObjects = [];
    }

    /// <summary>
    /// Shared by Track, Log and Remove, so every access takes a lock on this dictionary. Each
    /// object has at most one pending tree, and a later successful Track replaces the earlier one.
    /// </summary>
    private Dictionary<ILogChange, LogObject> _logObjects = [];

    /// <summary>
    /// Lookup and removal happen together under the lock, so two concurrent Log calls for the same
    /// object cannot both get the tree. The logging itself runs outside the lock. Without an
    /// earlier Track, or after Remove, nothing is logged.
    /// </summary>
    public void Log(ILogChange logChange)
    {
        LogObject logObject =null;
        lock (_logObjects)
        {
            _logObjects.TryGetValue(logChange, out logObject);
            _logObjects.Remove(logChange);
        }
        if (logObject != null)
        {
            DoLogObject(logObject);
        }
    }

    public void Remove(ILogChange logChange)
    {
        lock (_logObjects)
        {
            _logObjects.Remove(logChange);
        }
    }

    /// <summary>
    /// Analysis runs outside the lock. When it yields null because nothing is loggable, nothing is
    /// stored, and any tree from an earlier Track for the same object stays in place.
    /// </summary>
    public void Track(ILogChange logChange)
    {
        var logObject = GetLogObject(logChange);
        if (logObject != null)
        {
            lock (_logObjects)
            {
                _logObjects[logChange] = logObject;
            }
        }
    }
    #region Logging
    /// <summary>
    /// The whole queue is built first and then written in a single Update call. An exception
    /// anywhere in the walk therefore means no entry of this tree is written, and the exception
    /// goes to the reporter with the captured identity and empty form and application info.
    /// </summary>
    private void DoLogObject(LogObject logObject)
    {
        var identity = ApplicationContext.User.Identity;
        var valueQueue = new ObjectPropertyValueQueueList();
        try
        {
            DoLogObject(logObject, valueQueue);
            UpdateValueQueue(valueQueue, identity);
        }
        catch (Exception e)
        {
            _exceptionReporter.Report(ExceptionReport.Get(
                ExceptionInfo.Get(e),
                IdentityInfo.Get(identity),
                FormInfo.Empty(),
                ApplicationInfo.Empty()));
        }
    }

    private void DoLogObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        if (!logObject.IsList)
        {
            LogPlainObject(logObject, valueQueue);
        }
        else
        {
            LogListObject(logObject, valueQueue);
        }
    }

    private void LogPlainObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        if (logObject.LogChange is ILogChangeCustomizer customizer)
        {
            LogPlainObject(logObject, valueQueue, customizer);
        }
        else
        {
            LogPlainObjectCore(logObject, valueQueue);
        }
    }

    /// <summary>
    /// Hands the customizer the property list, the child objects and the shared queue, plus a
    /// callback that performs the default logging of this node and its children. The customizer
    /// decides whether and when to call it, and may add its own entries to the queue.
    /// </summary>
    private void LogPlainObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue, ILogChangeCustomizer customizer)
    {
        var properties = logObject.LogProperties.Select(i => i.PropertyInfo).ToArray();
        var childObjects = logObject.ChildLogObjects.Select(i => i.LogChange).ToArray();
        var objectData =
            new LogObjectData(properties, childObjects, valueQueue, () => LogPlainObjectCore(logObject, valueQueue));

        customizer.LogObject(objectData);
    }

    /// <summary>
    /// Any collection LogType means the object is a list item, which contributes one entry from its
    /// first logged property; a Single object contributes one entry per property. Children are
    /// logged after the node, into the same queue.
    /// </summary>
    private void LogPlainObjectCore(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        switch (logObject.LogChange.LogType)
        {
            case LogType.Single:
                LogSingleObject(logObject, valueQueue);
                break;
            case LogType.ConstrainedCollection:
            case LogType.FreeCollection:
            case LogType.FreeCollectionDirtyOnly:
                LogListItemObject(logObject, valueQueue);
                break;
        }

        foreach (var childObject in logObject.ChildLogObjects)
        {
            DoLogObject(childObject, valueQueue);
        }
    }

    private void LogSingleObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        IManagedProperties managedProperties = (IManagedProperties)logObject.LogChange;
        foreach (var property in logObject.LogProperties)
        {
            (int idObject, string objectPropertyCode, object value, bool useValueProvider) = GetLogData(managedProperties, property);
            // Null values are skipped unless the property uses a value provider, in which case the
            // entry carries no value. A value-provider entry for an (IDObject, ObjectPropertyCode)
            // pair already in the queue is not added again, so several nodes pointing at the same
            // object produce only one.
            if (value != null || useValueProvider)
            {
                if (!(useValueProvider
                    && valueQueue.Any(i => i.UseValueProvider && i.IDObject == idObject && i.ObjectPropertyCode == objectPropertyCode)))
                {
                    valueQueue.AddNew(idObject, objectPropertyCode, value, useValueProvider);
                }
            }
        }
    }

    /// <summary>
    /// Only the first logged property is used, which GetLogObjectCore picked to identify the item
    /// regardless of dirtiness. With no property, the fallback tuple has a null value and no
    /// provider, so nothing is added.
    /// </summary>
    private void LogListItemObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        var managedProperties = (IManagedProperties)logObject.LogChange;
        (int idObject, string objectPropertyCode, object value, bool useValueProvider) =
                    logObject.LogProperties.FirstOrDefault() is { } property
                        ? GetLogData(managedProperties, property)
                        : (int.MinValue, string.Empty, null, false);

        var isNew = logObject.LogChange is ITrackStatus { IsNew: true };

        if (value != null || useValueProvider)
        {
            // A new item skips the duplicate check and is queued with a null value and no value
            // provider. For example, a new item whose property reads "Red" is queued as (id, code,
            // null, false), while an existing item is queued as (id, code, "Red", false).
            if (!(useValueProvider && !isNew
                && valueQueue.Any(i => i.UseValueProvider && i.IDObject == idObject && i.ObjectPropertyCode == objectPropertyCode)))
            {
                valueQueue.AddNew(idObject, objectPropertyCode, (isNew ? null : value), (isNew ? false : useValueProvider));
            }
        }
    }

    private void LogListObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        if (logObject.LogChange is ILogChangeCustomizer customizer)
        {
            LogListObject(logObject, valueQueue, customizer);
        }
        else
        {
            LogListObjectCore(logObject, valueQueue);
        }
    }

    private void LogListObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue, ILogChangeCustomizer customizer)
    {
        var properties = Array.Empty<IPropertyInfo>();
        var childObjects = logObject.ChildLogObjects.Select(i => i.LogChange).ToArray();
        var objectData =
            new LogObjectData(properties, childObjects, valueQueue, () => LogListObjectCore(logObject, valueQueue));

        customizer.LogObject(objectData);
    }

    /// <summary>
    /// Single and constrained lists log each item into the shared queue. Free lists fold all their
    /// items into one entry.
    /// </summary>
    private void LogListObjectCore(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        switch (logObject.LogChange.LogType)
        {
            case LogType.Single:
            case LogType.ConstrainedCollection:
                foreach (var childObject in logObject.ChildLogObjects)
                {
                    DoLogObject(childObject, valueQueue);
                }
                break;
            case LogType.FreeCollection:
            case LogType.FreeCollectionDirtyOnly:
                LogFreeListObject(logObject, valueQueue);
                break;
        }
    }

    /// <summary>
    /// Items are logged into a separate queue and then merged into one entry. That entry takes the
    /// IDObject and code of the first item, joins the non-null values with "||" and never uses a
    /// value provider; for example, item values "A", null and "B" give "A||B". When the items yield
    /// nothing, no entry is added.
    /// </summary>
    private void LogFreeListObject(LogObject logObject, ObjectPropertyValueQueueList valueQueue)
    {
        var childValueQueue = new ObjectPropertyValueQueueList();
        foreach (var childObject in logObject.ChildLogObjects)
        {
            DoLogObject(childObject, childValueQueue);
        }
        if(childValueQueue.Count > 0)
        {
            valueQueue.AddNew(childValueQueue[0].IDObject, childValueQueue[0].ObjectPropertyCode, 
                string.Join("||", childValueQueue.Where(i => i.Value != null).Select(i => i.Value.ToString())), false);
        }
    }
    #endregion
    #region Support
    /// <summary>
    /// Value-provider properties read no value here. The key and code are looked up only when there
    /// is something to log; otherwise the defaults int.MinValue and the empty string are returned.
    /// The key property must hold a boxed int, because it is unboxed with a cast.
    /// </summary>
    private (int idObject, string objectPropertyCode, object value, bool useValueProvider)
        GetLogData(IManagedProperties managedProperties, LogHistoryPropertyInfo property)
    {
        IPropertyInfo propertyInfo = property.PropertyInfo;
        LogHistory logHistory = property.LogHistory;
        int idObject = int.MinValue;
        string objectPropertyCode = string.Empty;
        object value = null;

        var useValueProvider = logHistory.UseValueProvider;
        if (!useValueProvider)
        {
            value = logHistory.ValueBuilder != null ? logHistory.ValueBuilder(managedProperties, propertyInfo) : managedProperties.ReadProperty(propertyInfo);
        }
        if (value != null || useValueProvider)
        {
            idObject = (int)managedProperties.ReadProperty(logHistory.ObjectKeyProperty ?? property.KeyPropertyInfo);
            objectPropertyCode = GetObjectPropertyCode(managedProperties, propertyInfo, logHistory);
        }

        // A value equal to the registered empty value of its type becomes the empty string, so it
        // is still logged, whereas null is skipped by the callers.
        if (value != null && EmptyValues.TryGet(propertyInfo.Type, out object emptyValue)
                && value.Equals(emptyValue))
        {
            value = string.Empty;
        }

        return (idObject, objectPropertyCode, value, useValueProvider);
    }

    /// <summary>
    /// Each object code property adds one segment. With no dial group named, the property is read
    /// and converted to text; with a dial group and a field value, the segment is the Code of the
    /// dial entry whose ID matches. Empty segments are dropped. For example, PropertyCode "Price"
    /// with segments "EU" and "A" becomes "Price.EU.A", and the optional builder then gets the
    /// final say.
    /// </summary>
    private string GetObjectPropertyCode(IManagedProperties managedProperties, IPropertyInfo propertyInfo, LogHistory logHistory)
    {
        var objectCodes = new List<string>(logHistory.ObjectCodeProperties.Length);
        var propertyCode = logHistory.PropertyCode;
        var objectPropertyCodeBuilder = logHistory.ObjectPropertyCodeBuilder;

        foreach (var (objectCodeProperty, dialGroupName) in logHistory.ObjectCodeProperties)
        {
            var objectCode = string.Empty;
            if (string.IsNullOrEmpty(dialGroupName))
            {
                objectCode = managedProperties.ReadProperty(objectCodeProperty).ToString();
            }
            else if (managedProperties.FieldHasValue(objectCodeProperty))
            {
                var value = managedProperties.ReadProperty(objectCodeProperty);
                var entry = value == null ? null : ToolSupport.GetDial(dialGroupName).GetEntry("ID", value);
                objectCode = entry?.Code ?? string.Empty;
            }

            if(!string.IsNullOrEmpty(objectCode))
            {
                objectCodes.Add(objectCode);
            }
        }

        if (objectCodes.Count > 0)
        {
            propertyCode = string.Join(".", propertyCode, string.Join(".", objectCodes));
        }
        if (objectPropertyCodeBuilder != null)
        {
            propertyCode = objectPropertyCodeBuilder(managedProperties, propertyInfo, propertyCode);
        }
        return propertyCode;
    }

    private void UpdateValueQueue(ObjectPropertyValueQueueList valueQueue, ISessionIdentity identity)
    {
        valueQueue.Update(identity.IDUser);
    }
    #endregion
    #region Analysis
    /// <summary>
    /// Objects with the default LogType are never logged. An object that is both new and deleted is
    /// skipped, and a deleted object is kept only when its LogType is FreeCollection.
    /// IManagedProperties is tested before IList, so an object implementing both is analysed as a
    /// plain object.
    /// </summary>
    private LogObject GetLogObject(ILogChange logChange)
    {
        var trackStatus = logChange as ITrackStatus;
        var isLoggedType = logChange.LogType != default(LogType);
        var isFreeLogType = logChange.LogType == LogType.FreeCollection;
        var isDeleted = trackStatus?.IsDeleted == true;
        var isNew = trackStatus?.IsNew == true;
        if (!isLoggedType || (isNew && isDeleted) || (isDeleted && !isFreeLogType))
        {
            return null;
        }
        else if (logChange is IManagedProperties managedProperties)
        {
           return GetLogObject(logChange, managedProperties);
        }
        else if (logChange is IList list)
        {
           return GetLogObject(logChange, list);
        }
        return null;
    }

    private LogObject GetLogObject(ILogChange logChange, IManagedProperties managedProperties)
    {
        if (logChange is ILogChangeCustomizer customizer)
        {
            return GetLogObject(logChange, managedProperties, customizer);
        }
        else
        {
            return GetLogObjectCore(logChange, managedProperties);
        }
    }

    /// <summary>
    /// The customizer receives lists to fill and an analysis callback; calling the callback runs
    /// the default analysis and appends its properties and children without duplicates. Afterwards,
    /// each listed property reuses its analysed entry or is built from the property's LogHistory
    /// metadata, throwing when there is none. Each listed child reuses its analysed node or is
    /// analysed afresh, and children that yield nothing are dropped.
    /// </summary>
    private LogObject GetLogObject(ILogChange logChange, IManagedProperties managedProperties, ILogChangeCustomizer customizer)
    {
        var logProperties = Array.Empty<LogHistoryPropertyInfo>();
        var logObjects = Array.Empty<LogObject>();
        var properties = new List<IPropertyInfo>();
        var childObjects = new List<ILogChange>();

        var analysis = () =>
        {
            var logObject = GetLogObjectCore(logChange, managedProperties);
            if (logObject != null)
            {
                logProperties = logObject.LogProperties;
                logObjects = logObject.ChildLogObjects;
                properties.AddRange(logProperties.Select(i => i.PropertyInfo).Where(i => !properties.Contains(i)));
                childObjects.AddRange(logObjects.Select(i => i.LogChange).Where(i => !childObjects.Contains(i)));
            }
        };
        var analysisData = new LoggingObjectData(properties, childObjects, analysis);
        customizer.LoggingObject(analysisData);

        logProperties = analysisData.Properties.Select(i => (logProperties.FirstOrDefault(p => p.PropertyInfo == i) ??
                new LogHistoryPropertyInfo(i, i.GetMetadata<LogHistory>() ?? throw new Exception("Missing LogHistory metadata."), null))).ToArray();

        logObjects = analysisData.ChildObjects.Select(i => logObjects.FirstOrDefault(o => o.LogChange == i) ?? GetLogObject(i))
            .Where(i => i != null).ToArray();

        if (logProperties.Length == 0 && logObjects.Length == 0)
        {
            return null;
        }

        return new LogObject { LogChange = logChange, LogProperties = logProperties, ChildLogObjects = logObjects };
    }

    /// <summary>
    /// LogHistoryPropertyInfoCache supplies the logged properties of the runtime type. A Single
    /// object logs its dirty properties, while any collection type takes the first logged property
    /// whether dirty or not. Children come only from dirty child-object properties and are analysed
    /// recursively.
    /// </summary>
    private LogObject GetLogObjectCore(ILogChange logChange, IManagedProperties managedProperties)
    {
        var allLoggedProperties = LogHistoryPropertyInfoCache.GetLoggedProperties(logChange.GetType());
        var dirtyProperties = allLoggedProperties.Where(i => managedProperties.IsFieldDirty(i.PropertyInfo));
        var logProperties = logChange.LogType == LogType.Single 
            ? dirtyProperties.Where(i => i.IsProperty).ToArray()
            : allLoggedProperties.Where(i => i.IsProperty).Take(1).ToArray();
        var logObjects = dirtyProperties.Where(i => i.IsChildObject)
            .Select(i => GetLogObject((ILogChange)managedProperties.ReadProperty(i.PropertyInfo))).Where(i => i != null).ToArray();

        if (logProperties.Length == 0 && logObjects.Length == 0)
        {
            return null;
        }

        return new LogObject { LogChange = logChange, LogProperties = logProperties, ChildLogObjects = logObjects };
    }

    private LogObject GetLogObject(ILogChange logChange, IList list)
    {
        if (logChange is ILogChangeCustomizer customizer)
        {
            return GetLogObject(logChange, list, customizer);
        }
        return GetLogObjectCore(logChange, list);
    }

    /// <summary>
    /// Follows the same pattern as the plain-object customizer, but a list has no properties of its
    /// own. Only the child list is offered and rebuilt, and the node is dropped when that list ends
    /// up empty.
    /// </summary>
    private LogObject GetLogObject(ILogChange logChange, IList list, ILogChangeCustomizer customizer)
    {
        var logObjects = Array.Empty<LogObject>();
        var properties = new List<IPropertyInfo>();
        var childObjects = new List<ILogChange>();

        var analysis = () =>
        {
            var logObject = GetLogObjectCore(logChange, list);
            if (logObject != null)
            {
                logObjects = logObject.ChildLogObjects;
                childObjects.AddRange(logObjects.Select(i => i.LogChange).Where(i => !childObjects.Contains(i)));
            }
        };
        var analysisData = new LoggingObjectData(properties, childObjects, analysis);
        customizer.LoggingObject(analysisData);

        logObjects = analysisData.ChildObjects.Select(i => logObjects.FirstOrDefault(o => o.LogChange == i) ?? GetLogObject(i))
            .Where(i => i != null).ToArray();

        if (logObjects.Length == 0)
        {
            return null;
        }

        return new LogObject { LogChange = logChange, ChildLogObjects = logObjects, IsList = true };
    }

    /// <summary>
    /// Deleted items come from the editable list's deleted list, when the list is one. Live items
    /// are taken only when dirty, except in a FreeCollection list, where every item is taken so the
    /// merged entry covers the whole list. FreeCollectionDirtyOnly lists follow the dirty rule.
    /// </summary>
    private LogObject GetLogObjectCore(ILogChange logChange, IList list)
    {
        var isFree = logChange.LogType == LogType.FreeCollection;
        IEnumerable<LogObject> deleted = list is not IEditableBusinessObjectList businessObjectList
            ? [] : businessObjectList.GetDeletedList().OfType<ILogChange>().Select(GetLogObject).Where(i => i != null);
        var normal = list.OfType<ILogChange>().Where(i => 
            (i is ITrackStatus trackStatus && trackStatus.IsDirty) || isFree)
                .Select(GetLogObject).Where(i => i != null);
        // LogObject has no equality override, so Union removes only repeated instances. Each node
        // here is built fresh, so in practice this concatenates the lists, deleted items first.
        var logObjects = deleted.Union(normal).ToArray();

        if (logObjects.Length == 0)
        {
            return null;
        }

        return new LogObject { LogChange = logChange, ChildLogObjects = logObjects, IsList = true };
    }
    #endregion
}

/// <summary>
/// One pending history entry: the object key, the property code, and either a value or, when
/// UseValueProvider is set, no value. Only Value can be changed after creation.
/// </summary>
public sealed class ObjectPropertyValueQueue
{
    public int IDObject { get; private set; }
    public string ObjectPropertyCode { get; private set; }
    public object Value { get; set; }
    public bool UseValueProvider { get; private set; }

    public static ObjectPropertyValueQueue New(int idObject, string objectPropertyCode, object value, bool useValueProvider)
    {
        return new() { IDObject = idObject, ObjectPropertyCode = objectPropertyCode, Value = value, UseValueProvider = useValueProvider };
    }
}
