/*
 * Decides which exception a client sees for a server failure, and reports failures that no handler
 * claims. An AvalancheException is taken as it is, and reported first when its ReportMode is
 * Always. Any other exception is offered to the registered IExceptionHandler instances in turn; if
 * none claims it, it goes to the IExceptionReporter. Whatever is chosen is then wrapped in a new
 * AvalancheException.
 */
using JalreZa.ExceptionReporting;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace JalreZa.Transport.Server
{
    public sealed class DefaultExceptionHandler
    {
        IExceptionHandler[] _exceptionHandlers;
        IExceptionReporter _exceptionReporter;

        public DefaultExceptionHandler(IServiceProvider serviceProvider)
        {
            // Handlers are captured once, in the order the provider returns them, and that order
            // decides which handler wins.
            _exceptionHandlers = serviceProvider.GetServices<IExceptionHandler>().ToArray();
            _exceptionReporter = serviceProvider.GetService<IExceptionReporter>();
        }

        public bool HandleException(System.Exception exception, out AvalancheException clientException)
        {
            bool handled = HandleAvalancheException(exception, out clientException);

            if (!handled)
            {
                foreach (IExceptionHandler handler in _exceptionHandlers)
                {
                    // The first handler that returns true wins. If none does, clientException
                    // holds whatever the last handler assigned (null when there are no handlers),
                    // and that value, or the original exception when it is null, is what gets
                    // wrapped.
                    if (handler.HandleException(exception, out clientException))
                    { handled = true; break; }
                }
            }
            if (!handled)
            {
                ReportException(exception);
            }
            clientException = new AvalancheException(clientException ?? exception);
            // Always true, so callers cannot use the result to tell whether the exception was
            // handled.
            return true;
        }


        bool HandleAvalancheException(System.Exception exception, out AvalancheException clientException)
        {
            JalreZa.AvalancheException avalancheException = exception as JalreZa.AvalancheException;
            if (avalancheException != null && avalancheException.ReportMode == ExceptionReportMode.Always)
                ReportException(avalancheException);
            // Sets the out value and returns whether the cast succeeded in one step; a
            // non-Avalanche exception gives null and false.
            return (clientException = avalancheException) != null;
        }

        void ReportException(System.Exception exception)
        {
            // Reads ApplicationContext.User.Identity, so a user must be set when an exception is
            // reported.
            ExceptionReport report = ExceptionReport.Get(ExceptionInfo.Get(exception),
                IdentityInfo.Get(ApplicationContext.User.Identity),
                FormInfo.Empty(),
                ApplicationInfo.Empty());
            _exceptionReporter.Report(report);
        }
    }
}
