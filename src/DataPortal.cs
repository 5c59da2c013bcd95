using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using JalreZa.Extensions;
using JalreZa.Security;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using JalreZa.Transport.Server;

namespace JalreZa
{
    /// <summary>
    /// Client side of the data portal. Each call goes to the portal named by the
    /// "DataPortalProxy" setting of the type's key: "Local" runs the server data portal in this
    /// process, any other value names an IDataPortalProxy type.
    /// </summary>
    public static class DataPortal
    {
        /// <summary>
        /// Raised after every call, with the exception when the call failed.
        /// </summary>
        public static event Action<DataPortalEventArgs> DataPortalInvokeComplete;

        public static T Fetch<T>(object criteria)
        {
            return (T)Invoke(typeof(T), DataPortalOperation.Fetch, (portal, context) => portal.Fetch(typeof(T), criteria, context));
        }

        public static async Task<T> FetchAsync<T>(object criteria)
        {
            return (T)await InvokeAsync(typeof(T), DataPortalOperation.Fetch, (portal, context) =>
                portal is IAsyncDataPortalProxy proxy ? proxy.FetchAsync(typeof(T), criteria, context) : Task.FromResult(portal.Fetch(typeof(T), criteria, context)));
        }

        public static T Update<T>(T obj)
        {
            return (T)Invoke(obj.GetType(), DataPortalOperation.Update, (portal, context) => portal.Update(CloneForLocalUpdate(portal, obj), context));
        }

        public static async Task<T> UpdateAsync<T>(T obj)
        {
            return (T)await InvokeAsync(obj.GetType(), DataPortalOperation.Update, (portal, context) =>
                portal is IAsyncDataPortalProxy proxy ? proxy.UpdateAsync(obj, context) : Task.FromResult(portal.Update(CloneForLocalUpdate(portal, obj), context)));
        }

        /// <summary>
        /// Updates the object and calls back with the saved object, or with the error that stopped
        /// the update.
        /// </summary>
        public static void BeginUpdate<T>(object obj, EventHandler<DataPortalResult<T>> callback)
        {
            UpdateAsync((T)obj).ContinueWith(t =>
                callback(obj, t.Status == TaskStatus.RanToCompletion
                    ? new DataPortalResult<T>(t.Result, null, null)
                    : new DataPortalResult<T>(default(T), t.Exception?.UnwrapAggregateException() ?? new TaskCanceledException(t), null)),
                CancellationToken.None, TaskContinuationOptions.None, Threading.Async.SynchronizationContextTaskScheduler ?? TaskScheduler.Default).HandleException();
        }

        public static T Execute<T>(T command)
        {
            return (T)Invoke(command.GetType(), DataPortalOperation.Execute, (portal, context) => portal.Execute(command, null, context));
        }

        public static async Task<T> ExecuteAsync<T>(T command)
        {
            return (T)await InvokeAsync(command.GetType(), DataPortalOperation.Execute, (portal, context) =>
                portal is IAsyncDataPortalProxy proxy ? proxy.ExecuteAsync(command, null, context) : Task.FromResult(portal.Execute(command, null, context)));
        }

        private static object Invoke(Type objectType, DataPortalOperation operation, Func<IDataPortalServer, DataPortalContext, Transport.Server.DataPortalResult> call)
        {
            var portal = GetPortal(objectType, operation);
            var context = GetContext(portal);
            Exception error = null;
            try
            {
                return call(portal, context).ReturnObject;
            }
            catch (Exception ex)
            {
                // A proxy that blocks on its async form wraps the failure; the caller gets the
                // exception itself.
                error = ex.UnwrapAggregateException();
                ExceptionDispatchInfo.Capture(error).Throw();
                throw;
            }
            finally
            {
                DataPortalInvokeComplete?.Invoke(new DataPortalEventArgs(context, objectType, operation, error));
            }
        }

        private static async Task<object> InvokeAsync(Type objectType, DataPortalOperation operation, Func<IDataPortalServer, DataPortalContext, Task<Transport.Server.DataPortalResult>> call)
        {
            var portal = GetPortal(objectType, operation);
            var context = GetContext(portal);
            Exception error = null;
            try
            {
                return (await call(portal, context)).ReturnObject;
            }
            catch (Exception ex)
            {
                error = ex;
                throw;
            }
            finally
            {
                DataPortalInvokeComplete?.Invoke(new DataPortalEventArgs(context, objectType, operation, error));
            }
        }

        /// <summary>
        /// A [RunLocal] operation, and any call made while already on the server, stays in this
        /// process.
        /// </summary>
        private static IDataPortalServer GetPortal(Type objectType, DataPortalOperation operation)
        {
            var methodInfo = DataPortalMethodCache.GetMethodInfo(objectType, operation);
            var proxyTypeName = ApplicationContext.DataPortalProxy[methodInfo.DataPortalKey];
            if (methodInfo.IsRunLocal
                || ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server
                || proxyTypeName == "Local")
                return new Transport.Server.DataPortal();

            var proxyType = Type.GetType(proxyTypeName) ?? TypeFactory.GetType(proxyTypeName)
                ?? throw new InvalidOperationException("DataPortalProxy " + proxyTypeName + " not found.");
            var proxy = (IDataPortalProxy)Activator.CreateInstance(proxyType);
            proxy.DataPortalKey = methodInfo.DataPortalKey;
            return proxy;
        }

        /// <summary>
        /// The user travels with the call unless Windows authentication or the
        /// "DataPortalContextPrincipal" setting "None" says the server takes none.
        /// </summary>
        private static DataPortalContext GetContext(IDataPortalServer portal)
        {
            var principal = ApplicationContext.AuthenticationType == "Windows" || ApplicationContext.DataPortalContextPrincipal[string.Empty] == "None"
                ? null
                : ApplicationContext.User;
            return new DataPortalContext(principal, portal is IDataPortalProxy proxy && proxy.IsServerRemote);
        }

        /// <summary>
        /// With "AutoCloneOnUpdate", an update in this process works on a clone, so a failed
        /// update leaves the caller's object as it was.
        /// </summary>
        private static object CloneForLocalUpdate(IDataPortalServer portal, object obj)
        {
            return !(portal is IDataPortalProxy) && ApplicationContext.AutoCloneOnUpdate && obj is ICloneable cloneable ? cloneable.Clone() : obj;
        }
    }
}
