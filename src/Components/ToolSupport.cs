/*
 * Loads Dials through DialCache and, on a miss, fetches them from DialFetcher on a client or
 * builds them with DialFactory on the server, deciding which results get cached. Permission checks
 * build on this by reading the ToolModule Dial and comparing an entry's permission value with
 * PermCode.Update. Preloading walks the tool Dial's entries flagged Preload on a BackgroundWorker,
 * carrying the caller's principal over to the worker thread.
 */
using JalreZa.Caching;
using JalreZa.Data;
using JalreZa.Security;
using JalreZa.Tools;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using JalreZa;
using System.Threading.Tasks;

namespace JalreZa.Components
{
    public static class ToolSupport
    {
        /// <summary>
        /// These guards let PreloadDials start at most once; _preloadCompleted stays true after the
        /// first run, so later calls return immediately.
        /// </summary>
        static bool _preloadRunning = false;
        static bool _preloadCompleted = false;
        static bool _preloadWithParams = false;

        static Regex _parametersRegex = new Regex(@"(?<=\[@).+?(?=@\])", RegexOptions.Compiled);

        #region General

        public static IDial GetDial(string code)
        {
            var dial = DialCache.GetDial(code);

            if (dial == null)
            {
                var isClient = ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Client;

                if (isClient)
                {
                    dial = DialFetcher.Fetch(code);
                }
                else
                {
                    dial = DialFactory.Get(code);
                }

                // Clients cache every fetched Dial, while the server caches only Dials flagged
                // IsServerStatic, so other server-side Dials are rebuilt by DialFactory on each
                // call.
                if (isClient || dial.IsServerStatic)
                {
                    DialCache.SetDial(dial);
                }
            }

            return dial;
        }

        public static async Task<IDial> GetDialAsync(string code)
        {
            var dial = await DialCache.GetDialAsync(code);

            if (dial == null)
            {
                var isClient = ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Client;
                
                if (isClient)
                {
                    dial = await DialFetcher.FetchAsync(code);
                }
                else
                {
                    dial = await DialFactory.GetAsync(code);
                }

                if (isClient || dial.IsServerStatic)
                {
                    await DialCache.SetDialAsync(dial);
                }
            }

            return dial;
        }

        /// <summary>
        /// A cached Dial is filtered by cloning it with the compiled criteria. On a miss, a client
        /// asks DialFetcher for the already filtered Dial, and neither miss path stores anything in
        /// the cache.
        /// </summary>
        public static async Task<IDial> GetDialAsync(string code, DialFilteringCriteria filteringCriteria)
        {
            var dial = await DialCache.GetDialAsync(code);

            if (dial != null)
            {
                return filteringCriteria == null ? dial : dial.GetClone(false, filteringCriteria.ToExpression().Compile());
            }
            else
            {
                if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Client)
                {
                    return await DialFetcher.FetchAsync(code, filteringCriteria);
                }
                else
                {
                    dial = await DialFactory.GetAsync(code);
                    return filteringCriteria == null ? dial : dial.GetClone(false, filteringCriteria.ToExpression().Compile());
                }
            }
        }

        public static System.Collections.Generic.Dictionary<string, IDial> GetDials(params string[] codes)
        {
            // Results are keyed by each Dial's Code, so ToDictionary throws ArgumentException if
            // the same code appears twice in codes.
            return codes.Select(i => GetDial(i)).ToDictionary(k => k.Code);
        }
        
        public static async Task<System.Collections.Generic.Dictionary<string, IDial>> GetDialsAsync(params string[] codes)
        {
            // All loads start at once and are awaited together, and Task.WhenAll returns the
            // results in input order.
            return (await Task.WhenAll(codes.Select(i => GetDialAsync(i)))).ToDictionary(k => k.Code);
        }

        #endregion

        #region Preloading

        public static void PreloadDials(bool withParams)
        {
            if (_preloadRunning || _preloadCompleted)
            {
                return;
            }

            _preloadWithParams = withParams;

            // Set before the worker starts, so a second call returns at the guard instead of
            // starting another run.
            _preloadRunning = true;

            var backgroundWorker = new System.ComponentModel.BackgroundWorker();
            backgroundWorker.DoWork += PreloadDials_DoWork;
            // ThreadContext is built here on the calling thread, capturing its
            // ApplicationContext.User for the worker.
            backgroundWorker.RunWorkerAsync(new ThreadContext());
        }

        private static async void PreloadDials_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Restores the captured principal on the worker thread before any Dial is loaded.
            SetThreadContext((ThreadContext)e.Argument);

            try
            {
                var toolDial = (ToolDial)GetDial("Dial");

                if (toolDial != null)
                {
                    foreach (var toolDialEntry in toolDial.Where(i => i.Preload))
                    {
                        // Failures are swallowed per entry so that one failing Dial does not stop
                        // the rest from loading.
                        try
                        {
                            // Entries whose LoadSQL contains a [@...@] placeholder are skipped
                            // unless parameters were allowed; for example, "... WHERE Id = [@Id@]"
                            // is skipped when withParams was false.
                            if (_preloadWithParams || !DialHasParams(toolDialEntry))
                            {
                                await GetDialAsync(toolDialEntry.Code);
                            }
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                // Set in finally, so even a failed run counts as completed and PreloadDials will
                // not run again.
                _preloadCompleted = true;
                _preloadRunning = false;
            }
        }

        private static bool DialHasParams(ToolDialEntry toolDialEntry)
        {
            return _parametersRegex.IsMatch(toolDialEntry.LoadSQL);
        }

        private class ThreadContext
        {
            public readonly IDefaultPrincipal Principal;
            public ThreadContext()
            {
                Principal = ApplicationContext.User;
            }
        }

        private static void SetThreadContext(ThreadContext context)
        {
            ApplicationContext.User = context.Principal;
        }

        #endregion

        public static Task<System.Collections.Generic.Dictionary<string, IDial>> EnsureAuthorizationDials()
        {
            // Loads the two Dials that permission checks rely on, caching them under the same
            // rules as GetDialAsync.
            return GetDialsAsync("ToolModule", "ToolPermDial");
        }

        public static bool HasToolPermission(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            // Passes true as the default for CheckPermissions; when the setting reads false, every
            // code is permitted.
            var checkPermissions = ApplicationContext.ConfigurationManager.GetValue("CheckPermissions", true);

            if (!checkPermissions)
            {
                return true;
            }

            var toolModuleEntry = GetToolModule(code);
            // A code with no ToolModule entry is permitted; otherwise only a ToolPerm equal to
            // PermCode.Update grants it, and any other value returns false.
            return toolModuleEntry == null || toolModuleEntry.ToolPerm == (int)PermCode.Update;
        }

        public static async Task<bool> HasToolPermissionAsync(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            var checkPermissions = ApplicationContext.ConfigurationManager.GetValue("CheckPermissions", true);

            if (!checkPermissions)
            {
                return true;
            }

            var toolModuleEntry = await GetToolModuleAsync(code);
            return toolModuleEntry == null || toolModuleEntry.ToolPerm == (int)PermCode.Update;
        }

        public static bool HasToolPermissionOnStock(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            var checkPermissions = ApplicationContext.ConfigurationManager.GetValue("CheckPermissions", true);

            if (!checkPermissions)
            {
                return true;
            }

            var toolModuleEntry = GetToolModule(code);
            // Applies the same rule as HasToolPermission, but against the entry's ToolPermStock
            // value.
            return (toolModuleEntry == null || toolModuleEntry.ToolPermStock == (int)PermCode.Update);
        }

        public static async Task<bool> HasToolPermissionOnStockAsync(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            var checkPermissions = ApplicationContext.ConfigurationManager.GetValue("CheckPermissions", true);

            if (!checkPermissions)
            {
                return true;
            }

            var toolModuleEntry = await GetToolModuleAsync(code);
            return (toolModuleEntry == null || toolModuleEntry.ToolPermStock == (int)PermCode.Update);
        }

        public static ToolModuleEntry GetToolModule(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            // Returns null when the ToolModule Dial is null or has no entry for code, which the
            // permission checks treat as permitted.
            return ((ToolModule)GetDial("ToolModule"))?.GetToolModuleEntry(code);
        }

        public static async Task<ToolModuleEntry> GetToolModuleAsync(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            return ((ToolModule)await GetDialAsync("ToolModule"))?.GetToolModuleEntry(code);
        }
    }
}
