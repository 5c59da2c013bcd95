/*
 * Turns an exception into text by serializing it with the injected formatter and decoding the
 * bytes as UTF-8, and passes code strings to the injected code formatter.
 */
using System;
using System.IO;
using System.Text;

namespace JalreZa.Serialization
{
    public sealed class ExceptionFormatter : IExceptionFormatter
    {
        private ISerializationFormatter _formatter = null;
        private ISerializationCodeFormatter _codeFormatter = null;

        public ExceptionFormatter(ISerializationFormatter formatter, ISerializationCodeFormatter codeFormatter)
        {
            _formatter = formatter;
            _codeFormatter = codeFormatter;           
        }

        /// <summary>
        /// Serializes into a memory buffer, then reads the whole buffer back as UTF-8 text.
        /// </summary>
        public string FormatException(Exception exception)
        {          
            using (MemoryStream stream = new MemoryStream())
            {
                _formatter.Serialize(stream, exception);

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public string FormatCode(string code)
        {
            return _codeFormatter.Format(code);
        }
    }
}
