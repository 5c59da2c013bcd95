/*
 * Declares a data-free attribute that can be applied only to classes.
 */
namespace JalreZa.Business
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class BusinessObjectDataLockAttribute : System.Attribute
    {
        public BusinessObjectDataLockAttribute()
        { }
    }
}
