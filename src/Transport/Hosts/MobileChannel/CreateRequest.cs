/*
 * Carries a create call's business object type and criteria, plus the context held by RequestBase,
 * in a form the mobile serializer can capture and restore. OnGetState writes the base state first
 * and then both fields. OnSetState reads them back in the same order, restoring only the names
 * that are present in the state.
 */
using System;
using JalreZa.Serialization;

namespace JalreZa.Transport.Hosts.MobileChannel;

[Serializable()]
public sealed class CreateRequest : RequestBase
{
    /// <summary>
    /// Used as the requested type when reading criteria back, since the concrete criteria type is
    /// not known here.
    /// </summary>
    private static readonly Type _iSerializableType = typeof(System.Runtime.Serialization.ISerializable);


    private CreateRequest(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    private Type _objectType;
    private object _criteria;

    public Type ObjectType
    {
        get { return _objectType; }
        set { _objectType = value; }
    }

    public object Criteria
    {
        get { return _criteria; }
        set { _criteria = value; }
    }

    public CreateRequest(Type objectType, object criteria, DataPortalContext context) : base(context)
    {
        _objectType = objectType;
        _criteria = criteria;
    }

    protected override void OnGetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnGetState(info);
        // The type travels as its assembly-qualified name, so ObjectType must be non-null when
        // state is captured; on restore, Type.GetType returns null if the receiving side cannot
        // resolve that name.
        info.AddValue("_objectType", _objectType.AssemblyQualifiedName);
        info.AddValue("_criteria", _criteria);
    }

    protected override void OnSetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnSetState(info);
        var set = info.GetNameSet();
        if (set.Contains("_objectType"))
            _objectType = System.Type.GetType(info.GetValue<string>("_objectType"));

        if (set.Contains("_criteria"))
            _criteria = info.GetValue("_criteria", _iSerializableType);
    }
}
