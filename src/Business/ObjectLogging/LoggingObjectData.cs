using System.Collections.Generic;
using JalreZa.Business.FieldManager;

namespace JalreZa.Business.ObjectLogging
{
    /// <summary>
    /// Object logging data. Contains the data to do the logging on the relevant object, 
    /// as defined by the Object Property Dial
    /// </summary>
    public sealed class LoggingObjectData
    {
        /// <summary>
        /// Properties to be logged, if any of these change, a new <see cref="IObjectLogging">IObjectLogging</see> object will be created.
        /// </summary>
        public List<IPropertyInfo> Properties { get; private set; }
        /// <summary>
        /// Child objects to be logged, if any of these change, a new <see cref="IObjectLogging">IObjectLogging</see> object will be created.
        /// </summary>
        public List<ILogChange> ChildObjects { get; private set; }
        /// <summary>
        /// Default method for finding the relevant <see cref="IObjectLogging">IObjectLogging</see> object.
        /// </summary>
        public System.Action DefaultImplementation { get; private set; }
        /// <summary>
        /// The lists are stored as the references passed in, with no null checks, so later changes
        /// to those lists show through these properties.
        /// </summary>
        internal LoggingObjectData(List<IPropertyInfo> properties, List<ILogChange> childObjects, System.Action defaultImplementation)
        {
            Properties = properties;
            ChildObjects = childObjects;
            DefaultImplementation = defaultImplementation;
        }
    }
}
