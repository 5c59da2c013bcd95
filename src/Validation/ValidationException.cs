using System;

namespace JalreZa.Validation
{
    /// <summary>
    /// Thrown when an invalid or busy object is saved.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
