/*
 * Carries a command's object and criteria, plus the inherited context, through mobile
 * serialization. Unlike the create, fetch and delete requests, it sends an object instance rather
 * than a type. Both values are stored as they are and read back under the ISerializable type,
 * after the base class has handled the context.
 */
using System;
using JalreZa.Serialization;

namespace JalreZa.Transport.Hosts.MobileChannel;

[Serializable()]
public sealed class ExecuteRequest : RequestBase
{
    private static readonly Type _iSerializableType = typeof(System.Runtime.Serialization.ISerializable);


    private ExecuteRequest(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    /// <summary>
    /// Holds the command object itself; SimpleDataPortal.Execute uses it directly as the target and
    /// returns it.
    /// </summary>
    private object _object;
    private object _criteria;

    public object Object
    {
        get { return _object; }
        set { _object = value; }
    }

    public object Criteria
    {
        get { return _criteria; }
        set { _criteria = value; }
    }

    public ExecuteRequest(object obj, object criteria, DataPortalContext context) : base(context)
    {
        _object = obj;
        _criteria = criteria;
    }

    protected override void OnGetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnGetState(info);
        info.AddValue("_object", _object);
        info.AddValue("_criteria", _criteria);
    }

    protected override void OnSetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnSetState(info);
        var set = info.GetNameSet();
        // Each field is restored only if its name is present, so state that lacks one leaves that
        // field null.
        if (set.Contains("_object"))
            _object = info.GetValue("_object", _iSerializableType);

        if (set.Contains("_criteria"))
            _criteria = info.GetValue("_criteria", _iSerializableType);
    }
}
