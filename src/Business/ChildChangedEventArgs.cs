using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace JalreZa.Business
{
    /// <summary>
    /// Describes properties relating to a child object's data property value change.
    /// </summary>
    public class ChildChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the child object that initiated the event.
        /// </summary>
        public Object ChildObject { get; private set; }
        /// <summary>
        /// Gets any PropertyChangedEventArgs passed to the event.
        /// </summary>
        public PropertyChangedEventArgs PropertyChangedArgs { get; private set; }
        /// <summary>
        /// Gets any NotifyCollectionChangedEventArgs passed to the event.
        /// </summary>
        public NotifyCollectionChangedEventArgs CollectionChangedArgs { get; private set; }

        /// <summary>
        /// Creates an instance of the object with the specified property.
        /// </summary>
        /// <param name="childObject">Child object reference</param>
        /// <param name="propertyChangedArgs">PropertyChanged arguments</param>
        public ChildChangedEventArgs(Object childObject, PropertyChangedEventArgs propertyChangedArgs)
        {
            // Both values are set only here. PropertyChangedArgs may be null when a caller passes
            // null.
            ChildObject = childObject;
            PropertyChangedArgs = propertyChangedArgs;
        }

        /// <summary>
        /// Creates an instance of the object with the specified properties.
        /// </summary>
        /// <param name="childObject">Child object reference</param>
        /// <param name="propertyChangedArgs">PropertyChanged arguments</param>
        /// <param name="collectionChangedArgs">CollectionChanged arguments</param>
        public ChildChangedEventArgs(Object childObject, PropertyChangedEventArgs propertyChangedArgs,
          NotifyCollectionChangedEventArgs collectionChangedArgs)
          : this(childObject, propertyChangedArgs)
        {
            // The chained constructor runs first, so ChildObject and PropertyChangedArgs are set
            // before this line. With the two-argument constructor, CollectionChangedArgs stays
            // null.
            CollectionChangedArgs = collectionChangedArgs;
        }
    }

}
