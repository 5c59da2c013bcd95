using JalreZa.Business.ObjectLogging;

namespace JalreZa.Business.FieldManager
{
    /// <summary>
    /// strogo tipizirani IFieldData
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IFieldData<T> : IFieldData
    {
        /// <summary>
        /// Hides the object-typed Value; access through IFieldData still uses object.
        /// </summary>
        T Value { get; set; }
    }
}
