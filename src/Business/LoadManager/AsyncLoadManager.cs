using System;
using System.Collections.Generic;
using System.Linq;
using JalreZa.Business.FieldManager;
using JalreZa.Transport.Client;

namespace JalreZa.Business.LoadManager
{
    /// <summary>
    /// Runs asynchronous property loaders for one object and loads each result into the object's
    /// property when it arrives.
    /// </summary>
    internal sealed class AsyncLoadManager
    {
        private readonly IManagedProperties _target;
        private readonly Action _onIsLoadingChanged;
        private readonly Action<IPropertyInfo> _onPropertyLoaded;
        private readonly List<IAsyncLoader> _loading = new List<IAsyncLoader>();

        public AsyncLoadManager(object target, Action onIsLoadingChanged, Action<IPropertyInfo> onPropertyLoaded)
        {
            _target = (IManagedProperties)target;
            _onIsLoadingChanged = onIsLoadingChanged;
            _onPropertyLoaded = onPropertyLoaded;
        }

        public bool IsLoading
        {
            get
            {
                lock (_loading)
                    return _loading.Count > 0;
            }
        }

        public bool IsLoadingProperty(IPropertyInfo propertyInfo)
        {
            lock (_loading)
                return _loading.Any(i => ReferenceEquals(i.Property, propertyInfo));
        }

        /// <summary>
        /// The first running loader turns IsLoading on.
        /// </summary>
        public void BeginLoad(IAsyncLoader loader)
        {
            bool started;
            lock (_loading)
            {
                _loading.Add(loader);
                started = _loading.Count == 1;
            }
            if (started)
                _onIsLoadingChanged();

            loader.Load(LoaderComplete);
        }

        /// <summary>
        /// A failed loader leaves the property as it was. The loader is dropped before the
        /// notifications, so handlers already see it finished.
        /// </summary>
        private void LoaderComplete(IAsyncLoader loader, IDataPortalResult result)
        {
            if (result.Error == null)
                _target.LoadProperty(loader.Property, result.Object);

            bool finished;
            lock (_loading)
            {
                _loading.Remove(loader);
                finished = _loading.Count == 0;
            }

            _onPropertyLoaded(loader.Property);
            if (finished)
                _onIsLoadingChanged();
        }
    }
}
