using System;
using System.Collections.Generic;
using JalreZa.Application;
using JalreZa.Data;
using JalreZa.Security;
using JalreZa.Services;

namespace JalreZa
{
    /// <summary>
    /// Provides access to application and version level contextual information as well
    /// as configuration settings in a runtime environment.
    /// </summary>
    public static class ApplicationContext
    {
        /// <summary>
        /// Gets the configuration entry for the data portal proxy.
        /// </summary>
        public static KeyValueConfig<string> DataPortalProxy { get; } = new KeyValueConfig<string>("DataPortalProxy", true, "Local");

        /// <summary>
        /// Gets the configuration entry for the data portal URL.
        /// </summary>
        public static KeyValueConfig<Uri> DataPortalUrl { get; } = new KeyValueConfig<Uri>("DataPortalUrl", true);

        /// <summary>
        /// Gets the configuration entry for the data portal end point.
        /// </summary>
        public static KeyValueConfig<string> DataPortalEndPoint { get; } = new KeyValueConfig<string>("DataPortalEndPoint", true, "WcfDataPortal");

        /// <summary>
        /// Gets the configuration entry for the data portal context principal.
        /// </summary>
        public static KeyValueConfig<string> DataPortalContextPrincipal { get; } = new KeyValueConfig<string>("DataPortalContextPrincipal", true, "Required");

        /// <summary>
        /// Gets the configuration manager, resolved from the service provider
        /// or by default a standard ConfigurationManager.
        /// </summary>
        public static IConfigurationManager ConfigurationManager
        {
            get
            {
                // The first caller resolves from the service provider and the result is kept for
                // the life of the process; two threads may each resolve an instance, but only the
                // first one stored is kept and returned to both.
                if (_configurationManager == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref _configurationManager, ServiceProvider.GetService<IConfigurationManager>() ?? new ConfigurationManager(), null);
                }
                return _configurationManager;
            }
        }
        /// <summary>
        /// Gets the context manager, resolved from the service provider
        /// or by default a standard ContextManager.
        /// </summary>
        public static IContextManager ContextManager
        {
            get
            {
                // Same first-use caching as ConfigurationManager: a manager registered with the
                // service provider after this first read is never picked up.
                if (_contextManager != null)
                    return _contextManager;
                System.Threading.Interlocked.CompareExchange(ref _contextManager, ServiceProvider.GetService<IContextManager>() ?? new ContextManager(), null);
                return _contextManager;
            }
        }
        /// <summary>
        /// Defines the principal object for the default authenticated user in JalreZa.
        /// </summary>
        public static IDefaultPrincipal User
        {
            // Storage of the user belongs entirely to the context manager, so whether the
            // principal is per thread, per request or global depends on the resolved
            // implementation.
            get { return ContextManager.GetUser(); }
            set { ContextManager.SetUser(value); }
        }
        private static IConfigurationManager _configurationManager = null;
        private static IContextManager _contextManager = null;
        /// <summary>
        /// Specifies the JalreZa authentication type.
        /// </summary>
        public static string AuthenticationType
        {
            get
            {
                return ConfigurationManager.GetValue<string>("Authentication", "Avalanche");
            }
        }
        /// <summary>
        /// If true, editable root objects are automatically cloned when
        /// saved. Normally this is false and the object itself
        /// becomes not dirty when saved.
        /// </summary>
        public static bool AutoCloneOnUpdate
        {
            get => ConfigurationManager.GetValue<bool>("AutoCloneOnUpdate", false);
        }
        /// <summary>
        /// Gets the DefaultConnectionStringCode used by JalreZa.
        /// </summary>
        /// <remarks>
        /// The default connection string code defines what connection string JalreZa will use in
        /// if code is not specified when using the Save, Delete, Remote* classes, etc
        /// </remarks>
        public static string DefaultConnectionStringCode => ConfigurationManager.GetValue<string>("DefaultConnectionStringCode", "Avalanche");
        /// <summary>
        /// RequiredClientVersion allows forcing of specific client versions when connecting.
        /// </summary>
        /// <remarks>
        /// Usage is to add as AppSetting like this:
        /// <add key="RequiredClientVersion" value="0.0.0.1" />
        /// </remarks>
        public static string RequiredClientVersion
        {
            // Has no default, so the result is whatever the configuration manager returns for a
            // missing setting.
            get { return ConfigurationManager.GetValue<string>("RequiredClientVersion"); }
        }

        /// <summary>
        /// Gets the value of ApplicationMode.
        /// </summary>
        public static string ApplicationMode
        {
            get => ConfigurationManager.GetValue<string>("ApplicationMode");
        }
        /// <summary>
        /// Gets the value of the enumerated value which indicates where application code is executing,
        /// client or server.
        /// </summary>
        public static ExecutionLocations ExecutionLocation { get; private set; } = ExecutionLocations.Client;

        /// <summary>
        /// Reads the configured execution location.
        /// </summary>
        static ApplicationContext()
        {
            // Runs on first use of any member of this class and reads through
            // ConfigurationManager, so the service provider must already be able to supply
            // IConfigurationManager by then or the fallback ConfigurationManager is cached for
            // good.
            ExecutionLocation = ConfigurationManager.GetValue("ExecutionLocation", ExecutionLocations.Client);
        }
        /// <summary>
        /// Changes the execution location.
        /// </summary>
        /// <param name="location">Where code is executing,
        /// client or server.</param>
        internal static void SetExecutionLocation(ExecutionLocations location)
        {
            // Overrides the configured value for the whole process, since the property is static.
            ExecutionLocation = location;
        }

        /// <summary>
        /// Enumerated value which indicates where code is executing.
        /// </summary>
        public enum ExecutionLocations
        {
            /// <summary>
            /// Code is executing on client workstation.
            /// </summary>
            Client = 0,

            /// <summary>
            /// Code is running on application server.
			/// </summary>
            Server = 1
        }
        /// <summary>
        /// Gets an object allow accessing application configuration
        /// settings with optional customization by specific Business
        /// Principal object.
        /// </summary>
        public class KeyValueConfig<T>
        {
            private string _settingName;

            private T _defaultValue;

            private bool _canSet;

            private readonly Dictionary<string, T> _values = new Dictionary<string, T>();

            /// <summary>
            /// Gets a configuration value based on a key. A null key
            /// is equivalent to <see cref="string.Empty"/>.
            /// </summary>
            public T this[string key]
            {
                // A missing key is first looked up as "Name[key]" in configuration; if that yields
                // null or the type's registered empty value, a non-empty key falls back to the
                // entry for the empty key, so for "DataPortalProxy" an unset
                // "DataPortalProxy[Orders]" resolves to the plain "DataPortalProxy" setting or to
                // "Local".
                get
                {
                    if (key == null)
                        key = string.Empty;
                    T result;
                    bool found;
                    lock (_values)
                        found = _values.TryGetValue(key, out result);
                    if (!found)
                    {
                        bool isDefault = string.IsNullOrEmpty(key);
                        string configSettingName = isDefault ? _settingName : $"{_settingName}[{key}]";
                        T value = ConfigurationManager.GetValue<T>(configSettingName);
                        // A value that equals the registered empty value for T is treated as
                        // unset, so it is neither cached nor returned in place of the default.
                        if (!(value == null || EmptyValues.TryGet(out T empty) && value.Equals(empty)))
                        {
                            // The lock is not held while the value loads, so concurrent readers
                            // may both load the same value and the later write simply replaces
                            // the earlier one.
                            lock (_values)
                                _values[key] = result = value;
                        }
                        else if (isDefault)
                        {
                            // The default is cached under the empty key, so later reads of this
                            // entry never consult configuration again until a value is set.
                            result = _defaultValue;
                            lock (_values)
                                _values[key] = result;
                        }
                        else
                            result = this[string.Empty];
                    }

                    return result;
                }
                set
                {
                    // Entries created without canSet are read-only at runtime; the one-argument
                    // constructor leaves this false.
                    if (!_canSet)
                        throw new InvalidOperationException();
                    if (key == null)
                        key = string.Empty;
                    // A set value replaces any cached configuration value for that key and takes
                    // precedence over configuration from then on.
                    lock (_values)
                        _values[key] = value;
                }
            }
            /// <summary>
            /// Gets the name of the setting in the
            /// underlying _configuration source.
            /// </summary>
            public string SettingName
            {
                get { return _settingName; }
            }
            /// <summary>
            /// Gets the default value to use if not
            /// provided in underlying _configuration or
            /// in code at runtime.
            /// </summary>
            public T DefaultValue
            {
                get { return _defaultValue; }
            }
            /// <summary>
            /// Gets a value indicating whether settings
            /// can be stored in memory through this object.
            /// </summary>
            public bool CanSet
            {
                get { return _canSet; }
            }
            /// <summary>
            /// Creates an instance of the object.
            /// </summary>
            /// <param name="settingName">Name of setting in
            /// underlying _configuration file.</param>
            /// <exception cref="ArgumentNullException"><para>
            /// <paramref name="settingName" /> is <see langword="null" />.</para></exception>
            public KeyValueConfig(string settingName)
            {
                // An empty name is rejected too, because the bare name is used as the
                // configuration key for the default entry.
                if (string.IsNullOrEmpty(settingName))
                    throw new ArgumentNullException(nameof(settingName));
                _settingName = settingName;
            }
            /// <summary>
            /// Creates an instance of the object.
            /// </summary>
            /// <param name="settingName">Name of setting in
            /// underlying _configuration file.</param>
            /// <param name="canSet">Flag indicating whether
            /// values can be cached in this object instance.</param>
            /// <exception cref="ArgumentNullException"><para>
            /// <paramref name="settingName" /> is <see langword="null" />.</para></exception>
            public KeyValueConfig(string settingName, bool canSet) : this(settingName)
            {
                _canSet = canSet;
            }
            /// <summary>
            /// Creates an instance of the object.
            /// </summary>
            /// <param name="settingName">Name of setting in
            /// underlying _configuration file.</param>
            /// <param name="canSet">Flag indicating whether
            /// values can be cached in this object instance.</param>
            /// <param name="defaultValue">Default value.</param>
            /// <exception cref="ArgumentNullException"><para>
            /// <paramref name="settingName" /> is <see langword="null" />.</para></exception>
            public KeyValueConfig(string settingName, bool canSet, T defaultValue) : this(settingName, canSet)
            {
                _defaultValue = defaultValue;
            }
        }
    }
}
