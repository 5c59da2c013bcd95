/*
 * Caches Dial objects in the process, keyed first by Dial code and then by the parameter array
 * built for that Dial, and optionally backed by a shared ISolidDialCache taken from
 * ServiceProvider. A read checks the local dictionary first, then the shared cache, and discards
 * any hit whose Timestamp is older than the timestamp the tool Dial (code "Dial") records for that
 * code. The tool Dial also supplies each Dial's parameter names, so it is loaded before other
 * Dials, and replacing or removing it empties the derived parameter and timestamp caches. Each of
 * the three dictionaries has its own ReaderWriterLockSlim, and no such lock is held while another
 * is taken.
 */
using JalreZa.Components;
using JalreZa.Data;
using JalreZa.Extensions;
using JalreZa.Services;
using JalreZa.Tools;
using JalreZa.Transport;
using JalreZa.Transport.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalreZa.Caching
{
    /// <summary>
    /// Exposes methods for accessing data in shared cache.
    /// </summary>
    public static class DialCache
    {
        /// <summary>
        /// Code of the tool Dial, whose entries hold the definitions that GetDialParameters and
        /// GetDialTimestamp read for every other code; it takes no parameters and never looks
        /// itself up.
        /// </summary>
        private const string ToolDialCode = "Dial";

        /// <summary>
        /// Dictionary that stores Dial definitions and values.
        /// Key:   Dial code
        /// Value: Instances of Dial by parameter list
        /// </summary>
        private static Dictionary<string, Dictionary<Parameter[], IDial>> _dials;

        /// <summary>
        /// Dictionary that stores distinct lists of parameters for Dial definitions.
        /// Key:                     Dial code
        /// Value:                   Instance of string[]
        /// </summary>
        private static Dictionary<string, string[]> _dialParameters;

        /// <summary>
        /// Dictionary that stores distinct values of TimeStamp fields for Dial definitions.
        /// Key:   Dial code
        /// Value: Instance of DateTime
        /// </summary>
        private static Dictionary<string, DateTime> _dialTimestamps;

        /// <summary>
        /// Timestamp for clearing Dial Timestamps cache
        /// </summary>
        private static DateTime _dialTimestampsTimestamp;

        /// <summary>
        /// Instance of cache for dial definitions and values
        /// </summary>
        private static ISolidDialCache _dialCache;

        /// <summary>
        /// _toolDialLock is a SemaphoreSlim rather than a ReaderWriterLockSlim because it is held
        /// across awaits in GetToolDialAsync, and ReaderWriterLockSlim is tied to the thread that
        /// entered it.
        /// </summary>
        private static ReaderWriterLockSlim _dialsLock;
        private static ReaderWriterLockSlim _dialParametersLock;
        private static ReaderWriterLockSlim _dialTimestampsLock;
        private static SemaphoreSlim _toolDialLock;

        /// <summary>
        /// When false, GetDial skips the timestamp comparison and returns any cached Dial
        /// regardless of its age.
        /// </summary>
        private static bool _dialExpiration;

        internal static bool DialExpiration
        {
            get { return _dialExpiration; }
            set { _dialExpiration = value; }
        }

        private static bool _resetDialExpiration;

        /// <summary>
        /// Setting this to true subscribes to DataPortal.DataPortalInvokeComplete, and setting it
        /// to false unsubscribes; the change check keeps the handler from being attached twice.
        /// Together with DialExpiration, it lets expiration checks stay off until the next
        /// DataPortal call finishes without an exception.
        /// </summary>
        internal static bool ResetDialExpiration
        {
            get { return _resetDialExpiration; }
            set
            {
                if (!_resetDialExpiration.Equals(value))
                {
                    _resetDialExpiration = value;

                    if (_resetDialExpiration)
                    {
                        DataPortal.DataPortalInvokeComplete += DataPortal_DataPortalInvokeComplete;
                    }
                    else
                    {
                        DataPortal.DataPortalInvokeComplete -= DataPortal_DataPortalInvokeComplete;
                    }
                }
            }
        }

        static DialCache()
        {
            _dials = new Dictionary<string, Dictionary<Parameter[], IDial>>();
            _dialParameters = new Dictionary<string, string[]>();

            _dialTimestamps = new Dictionary<string, DateTime>();
            // Starting the clock at type initialisation means GetDialTimestamp first discards its
            // cache one hour after this point.
            _dialTimestampsTimestamp = DateTime.Now;

            _dialsLock = new ReaderWriterLockSlim();
            _dialParametersLock = new ReaderWriterLockSlim();
            _dialTimestampsLock = new ReaderWriterLockSlim();

            _toolDialLock = new SemaphoreSlim(1, 1);

            _dialExpiration = true;
            _resetDialExpiration = false;

            // Every use below checks this for null, and when it is null only the local
            // dictionaries are used.
            _dialCache = ServiceProvider.GetService<ISolidDialCache>();
        }

        /// <summary>
        /// Builds the current parameter array from the tool Dial's definition and looks it up. For
        /// the tool Dial itself, toolDial stays null, which GetDialParameters and GetDialTimestamp
        /// never dereference for that code, and skipping GetToolDial keeps the lookup from
        /// recursing into itself.
        /// </summary>
        public static IDial GetDial(string code)
        {
            ToolDial toolDial;

            if (ToolDialCode == code)
            {
                toolDial = null;
            }
            else
            {
                toolDial = GetToolDial();
            }

            var parameters = GetDialParameters(toolDial, code);
            return GetDial(code, parameters);
        }

        /// <summary>
        /// Same flow as GetDial(string), but loads the tool Dial with GetToolDialAsync, which
        /// serialises concurrent reloads.
        /// </summary>
        public static async Task<IDial> GetDialAsync(string code)
        {
            ToolDial toolDial;

            if (ToolDialCode == code)
            {
                toolDial = null;
            }
            else
            {
                toolDial = await GetToolDialAsync();
            }

            var parameters = GetDialParameters(toolDial, code);
            return await GetDialAsync(code, parameters);
        }

        /// <summary>
        /// Returns null on a miss or when the cached Dial has expired, leaving the caller to load a
        /// fresh one. For example, if the tool Dial's timestamp for a code is five minutes newer
        /// than the cached Dial's Timestamp, the Dial is discarded while DialExpiration is true.
        /// </summary>
        public static IDial GetDial(string code, Parameter[] parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            var dial = GetDialCore(code, parameters);
            var setDial = false;

            if (dial == null && _dialCache != null)
            {
                dial = _dialCache.GetDial(code, parameters);
                // Marks a hit from the shared cache so that, if it passes the expiration check, it
                // is copied into the local dictionary.
                setDial = true;
            }

            if (dial != null)
            {
                ToolDial toolDial;

                if (ToolDialCode == code)
                {
                    toolDial = null; 
                }
                else
                {
                    toolDial = GetToolDial();
                }
                
                // For the tool Dial, GetDialTimestamp returns one hour before now, and SetDialCore
                // stamps the tool Dial with the time it was stored. A tool Dial stored 90 minutes
                // ago therefore fails this test and is reloaded, while one stored 30 minutes ago
                // is kept.
                if (_dialExpiration && dial.Timestamp < GetDialTimestamp(toolDial, code))
                {
                    // The expired Dial stays in _dials and fails this same check on each lookup
                    // until SetDial overwrites it.
                    dial = null;
                }
                else if (setDial)
                {
                    // dialCache is false here because the Dial has just been read from the shared
                    // cache, so it is stored locally only.
                    SetDial(dial, parameters, dialCache: false);
                }
            }

            return dial;
        }
        
        /// <summary>
        /// Asynchronous twin of GetDial(string, Parameter[]) that awaits both the shared cache and
        /// the tool Dial load.
        /// </summary>
        public static async Task<IDial> GetDialAsync(string code, Parameter[] parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            var dial = GetDialCore(code, parameters);
            var setDial = false;

            if (dial == null && _dialCache != null)
            {
                dial = await _dialCache.GetDialAsync(code, parameters);
                setDial = true;
            }

            if (dial != null)
            {
                ToolDial toolDial;

                if (ToolDialCode == code)
                {
                    toolDial = null;
                }
                else
                {
                    toolDial = await GetToolDialAsync();
                }

                if (_dialExpiration && dial.Timestamp < GetDialTimestamp(toolDial, code))
                {
                    dial = null;
                }
                else if (setDial)
                {
                    await SetDialAsync(dial, parameters, dialCache: false);
                }
            }

            return dial;
        }

        /// <summary>
        /// Reads only the local dictionary under the read lock and returns null when either the
        /// code or the parameter array is missing.
        /// </summary>
        private static IDial GetDialCore(string code, Parameter[] parameters)
        {
            _dialsLock.EnterReadLock();
            try
            {
                Dictionary<Parameter[], IDial> dialDictionary;
                IDial result;
                if (_dials.TryGetValue(code, out dialDictionary) && dialDictionary.TryGetValue(parameters, out result))
                {
                    return result;
                }
                return null;
            }
            finally
            {
                _dialsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Stores a freshly loaded Dial under the parameter array its current parameters produce,
        /// and also offers it to the shared cache.
        /// </summary>
        internal static void SetDial(IDial dial)
        {
            ToolDial toolDial;

            if (dial.Code == ToolDialCode)
            {
                toolDial = null;
            }
            else
            {
                toolDial = GetToolDial();
            }

            var parameters = GetDialParameters(toolDial, dial.Code);
            SetDial(dial, parameters, dialCache: true);
        }

        internal static async Task SetDialAsync(IDial dial)
        {
            ToolDial toolDial;

            if (dial.Code == ToolDialCode)
            {
                toolDial = null;
            }
            else
            {
                toolDial = await GetToolDialAsync();
            }

            var parameters = GetDialParameters(toolDial, dial.Code);
            await SetDialAsync(dial, parameters, dialCache: true);
        }

        /// <summary>
        /// The shared-cache write is started but not awaited; its task is handed to
        /// HandleException. It happens only when dialCache is true and the Dial's ClientCache flag
        /// is set.
        /// </summary>
        private static void SetDial(IDial dial, Parameter[] parameters, bool dialCache)
        {
            SetDialCore(dial, parameters);

            if (dialCache && _dialCache != null && dial.ClientCache)
            {
                _dialCache.SetDialAsync(dial.Code, dial, parameters).HandleException();
            }
        }

        private static async Task SetDialAsync(IDial dial, Parameter[] parameters, bool dialCache)
        {
            SetDialCore(dial, parameters);

            if (dialCache && _dialCache != null && dial.ClientCache)
            {
                await _dialCache.SetDialAsync(dial.Code, dial, parameters);
            }
        }

        /// <summary>
        /// Marks the Dial read-only before publishing it, because GetDialCore hands this same
        /// instance to every later reader.
        /// </summary>
        private static void SetDialCore(IDial dial, Parameter[] parameters)
        {
            var dialCode = dial.Code;
            var isTool = ToolDialCode.Equals(dialCode);

            if (isTool)
            {
                // Only the tool Dial gets its Timestamp set here, and this is the value that the
                // one-hour rule in GetDialTimestamp measures against.
                dial.Timestamp = DateTime.Now;
            }

            dial.IsReadOnly = true;

            //Update the client cache
            _dialsLock.EnterWriteLock();
            try
            {
                Dictionary<Parameter[], IDial> dialDictionary;
                if (!_dials.TryGetValue(dialCode, out dialDictionary))
                {
                    // Inner dictionaries compare keys with ArrayStructuralEqualityComparer rather
                    // than by array reference, because GetDialParameters builds a new array on
                    // every call.
                    _dials.Add(dialCode, dialDictionary = new Dictionary<Parameter[], IDial>(ArrayStructuralEqualityComparer<Parameter>.Default));
                }
                // Assigning through the indexer replaces an existing entry with equal parameters
                // instead of throwing.
                dialDictionary[parameters] = dial;
            }
            finally
            {
                _dialsLock.ExitWriteLock();
            }

            //Reload other local caches (which depend upon this Dial) when one of the Tool Dials is updated
            if (isTool)
            {
                // Parameter names and timestamps are read from the tool Dial, so once it changes,
                // both derived caches are emptied and refilled on demand.
                ClearDialParameters();
                ClearDialTimestamps();
            }
        }

        /// <summary>
        /// Removes every parameter variant of the code locally, then starts the shared-cache
        /// removal without awaiting it.
        /// </summary>
        public static void RemoveDial(string code)
        {
            RemoveDialCore(code);

            if (_dialCache != null)
            {
                _dialCache.RemoveDialAsync(code).HandleException();
            }
        }

        public static async Task RemoveDialAsync(string code)
        {
            RemoveDialCore(code);

            if (_dialCache != null)
            {
                await _dialCache.RemoveDialAsync(code);
            }
        }

        private static void RemoveDialCore(string code)
        {
            //Update the client cache
            _dialsLock.EnterWriteLock();
            try
            {
                if (_dials.ContainsKey(code))
                {
                    _dials.Remove(code);
                }
            }
            finally
            {
                _dialsLock.ExitWriteLock();
            }

            //Force reload of all other Dials
            if (ToolDialCode.Equals(code))
            {
                ClearDialParameters();
                ClearDialTimestamps();
            }
        }

        /// <summary>
        /// With no shared cache there is nothing to persist, so an already completed task is
        /// returned.
        /// </summary>
        public static Task SaveAsync()
        {
            return _dialCache?.SaveAsync() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Empties only the local caches; the shared cache is left unchanged.
        /// </summary>
        public static void ClearDials()
        {
            _dialsLock.EnterWriteLock();
            try
            {
                _dials.Clear();
            }
            finally
            {
                _dialsLock.ExitWriteLock();
            }

            ClearDialParameters();

            ClearDialTimestamps();
        }

        private static void ClearDialParameters()
        {
            _dialParametersLock.EnterWriteLock();
            try
            {
                _dialParameters = new Dictionary<string, string[]>();
            }
            finally
            {
                _dialParametersLock.ExitWriteLock();
            }
        }

        private static void ClearDialTimestamps()
        {
            _dialTimestampsLock.EnterWriteLock();
            try
            {
                _dialTimestamps = new Dictionary<string, DateTime>();
                // Restarting the clock gives the refreshed timestamp cache another hour before
                // GetDialTimestamp discards it.
                _dialTimestampsTimestamp = DateTime.Now;
            }
            finally
            {
                _dialTimestampsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the collection of Dial codes in cache.
        /// </summary>
        public static string[] GetDialCodes()
        {
            _dialsLock.EnterReadLock();
            try
            {
                return _dials.Keys.ToArray();
            }
            finally
            {
                _dialsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the collection of Dial codes in cache,
        /// as well as the collection of parameter lists for each Dial code.
        /// </summary>
        public static Dictionary<string, Parameter[][]> GetDialCodesAndParameters()
        {
            _dialsLock.EnterReadLock();
            try
            {
                // Keys are copied into new arrays under the read lock, so the caller can enumerate
                // the result after the lock is released.
                return _dials.ToDictionary(i => i.Key, i => i.Value.Keys.ToArray());
            }
            finally
            {
                _dialsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the number of Dial objects in cache
        /// </summary>
        public static int DialsCount
        {
            get
            {
                _dialsLock.EnterReadLock();
                try
                {
                    return _dials.Count;
                }
                finally
                {
                    _dialsLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns the list of parameters that need
        /// to be passed to the specified Dial.
        /// </summary>
        /// <param name="toolDial">Reference to the instance of Tool.Dial containing the Dial definition</param>
        private static Parameter[] GetDialParameters(ToolDial toolDial, string code)
        {
            // The tool Dial takes no parameters. For other codes, the names parsed from the
            // entry's LoadSQL are cached per code, while ParameterSupport.GetParameters runs on
            // every call to turn those names into Parameter objects.
            if (ToolDialCode == code)
            {
                return new Parameter[] { };
            }

            string[] list;
            _dialParametersLock.EnterReadLock();
            try
            {
                _dialParameters.TryGetValue(code, out list);
            }
            finally
            {
                _dialParametersLock.ExitReadLock();
            }
            
            // The read lock is released before the write lock is taken, because
            // ReaderWriterLockSlim does not upgrade a held read lock by default. Two threads may
            // both parse the same LoadSQL, and the later write wins.
            if (list == null)
            {
                var toolDialEntry = toolDial[code];

                if (toolDialEntry != null)
                {
                    list = ParameterSupport.GetParameterNames(toolDialEntry.LoadSQL);

                    _dialParametersLock.EnterWriteLock();
                    try
                    {
                        _dialParameters[code] = list;
                    }
                    finally
                    {
                        _dialParametersLock.ExitWriteLock();
                    }
                }
                else
                {
                    // A code missing from the tool Dial is treated as an error, not as a cache
                    // miss.
                    throw new Exception(string.Format("Dial {0} not found.", code));
                }
            }

            return ParameterSupport.GetParameters(list).Select(i => new Parameter(i.Key, i.Value)).ToArray();
        }

        /// <summary>
        /// Returns the value for the time-stamp field for the specified Dial.
        /// </summary>
        /// <param name="toolDial">Reference to the instance of Tool.Dial containing the Dial definition</param>
        private static DateTime GetDialTimestamp(ToolDial toolDial, string code)
        {
            // The tool Dial has no entry of its own, so its cutoff is one hour before now.
            if (ToolDialCode == code)
            {
                return DateTime.Now.AddHours(-1);
            }
            
            var clearCache = false;
            DateTime result;

            _dialTimestampsLock.EnterReadLock();
            try
            {
                // Once the timestamp cache is more than an hour old it is dropped, so entries are
                // re-read from the tool Dial at least hourly.
                if (_dialTimestampsTimestamp < DateTime.Now.AddHours(-1))
                {
                    clearCache = true;
                }
                else if (_dialTimestamps.TryGetValue(code, out result))
                {
                    return result;
                }
            }
            finally
            {
                _dialTimestampsLock.ExitReadLock();
            }

            // The clear runs only after the read lock is released, since a write lock cannot be
            // entered while the read lock is held.
            if (clearCache)
            {
                ClearDialTimestamps();
            }

            var toolDialEntry = toolDial[code];

            if (toolDialEntry != null)
            {
                var timestamp = toolDialEntry.Timestamp;
                _dialTimestampsLock.EnterWriteLock();
                try
                {
                    _dialTimestamps[code] = timestamp;
                }
                finally
                {
                    _dialTimestampsLock.ExitWriteLock();
                }
                return timestamp;
            }
            else
            {
                throw new Exception(string.Format("Dial {0} not found.", code));
            }
        }

        /// <summary>
        /// Returns the Tool Dial object and stores it in client cache if not already stored
        /// </summary>
        private static ToolDial GetToolDial()
        {
            // GetDial returns null both on a miss and when the cached tool Dial is over an hour
            // old; in either case it is reloaded, with ToolDial.Get on the server and through
            // DialFetcher on a client.
            var toolDial = (ToolDial)GetDial(ToolDialCode);

            if (toolDial == null)
            {
                if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
                {
                    toolDial = ToolDial.Get(ToolDialCode);
                }
                else
                {
                    toolDial = (ToolDial)DialFetcher.Fetch(ToolDialCode);
                }

                // Stored with dialCache true so the reload can also reach the shared cache, while
                // SetDialCore stamps it and empties the derived caches.
                SetDial(toolDial, new Parameter[] { }, dialCache: true);
            }

            return toolDial;
        }

        private static async Task<ToolDial> GetToolDialAsync()
        {
            var toolDial = await GetDialAsync(ToolDialCode) as ToolDial;

            if (toolDial == null)
            {
                // Entering the semaphore and then looking up again lets only one caller reload the
                // tool Dial; callers that were waiting find the Dial the first one stored.
                await _toolDialLock.WaitAsync();
                try
                {
                    toolDial = await GetDialAsync(ToolDialCode) as ToolDial;

                    if (toolDial == null)
                    {
                        if (ApplicationContext.ExecutionLocation == ApplicationContext.ExecutionLocations.Server)
                        {
                            toolDial = await ToolDial.GetAsync(ToolDialCode);
                        }
                        else
                        {
                            toolDial = await DialFetcher.FetchAsync(ToolDialCode) as ToolDial;
                        }

                        await SetDialAsync(toolDial, new Parameter[] { }, dialCache: true);
                    }
                }
                finally
                {
                    _toolDialLock.Release();
                }
            }

            return toolDial;
        }

        /// <summary>
        /// Runs after each DataPortal invocation while subscribed. On success it unsubscribes
        /// itself through ResetDialExpiration and turns expiration checks back on; a failed
        /// invocation leaves both settings unchanged.
        /// </summary>
        private static void DataPortal_DataPortalInvokeComplete(DataPortalEventArgs obj)
        {
            if (obj.Exception == null)
            {
                ResetDialExpiration = false;
                DialExpiration = true;
            }
        }
    }
}
