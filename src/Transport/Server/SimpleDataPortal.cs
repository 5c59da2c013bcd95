/*
 * Runs each data portal operation on the server against a business object that implements
 * IDataPortalTarget, surrounding the data call with notifications. Each operation follows the same
 * order. It obtains the target (a new instance from MethodCaller.CreateInstance for Create, Fetch
 * and Delete, or the passed object for Execute and Update) and calls the target's OnInvoke, then
 * the registered services' OnInvoke. It performs the data call, then runs OnInvokeComplete on the
 * target and then on the services. On failure, the target and services receive OnException, and
 * the error is mapped and rethrown inside a DataPortalException. The class keeps no fields, so
 * each call's state lives in locals.
 */
using JalreZa.Business;
using System;
using System.Security.Principal;
using System.Security.Permissions;
using JalreZa.Reflection;
using JalreZa.Properties;
using JalreZa.Services;

namespace JalreZa.Transport.Server
{
    /// <summary>
    /// The server-side DataPortal for business objects that
    /// provides access to the data store (such as a database).
    /// This class is thread safe and reentrant.
    /// </summary>
    public sealed class SimpleDataPortal : IDataPortalServer
    {
        /// <summary>
        /// Called by the client-side DataPortal to create a new
        /// business object.
        /// </summary>
        /// <param name="objectType">Type of business object to create.</param>
        /// <param name="criteria">Criteria object describing business object.</param>
        /// <param name="context">DataPortalContext object passed to the server.</param>
        /// <returns>Populated business object.</returns>
        public DataPortalResult Create(System.Type objectType, object criteria, DataPortalContext context)
        {
            // Starts as null, so if CreateInstance throws, the catch still builds a result, which
            // then holds null.
            object obj = null;
            IDataPortalTarget dataPortalTarget = null;
            // This single args instance goes to every notification, OnException included, so the
            // target and all services see the same context, type and operation.
            DataPortalEventArgs args = new DataPortalEventArgs(context, objectType, DataPortalOperation.Create);
            var services = ServiceProvider.GetServices<IDataPortalTargetService>();
            try
            {
                obj = MethodCaller.CreateInstance(objectType);
                // A type that lacks IDataPortalTarget throws here inside the try, so it goes
                // through the same OnException and DataPortalException path as a data failure,
                // with dataPortalTarget still null.
                dataPortalTarget = obj as IDataPortalTarget ?? throw new NotImplementedException("IDataPortalTarget " + Resources.NotImplemented);

                // The target is notified before the services, and the same order holds on
                // completion; a throw from either skips the data call and jumps to the catch.
                dataPortalTarget.OnInvoke(args);
               

                services.OnInvoke(dataPortalTarget, args);
                

                // Criteria are passed through exactly as the client sent them.
                dataPortalTarget.Create(criteria);
                dataPortalTarget.OnInvokeComplete(args);

                services.OnInvokeComplete(dataPortalTarget, args);
                
                // The result wraps the same instance that was created and filled here.
                return new DataPortalResult(obj);
            }
            catch (Exception ex)
            {
                // Exceptions raised by the notifications are swallowed, so the original ex, not a
                // handler's error, is what gets mapped and thrown.
                try
                {
                    if (dataPortalTarget != null)
                    {
                        dataPortalTarget.OnException(args, ex);
                    }
                    // dataPortalTarget is null here when creation or the cast failed, so services
                    // receive a null target in that case.
                    services.OnException(dataPortalTarget, args, ex);

                    
                }
                catch { }
                Exception clientException;
                HandleException(ex, out clientException);
                // The result carries obj even on failure, which may be a partly filled instance or
                // null; the outer DataPortal rethrows this DataPortalException unchanged rather
                // than wrapping it again.
                throw new DataPortalException("DataPortal.Create " + Resources.FailedOnServer, clientException, new DataPortalResult(obj));
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to retrieve an
        /// existing business object.
        /// </summary>
        public DataPortalResult Fetch(Type objectType, object criteria, DataPortalContext context)
        {
            // Follows the same sequence as Create; only the data call differs.
            object obj = null;
            IDataPortalTarget dataPortalTarget = null;
            DataPortalEventArgs args = new DataPortalEventArgs(context, objectType, DataPortalOperation.Fetch);
            var services = ServiceProvider.GetServices<IDataPortalTargetService>();
            try
            {
                obj = MethodCaller.CreateInstance(objectType);
                dataPortalTarget = obj as IDataPortalTarget ?? throw new NotImplementedException("IDataPortalTarget " + Resources.NotImplemented);

                dataPortalTarget.OnInvoke(args);
            

                services.OnInvoke(dataPortalTarget, args);
                

                // Fetch runs on the newly constructed instance, so the object returned is the one
                // populated by this call.
                dataPortalTarget.Fetch(criteria);
                dataPortalTarget.OnInvokeComplete(args);
                

                services.OnInvokeComplete(dataPortalTarget, args);
                
                return new DataPortalResult(obj);
            }
            catch (Exception ex)
            {
                try
                {
                    if (dataPortalTarget != null)
                    {
                        dataPortalTarget.OnException(args, ex);
                    }
                    // As in Create, services may receive a null target when construction or the
                    // cast failed.
                    services.OnException(dataPortalTarget, args, ex);

                }
                catch { }
                Exception clientException;
                HandleException(ex, out clientException);
                // The possibly partly fetched instance travels back to the client inside the
                // exception's result.
                throw new DataPortalException("DataPortal.Fetch " + Resources.FailedOnServer, clientException,
                    new DataPortalResult(obj));
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to execute
        /// a command.
        /// </summary>
        public DataPortalResult Execute(object obj, object criteria, DataPortalContext context)
        {
            // obj must be non-null: GetType runs before the try, so a null argument surfaces as a
            // NullReferenceException rather than a DataPortalException.
            Type objectType = obj.GetType();
            IDataPortalTarget dataPortalTarget = obj as IDataPortalTarget;
            DataPortalEventArgs args = new DataPortalEventArgs(context, objectType, DataPortalOperation.Execute);
            var services = ServiceProvider.GetServices<IDataPortalTargetService>();
            try
            {
                // No instance is created; the client-supplied object itself is the target and is
                // also the object returned.
                dataPortalTarget = obj as IDataPortalTarget ?? throw new NotImplementedException("IDataPortalTarget " + Resources.NotImplemented);
                dataPortalTarget.OnInvoke(args);

                services.OnInvoke(dataPortalTarget, args);

                // Unlike the command path in Update, criteria here come from the caller.
                dataPortalTarget.Execute(criteria);
                dataPortalTarget.OnInvokeComplete(args);

                services.OnInvokeComplete(dataPortalTarget, args);
                
                return new DataPortalResult(obj);
            }
            catch (Exception ex)
            {
                try
                {
                    if (dataPortalTarget != null)
                    {
                        dataPortalTarget.OnException(args, ex);
                    }
                    services.OnException(dataPortalTarget, args, ex);
                }
                catch { }
                Exception clientException;
                HandleException(ex, out clientException);
                // The command object is returned in the failure result whatever state it reached.
                throw new DataPortalException("DataPortal.Execute " + Resources.FailedOnServer, clientException,
                    new DataPortalResult(obj));
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to update a
        /// business object.
        /// </summary>
        public DataPortalResult Update(object obj, DataPortalContext context)
        {
            // Command objects are reported to the target and services as Execute, and everything
            // else as Update; a command object therefore gets an args with
            // DataPortalOperation.Execute.
            DataPortalOperation operation = 
                (obj is ICommandObject) ? 
                DataPortalOperation.Execute : 
                DataPortalOperation.Update;
            Type objectType = obj.GetType();
            IDataPortalTarget dataPortalTarget = obj as IDataPortalTarget;
            DataPortalEventArgs args = new DataPortalEventArgs(context, objectType, operation);

            var services = ServiceProvider.GetServices<IDataPortalTargetService>();
            try
            {
                dataPortalTarget = obj as IDataPortalTarget ?? throw new NotImplementedException("IDataPortalTarget " + Resources.NotImplemented);

                dataPortalTarget.OnInvoke(args);
                

                services.OnInvoke(dataPortalTarget, args);
                

                // With IsDeleted true and IsNew false, DeleteSelf runs. With IsDeleted true and
                // IsNew true, there is no data call, yet the completion notifications still run
                // and the result is still returned. With IsDeleted false, Update runs. This check
                // comes first, so an object that is both editable and a command takes this branch,
                // even though args reports Execute.
                if (obj is IEditableBusinessObject editObj)
                {
                    if (editObj.IsDeleted)
                    {
                        if (!editObj.IsNew)
                            dataPortalTarget.DeleteSelf();
                    }
                    else
                    {
                        dataPortalTarget.Update();
                    }
                }
                else if (obj is ICommandObject)
                {
                    // Commands that reach Update are executed with null criteria.
                    dataPortalTarget.Execute(null);
                }
                else
                {
                    // Objects that are neither editable nor commands fall back to a plain Update.
                    dataPortalTarget.Update();
                }

                dataPortalTarget.OnInvokeComplete(args);

                services.OnInvokeComplete(dataPortalTarget, args);

                return new DataPortalResult(obj);
            }
            catch (Exception ex)
            {
                try
                {
                    if (dataPortalTarget != null)
                    {
                        dataPortalTarget.OnException(args, ex);
                    }
                    services.OnException(dataPortalTarget, args, ex);
                }
                catch { }
                Exception clientException;
                HandleException(ex, out clientException);
                // The failure result holds the object as passed in, with whatever changes the
                // target made before the error.
                throw new DataPortalException("DataPortal.Update " + Resources.FailedOnServer, clientException,
                    new DataPortalResult(obj));
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to delete a 
        /// business object.
        /// </summary>
        public DataPortalResult Delete(Type objectType, object criteria, DataPortalContext context)
        {
            IDataPortalTarget dataPortalTarget = null;
            DataPortalEventArgs args = new DataPortalEventArgs(context, objectType, DataPortalOperation.Delete);
            var services = ServiceProvider.GetServices<IDataPortalTargetService>();
            try
            {
                // The created instance is held only as the target and never returned; the delete
                // works from criteria alone.
                dataPortalTarget = MethodCaller.CreateInstance(objectType) as IDataPortalTarget ?? throw new NotImplementedException("IDataPortalTarget " + Resources.NotImplemented);

                dataPortalTarget.OnInvoke(args);
                

                services.OnInvoke(dataPortalTarget, args);
                

                dataPortalTarget.Delete(criteria);

                dataPortalTarget.OnInvokeComplete(args);

                services.OnInvokeComplete(dataPortalTarget, args);
                
                // An empty result: a delete returns no object, on success or on failure.
                return new DataPortalResult();
            }
            catch (Exception ex)
            {
                try
                {
                    if (dataPortalTarget != null)
                    {
                        dataPortalTarget.OnException(args, ex);
                    }
                    // The target is null here if creation or the cast failed.
                    services.OnException(dataPortalTarget, args, ex);
                }
                catch { }
                Exception clientException;
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Delete " + Resources.FailedOnServer, clientException,
                    new DataPortalResult());
            }
        }

        /// <summary>
        /// Maps a server exception to what the client receives.
        /// DefaultExceptionHandler.HandleException always returns true, so the original exception
        /// passes through unwrapped only when no DefaultExceptionHandler is registered.
        /// </summary>
        private static void HandleException(Exception exception, out Exception clientException)
        {
            DefaultExceptionHandler selector = Services.ServiceProvider.GetService<DefaultExceptionHandler>();

            if (selector != null && selector.HandleException(exception, out AvalancheException avalancheException))
            {
                clientException = avalancheException;
            }
            else
            {
                clientException = exception;
            }
        }
    }
}
