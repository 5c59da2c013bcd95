/*
 * Ties change logging to data portal calls: before an Update or Execute on an ILogChange target
 * the logger starts tracking it, on completion the object is logged, and on exception it is
 * removed from the logger; other targets are ignored.
 */
using JalreZa.Transport;
using JalreZa.Transport.Server;
using System;
using System.Collections.Generic;

namespace JalreZa.Business.ObjectLogging
{
    public sealed class ObjectHistoryInvoker : IDataPortalTargetService
    {
        private readonly IChangeLogger _changeLogger;
        public ObjectHistoryInvoker(IChangeLogger changeLogger)
        {
            _changeLogger = changeLogger;
        }

        public void OnException(object target, DataPortalEventArgs e, Exception ex)
        {
            if (target is ILogChange obj)
                _changeLogger.Remove(obj);            
        }

        public void OnInvoke(object target, DataPortalEventArgs e)
        {
            if (target is ILogChange obj)
            {
                if (e.Operation == DataPortalOperation.Execute || e.Operation == DataPortalOperation.Update)
                    _changeLogger.Track(obj);
            }
        }

        public void OnInvokeComplete(object target, DataPortalEventArgs e)
        {
            // Log is called after any completed operation, not only those that started tracking.
            if (target is ILogChange obj)
                _changeLogger.Log(obj);
        }
    }
}
