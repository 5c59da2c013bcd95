 /*
  * Accepts an ExceptionReport through its single Report method.
  */
 namespace JalreZa.ExceptionReporting
 {
  public interface IExceptionReporter
  {
   void Report(ExceptionReport exceptionReport);
  }
 }
