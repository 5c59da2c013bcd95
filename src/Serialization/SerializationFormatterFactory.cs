/*
 * Returns whatever ISerializationFormatter is registered with the shared ServiceProvider, so the
 * formatter is chosen at service registration.
 */
using System.Runtime.Serialization.Formatters;
using JalreZa.Data;
using JalreZa.Services;

namespace JalreZa.Serialization
{
    public static class SerializationFormatterFactory
    {
        public static ISerializationFormatter GetFormatter()
        {
            return ServiceProvider.GetService<ISerializationFormatter>();
        }
    }
}
