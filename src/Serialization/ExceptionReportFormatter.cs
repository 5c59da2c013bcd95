/*
 * Converts ExceptionReport objects to and from strings by running the injected formatter over an
 * in-memory stream, using UTF-8 in both directions.
 */
using System.IO;
using System.Text;
using JalreZa.ExceptionReporting;

namespace JalreZa.Serialization
{
    public sealed class ExceptionReportFormatter : IExceptionReportFormatter
    {
        private ISerializationFormatter _formatter = null;

        public ExceptionReportFormatter(ISerializationFormatter formatter)
        {
            _formatter = formatter;         
        }

        /// <summary>
        /// Reverses Serialize by re-encoding the text as UTF-8 bytes. The cast throws
        /// InvalidCastException if the result is not an ExceptionReport.
        /// </summary>
        public ExceptionReport Deserialize(string data)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
            {
                return (ExceptionReport)_formatter.Deserialize(stream);
            }
        }

        public string Serialize(ExceptionReport exceptionReport)
        {                   
            using (MemoryStream stream = new MemoryStream())
            {
                _formatter.Serialize(stream, exceptionReport);

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
