using System;

namespace JalreZa.Transport
{
    /// <summary>
    /// Names the key under which a business type's data portal settings are read, as in the
    /// "DataPortalProxy[key]" setting.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DataPortalAttribute : Attribute
    {
        public string Key { get; private set; }

        public DataPortalAttribute(string key)
        {
            Key = key;
        }
    }
}
