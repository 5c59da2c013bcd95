/*
 * Extends IIdentity for a session. User and session ids are read-only, while owner, branch and
 * stock ids are settable; custom data is read as string pairs, or by name as T.
 */
using System.Collections.Generic;
using System.Security.Principal;

namespace JalreZa.Security
{
    public interface ISessionIdentity : IIdentity
    {
        int IDUser { get; }
        int IDSession { get; }
        int IDOwner { get; set; }
        int IDBranch { get; set; }
        int IDStock { get; set; }
        bool CanChangeBranch{ get; }
        bool CanChangeStock { get; }
        IEnumerable<KeyValuePair<string, string>> GetCustomData();
        T GetCustomData<T>(string name);
    }
}
