using JalreZa.Services;
using JalreZa.Security;
using System;
using System.Globalization;
using System.Security;
using System.Security.Principal;
using System.Threading;
using JalreZa.ExceptionReporting;
using JalreZa.Properties;

namespace JalreZa.Transport.Server
{
    /// <summary>
    /// Server-side DataPortal host control.
    /// </summary>
    /// <remarks>
    /// This object is thread safe and reentrant.
    /// </remarks>
    public sealed class DataPortal : IDataPortalServer
    {
        #region DataPortal.IDataPortalServer

        /// <summary>
        /// Invoked by the client-side DataPortal to create a new
        /// business object.
        /// </summary>
        /// <param name="objectType">Type of business object to create.</param>
        /// <param name="criteria">Criteria object describing business object.</param>
        /// <param name="context">DataPortalContext object passed to the server.</param>
        /// <returns>Populated business object.</returns>
        public DataPortalResult Create(Type objectType, object criteria, DataPortalContext context)
        {
            try
            {
                // Inside the try, so a SecurityException or culture error from SetContext is
                // wrapped like any other failure.
                SetContext(context);
                // A fresh SimpleDataPortal per call; it has no fields, so nothing is shared
                // between requests.
                SimpleDataPortal portal = new SimpleDataPortal();
                return portal.Create(objectType, criteria, context);
            }
            catch (DataPortalException)
            {
                // SimpleDataPortal already wraps its failures in DataPortalException after running
                // the exception handler, so it is rethrown as is to avoid handling and wrapping
                // twice.
                throw;
            }
            catch (Exception ex)
            {
                Exception clientException;
                // Other failures, such as ones raised in SetContext, go through the registered
                // handler here and are wrapped with an empty result.
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Create " + Resources.FailedOnServer, clientException, new DataPortalResult());
            }
            finally
            {
                // Runs even when SetContext threw partway, so a user set for this call is still
                // cleared.
                ClearContext(context);
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to retrieve an
        /// existing business object.
        /// </summary>
        public DataPortalResult Fetch(Type objectType, object criteria, DataPortalContext context)
        {
            try
            {
                // Same order as Create: context first, then the operation, with ClearContext in
                // finally.
                SetContext(context);
                SimpleDataPortal portal = new SimpleDataPortal();
                return portal.Fetch(objectType, criteria, context);
            }
            catch (DataPortalException)
            {
                // Already handled and wrapped by SimpleDataPortal; rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Exception clientException;
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Fetch " + Resources.FailedOnServer, clientException, new DataPortalResult());
            }
            finally
            {
                ClearContext(context);
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to execute
        /// a command.
        /// </summary>
        public DataPortalResult Execute(object obj, object criteria, DataPortalContext context)
        {
            try
            {
                // Same order as Create: context first, then the operation, with ClearContext in
                // finally.
                SetContext(context);
                SimpleDataPortal portal = new SimpleDataPortal();
                return portal.Execute(obj, criteria, context);
            }
            catch (DataPortalException)
            {
                // Already handled and wrapped by SimpleDataPortal; rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Exception clientException;
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Execute " + Resources.FailedOnServer, clientException,
                    new DataPortalResult());
            }
            finally
            {
                ClearContext(context);
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to update a
        /// business object.
        /// </summary>
        public DataPortalResult Update(object obj, DataPortalContext context)
        {
            try
            {
                // Same order as Create: context first, then the operation, with ClearContext in
                // finally.
                SetContext(context);
                SimpleDataPortal portal = new SimpleDataPortal();
                return portal.Update(obj, context);
            }
            catch (DataPortalException)
            {
                // Already handled and wrapped by SimpleDataPortal; rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Exception clientException;
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Update " + Resources.FailedOnServer, clientException,
                    new DataPortalResult());
            }
            finally
            {
                ClearContext(context);
            }
        }

        /// <summary>
        /// Called by the client-side DataPortal to delete a 
        /// business object.
        /// </summary>
        public DataPortalResult Delete(Type objectType, object criteria, DataPortalContext context)
        {
            try
            {
                // Same order as Create: context first, then the operation, with ClearContext in
                // finally.
                SetContext(context);
                SimpleDataPortal portal = new SimpleDataPortal();
                return portal.Delete(objectType, criteria, context);
            }
            catch (DataPortalException)
            {
                // Already handled and wrapped by SimpleDataPortal; rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                Exception clientException;
                HandleException(ex, out clientException);
                throw new DataPortalException("DataPortal.Delete " + Resources.FailedOnServer, clientException, 
                    new DataPortalResult());
            }
            finally
            {
                ClearContext(context);
            }
        }

        /// <summary>
        /// This method is called on the server at the start of each
        /// server-side data portal operation to allow the host to 
        /// establish any server-side context needed for the operation.
        /// </summary>
        /// <param name="context">
        /// DataPortalContext object passed to the server.
        /// </param>
        private void SetContext(DataPortalContext context)
        {
            //only do this if the context isn't local,
            //because if it is local then we're already on the client
            //and don't want to stomp on the user's existing context
            //values
            if (context.IsRemotePortal)
            {
                //mark the app as running on the server
                ApplicationContext.SetExecutionLocation(ApplicationContext.ExecutionLocations.Server);

                //set the culture to that of the client
                Thread.CurrentThread.CurrentCulture = new CultureInfo(context.ClientCulture);
                // The CultureInfo constructor throws for a null or unknown culture name, and that
                // error reaches the caller's catch.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(context.ClientUICulture);
                // Applied to Resources too, so messages such as FailedOnServer built in the catch
                // use the client's UI culture.
                Resources.Culture = new CultureInfo(context.ClientUICulture);

                //make sure the current principal is set properly
                if (ApplicationContext.AuthenticationType == "Windows")
                {
                    // Under Windows authentication the client may send no principal; the identity
                    // comes from the domain's WindowsPrincipal policy instead.
                    if (context.Principal == null)
                    {
                        //no user
                        AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
                    }
                    else
                    {
                        throw new SecurityException(Resources.NoPrincipalAllowedException);
                    }
                }
                else
                {
                    // With the "None" setting no user is set, and a principal sent by the client
                    // is refused.
                    if (ApplicationContext.DataPortalContextPrincipal[string.Empty] == "None")
                    {
                        if (context.Principal != null)
                        {
                            throw new SecurityException(Resources.NoPrincipalAllowedException);
                        }
                    }
                    else if (context.Principal != null)
                    {
                        // Only an object derived from Principal becomes the user; any other type
                        // is refused and its ToString is added to the message.
                        if (context.Principal is Principal)
                        {
                            ApplicationContext.User = context.Principal;
                        }
                        else
                        {
                            throw new SecurityException(Resources.BusinessPrincipalException + 
                                " " + context.Principal.ToString());
                        }
                    }
                    else
                    {
                        // Outside the "None" setting a principal is required, so a null one is
                        // refused.
                        throw new SecurityException(Resources.BusinessPrincipalException + " Nothing");
                    }
                }
            }
        }

        /// <summary>
        /// This method is called on the server at the end of
        /// each server-side data portal operation to allow the
        /// host to clear any server-side context used during
        /// the operation.
        /// </summary>
        /// <param name="context">
        /// DataPortalContext object passed to the server.
        /// </param>
        private void ClearContext(DataPortalContext context)
        {
            // Mirrors SetContext: local calls leave context untouched. Only the user is reset; the
            // culture and execution location set in SetContext stay on the thread.
            if (context.IsRemotePortal)
            {
                //clear the security context
                if (ApplicationContext.AuthenticationType != "Windows")
                    ApplicationContext.User = null;
            }
        }

        #endregion

        private static void HandleException(Exception exception, out Exception clientException)
        {

            // The handler is optional; when none is registered the original exception goes to the
            // client unchanged.
            DefaultExceptionHandler selector = Services.ServiceProvider.GetService<DefaultExceptionHandler>();

            // DefaultExceptionHandler.HandleException always returns true, so with it registered
            // the client always receives an AvalancheException.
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
