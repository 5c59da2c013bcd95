/*
 * Saves an object either callback-style through BeginSave or as an awaitable Task<object>.
 */
using JalreZa.Transport.Client;
using System;
using System.Threading.Tasks;

namespace JalreZa.Business
{
    public interface ISavable
    {
        void BeginSave(EventHandler<IDataPortalResult> callback);
        Task<object> SaveAsync();
    }
}
