using System;
using JalreZa.Business.FieldManager;

namespace JalreZa.Business
{
    /// <summary>
    /// Helps determine the friendly names of properties.
    /// </summary>
    public static class FriendlyNameHelper
    {
        /// <summary>
        /// Gets the friendly name of a property.
        /// </summary>
        /// <param name="type">Type of entity/object that contains the property.</param>
        /// <param name="propertyName">Name of the property to retrieve the friendly name of.</param>
        public static string GetFriendlyName(Type type, string propertyName)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            // Null and empty names both raise ArgumentNullException.
            if (String.IsNullOrEmpty(propertyName))
                throw new ArgumentNullException("propertyName");
            int dot;
            // A dotted path is resolved one segment at a time. For example, "Address.City"
            // switches type to the Address property's type and then looks up "City" there. A
            // segment that is not a public property makes GetProperty return null, and reading
            // PropertyType then throws NullReferenceException.
            while ((dot = propertyName.IndexOf('.')) >= 0)
            {
                // nested property
                var firstPart = propertyName.Substring(0, dot);
                propertyName = propertyName.Substring(dot + 1);
                type = type.GetProperty(firstPart).PropertyType;
            }
            var prop = FieldDataManager.FindPropertyByName(type, propertyName);
            // A registered property with an empty friendly name counts as having none.
            if (prop != null && !String.IsNullOrEmpty(prop.FriendlyName))
                return prop.FriendlyName;
            // The fallback is the last path segment, not the full dotted name. For "Address.City"
            // it returns "City".
            return propertyName;
        }

        /// <summary>
        /// Gets a reference to an object that implements <see cref="IFriendlyNameSource">IFriendlyNameSource</see>
        /// to retrieve friendly names for the specified type.
        /// </summary>
        /// <param name="type">Type of entity/object that contains the property.</param>
        public static IFriendlyNameSource GetFriendlyNameSource(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");
            // A new source is created on every call. It holds only the type.
            return new FriendlyNameSource(type);
        }

        /// <summary>
        /// Fixes the type once, so callers can ask for names by property name alone.
        /// </summary>
        private class FriendlyNameSource : IFriendlyNameSource
        {
            private Type _type;

            public FriendlyNameSource(Type type)
            {
                _type = type;
            }

            public string GetFriendlyName(string propertyName)
            {
                return FriendlyNameHelper.GetFriendlyName(_type, propertyName);
            }
        }
    }
}
