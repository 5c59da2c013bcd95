/*
 * Receives the session identity once authentication has happened.
 */
using JalreZa.Security;

namespace JalreZa.Security
{
    public interface IPostAuthenticator
    {
        void PostAuthenticate(ISessionIdentity sessionIdentity);
    }
}
