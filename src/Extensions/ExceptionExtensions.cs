using System;

namespace JalreZa.Extensions
{
  /// <summary>
  /// Contains methods that assist in Exception and AggregateException operations.
  /// </summary>
  public static class ExceptionExtensions
  {
    /// <summary>
    /// Searches an exception hierarchy for an exception of a specific type.
    /// </summary>
    /// <typeparam name="T">Type of exception to find.</typeparam>
    /// <param name="source">Root of the exception hierarchy used for the search.</param>
    /// <returns>Instance of the search type or null if the exception couldn't be found.</returns>
    public static T FindException<T>(this Exception source) where T : Exception
    {
      T current;

      // Walks only the InnerException chain; the inner exceptions of an AggregateException other
      // than the first are not searched. source must not be null.
      while ((current = source as T) == null && source.InnerException != null)
        source = source.InnerException;

      // Null when no exception in the chain is a T; subclasses of T also match.
      return current;
    }

    /// <summary>
    /// Unwraps the aggregate exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns>The flattened exception if single, otherwise the original exception.</returns>
    public static Exception UnwrapAggregateException(this Exception exception)
    {
      if (exception is AggregateException)
      {
        // Flatten merges nested AggregateExceptions, so one leaf nested several levels deep is
        // still unwrapped.
        AggregateException ae = ((AggregateException)exception).Flatten();
        if (ae.InnerExceptions.Count == 1)
          return ae.InnerExceptions[0];
      }

      // Aggregates holding zero or several exceptions are returned unchanged, as are non-aggregate
      // exceptions.
      return exception;
    }
  }
}
