/*
 * Carries the business object to be updated, plus the inherited context, through mobile
 * serialization; it has no criteria. The private constructor lets the serializer rebuild an
 * instance. OnSetState then restores the object only if the state holds an _object entry.
 */
using System;
using JalreZa.Serialization;

namespace JalreZa.Transport.Hosts.MobileChannel;
[Serializable()]
public sealed class UpdateRequest : RequestBase
{
    private static readonly Type _iSerializableType = typeof(System.Runtime.Serialization.ISerializable);

    private object _object;

    public object Object
    {
        get { return _object; }
        set { _object = value; }
    }

    public UpdateRequest(object obj, DataPortalContext context) : base(context)
    {
        _object = obj;
    }

    protected override void OnGetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnGetState(info);
        // The object is written as it is; when _object is absent on restore, the field stays null.
        info.AddValue("_object", _object);
    }

    private UpdateRequest(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }

    protected override void OnSetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnSetState(info);
        if (info.GetNameSet().Contains("_object"))
            _object = info.GetValue("_object", _iSerializableType);
    }
}
