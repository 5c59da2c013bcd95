/*
 * Base for the mobile channel request messages. It holds the DataPortalContext that every request
 * carries. Subclasses call base.OnGetState and base.OnSetState first, so the context is written
 * and read before their own fields.
 */
using System;
using System.Security.Permissions;
using JalreZa.Business;

namespace JalreZa.Transport.Hosts.MobileChannel;
[Serializable()]
public abstract class RequestBase : MobileObject
{
    private static readonly Type _dataPortalContextType = typeof(DataPortalContext);


    /// <summary>
    /// Used by the serializer to rebuild an instance; state is then applied through OnSetState.
    /// </summary>
    protected RequestBase(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
    private DataPortalContext _context;

    public DataPortalContext Context
    {
        get { return _context; }
        set { _context = value; }
    }

    public RequestBase(DataPortalContext context) :
        base()
    {
        _context = context;
    }

    protected override void OnGetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnGetState(info);
        info.AddValue("_context", _context);
    }

    protected override void OnSetState(System.Runtime.Serialization.SerializationInfo info)
    {
        base.OnSetState(info);
        // Unlike the subclasses' fields, the context is read without checking the name set, so the
        // standard GetValue throws if the state has no _context entry.
        _context = (DataPortalContext)info.GetValue("_context", _dataPortalContextType);
    }
}
