using System;

namespace JalreZa.Transport.Client
{
    /// <summary>
    /// Result of an asynchronous data portal call: the object, or the error that stopped it.
    /// </summary>
    public sealed class DataPortalResult<T> : IDataPortalResult
    {
        public DataPortalResult(T obj, Exception error, object userState)
        {
            Object = obj;
            Error = error;
            UserState = userState;
        }

        public T Object { get; private set; }

        public Exception Error { get; private set; }

        public object UserState { get; private set; }

        object IDataPortalResult.Object => Object;
    }
}
