/*
 * Pairs a managed property with its LogHistory metadata and a key property. A null LogHistory
 * marks the entry as a child object rather than a logged property.
 */
using JalreZa.Business.FieldManager;

namespace JalreZa.Business.ObjectLogging
{
    internal sealed class LogHistoryPropertyInfo
    {
        public IPropertyInfo PropertyInfo { get; private set; }
        public LogHistory LogHistory { get; private set; }
        public IPropertyInfo KeyPropertyInfo { get; private set; }
        /// <summary>
        /// IsChildObject and IsProperty are always opposites, since both depend only on whether
        /// LogHistory is null.
        /// </summary>
        public bool IsChildObject => LogHistory == null;
        public bool IsProperty => LogHistory != null;

        public LogHistoryPropertyInfo(IPropertyInfo propertyInfo, LogHistory logHistory, IPropertyInfo keyPropertyInfo)
        {
            PropertyInfo = propertyInfo;
            LogHistory = logHistory;
            KeyPropertyInfo = keyPropertyInfo;
        }
    }
}
