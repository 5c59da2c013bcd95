/*
 * Persistable object with managed properties and status tracking; MarkOld is its only own member.
 */
using JalreZa.Business;

namespace JalreZa.Data
{
    public interface IPersistableObject : IManagedProperties, IPersistable, IBusinessObject, ITrackStatus, INotifyBusy
    {
        void MarkOld();
    }
}
