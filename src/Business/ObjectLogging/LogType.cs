/*
 * None is the enum's zero value, so it is what an unset LogType holds.
 */
namespace JalreZa.Business.ObjectLogging
{
    public enum LogType
    {
        None,
        Single,
        FreeCollection,
        FreeCollectionDirtyOnly,
        ConstrainedCollection
    }
}
