/*
 * Fans each data portal notification out to every IDataPortalTargetService in enumeration order,
 * passing each one the same target and event arguments. There is no per-service error handling, so
 * a service that throws stops the loop and the remaining services are not called.
 */
using System;
using System.Collections.Generic;

namespace JalreZa.Transport.Server
{
    public static class IDataPortalTargetServiceExtensions
    {
        public static void OnInvoke(this IEnumerable<IDataPortalTargetService> services, object target, DataPortalEventArgs e)
        {
            foreach (var service in services)
            {
                service.OnInvoke(target, e);
            }
        }
        public static void OnInvokeComplete(this IEnumerable<IDataPortalTargetService> services, object target, DataPortalEventArgs e)
        {
            foreach (var service in services)
            {
                service.OnInvokeComplete(target, e);
            }
        }
        public static void OnException(this IEnumerable<IDataPortalTargetService> services, object target, DataPortalEventArgs e, Exception ex)
        {
            foreach (var service in services)
            {
                // SimpleDataPortal wraps this call in a catch-all, so a failing service here
                // cannot replace the original error.
                service.OnException(target, e, ex);
            }
        }
    }
}
