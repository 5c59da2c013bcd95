/*
 * Process-wide holder for one IServiceProvider, set once through Initialize and then used for
 * every GetService and GetServices lookup.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace JalreZa.Services
{
    public static class ServiceProvider
    {
        private static IServiceProvider _current = null;  

        public static bool IsInitialized => _current != null;

        public static T GetService<T>()
        {
            return _current.GetService<T>();
        }

        public static IEnumerable<T> GetServices<T>()
        {
            return _current.GetServices<T>();
        }

        public static void Initialize(IServiceProvider serviceProvider)
        {
            // A second Initialize call throws, even with the same provider, and a null provider is
            // rejected before assignment.
            if (_current != null)
                throw new InvalidOperationException("Service provider has been already initialized.");

            _current = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }
    }
}
