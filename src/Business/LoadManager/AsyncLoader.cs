using JalreZa.Business.FieldManager;
using JalreZa.Transport.Client;
using System;
using System.Collections.Generic;

namespace JalreZa.Business.LoadManager
{
    /// <summary>
    /// Loads an asynchronous value into a PropertyInfo.
    /// </summary>
    internal sealed class AsyncLoader<T> : IAsyncLoader
    {
        public IPropertyInfo Property => _property;

        private readonly IPropertyInfo _property;

        /// <summary>
        /// Creates an instance of the class.
        /// </summary>
        /// <param name="property">Property being loaded.</param>
        /// <param name="factory">Factory method.</param>
        /// <param name="parameters">Factory parameters</param>
        public AsyncLoader(IPropertyInfo property, Delegate factory, params object[] parameters)
        {
            _property = property;
            _factory = factory;
            _parameters = parameters;
        }

        private readonly Delegate _factory;
        private readonly object[] _parameters;

        /// <summary>
        /// Performs the async load operation.
        /// </summary>
        /// <param name="callback">Delegate to invoke with results.</param>
        public void Load(Action<IAsyncLoader, IDataPortalResult> callback)
        {
            // The parameters are copied into a new list so the stored array is never modified
            // across repeated loads.
            var parameters = new List<object>();
            parameters.AddRange(_parameters);
            EventHandler<DataPortalResult<T>> handler = (sender, result) =>
            {
                callback(this, result);
            };

            // The result handler is inserted first, so the factory's first parameter must accept
            // it, followed by the stored parameters in order.
            parameters.Insert(0, handler);
            _factory.DynamicInvoke(parameters.ToArray());
        }
    }
}
