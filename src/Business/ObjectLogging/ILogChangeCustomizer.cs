namespace JalreZa.Business.ObjectLogging
{
    public interface ILogChangeCustomizer
    {
        /// <summary>
        /// Takes LoggingObjectData, a different type from the LogObjectData given to LogObject.
        /// </summary>
        void LoggingObject(LoggingObjectData data);

        /// <summary>
        /// Called when new log item is constructed, before log is written.
        /// </summary>
        /// <param name="data">Data used for customization.</param>
        void LogObject(LogObjectData data);
    }
}
