using JalreZa.Business.FieldManager;
using JalreZa.Transport.Client;
using System;
using System.Threading.Tasks;

namespace JalreZa.Business.LoadManager
{
    /// <summary>
    /// Carries the outcome of a task-based load to the callback. UserState is never set here.
    /// </summary>
    internal class TaskDataPortalResult : IDataPortalResult
    {
        /// <summary>
        /// Gets a reference to the business object.
        /// </summary>
        public object Object { get; internal set; }

        /// <summary>
        /// Gets any error that occurred during the operation.
        /// </summary>
        public Exception Error { get; internal set; }

        /// <summary>
        /// Gets a reference to user state data originally provided
        /// when the operation was invoked.
        /// </summary>
        public object UserState { get; internal set; }
    }

    /// <summary>
    /// Loads an asynchronous value into a PropertyInfo using TPL.
    /// </summary>
    internal class TaskLoader<T> : IAsyncLoader
    {
        public IPropertyInfo Property { get; private set; }

        private readonly Func<Task<T>> _loader;

        /// <summary>
        /// Creates an instance of the class.
        /// </summary>
        /// <param name="property">Property being loaded.</param>
        /// <param name="loader">Factory method.</param>
        public TaskLoader(IPropertyInfo property, Func<Task<T>> loader)
        {
            Property = property;
            _loader = loader;
        }

        /// <summary>
        /// Performs the async load operation.
        /// </summary>
        /// <param name="callback">Delegate to invoke with results.</param>
        public async void Load(Action<IAsyncLoader, IDataPortalResult> callback)
        {
            // Exceptions from the loader are captured into the result so the callback always runs.
            // Because the method is async void, an exception thrown by the callback itself is not
            // returned to the caller.
            TaskDataPortalResult result;
            try
            {
                T taskResult = await _loader();
                result = new TaskDataPortalResult() { Error = null, Object = taskResult };
            }
            catch (Exception ex)
            {
                result = new TaskDataPortalResult() { Error = ex, Object = null };
            }
            // This runs after the await and may run on a different thread when no synchronization
            // context is present.
            callback(this, result);
        }
    }
}
