using JalreZa.Business.FieldManager;

namespace JalreZa.Business.ObjectLogging
{
    /// <summary>
    /// (domain specific) For an ILogChange business object, communicates back to the IChangeLogger the property data that should be logged.
    /// </summary>
    public sealed class LogObjectData
    {
        /// <summary>
        /// Built only inside this assembly; callers receive it from the logger rather than creating
        /// their own.
        /// </summary>
        internal LogObjectData(IPropertyInfo[] properties, ILogChange[] childObjects, ObjectPropertyValueQueueList valueQueue, System.Action defaultImplementation)
        {
            Properties = properties;
            ChildObjects = childObjects;
            ValueQueue = valueQueue;
            // Invoking this runs the normal logging for the same object, so a custom handler can
            // add to it instead of replacing it.
            DefaultImplementation = defaultImplementation;
        }

        // The properties that changed
        public IPropertyInfo[] Properties { get; private set; }

        // The child objects that changed
        public ILogChange[] ChildObjects { get; private set; }

        // The queue of values set in the object and stored by IChangeLogger
        public ObjectPropertyValueQueueList ValueQueue { get; private set; }

        // A delegate to the normal implementation of IChangeLogger.Log
        public System.Action DefaultImplementation { get; private set; }
    }
}
