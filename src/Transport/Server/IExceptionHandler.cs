using System;
using System.Security.Principal;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;
using JalreZa;

namespace JalreZa.Transport.Server
{
    public interface IExceptionHandler
    {
        /// <summary>
        /// Same name as JalreZa.IExceptionHandler, but this one also outputs an
        /// AvalancheException.
        /// </summary>
        bool HandleException(Exception exception, out AvalancheException clientException);
    }
}
