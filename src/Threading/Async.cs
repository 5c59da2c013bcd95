/*
 * Helpers that return already completed tasks, plus settable slots for a task scheduler and a
 * synchronization context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalreZa.Threading
{
    public static class Async
    {
        public static TaskScheduler SynchronizationContextTaskScheduler { get; set; }
        public static SynchronizationContext MainSynchronizationContext { get; set; }

        /// <summary>
        /// Returns a task that has already completed with a null result.
        /// </summary>
        public static Task StartEmpty()
        {
            TaskCompletionSource<object> source = new TaskCompletionSource<object>();
            source.SetResult(null);
            return source.Task;
        }

        /// <summary>
        /// Returns a task that has already faulted; awaiting it rethrows the given exception. A
        /// null exception is rejected.
        /// </summary>
        public static Task StartEmpty(Exception exception)
        {
            if (exception == null)
                throw new ArgumentNullException(nameof(exception));

            TaskCompletionSource<object> source = new TaskCompletionSource<object>();
            source.SetException(exception);
            return source.Task;
        }
    }
}
