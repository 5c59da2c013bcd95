/*
 * Attaches continuations to tasks. HandleException routes a faulted task's AggregateException to
 * the registered IExceptionHandler on the synchronization-context scheduler. IgnoreExceptions
 * observes a fault so it is not reported as unobserved, then returns the same task.
 */
using JalreZa.Services;
using System.Threading;
using System.Threading.Tasks;
using static JalreZa.Threading.Async;

namespace JalreZa.Extensions
{
    public static class TaskExtensions
    {
        public static void HandleException(this Task task)
        {
            // Returns nothing, so callers can neither await nor chain on the handling.
            task.ContinueWith(t => ServiceProvider.GetService<IExceptionHandler>().HandleException(t.Exception, null), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, SynchronizationContextTaskScheduler);
        }

        public static Task IgnoreExceptions(this Task task)
        {
            // Canceled and completed tasks are excluded, so this runs only for faults, inline on
            // the completing thread.
            task.ContinueWith(c =>
            {
                var _ = c.Exception; // read c.Exception to avoid the exception to be propagated by the TaskScheduler
            }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            return task;
        }
    }
}
