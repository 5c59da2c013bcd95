 /*
  * Converts an ExceptionReport to a string and back.
  */
 using JalreZa.ExceptionReporting;

 namespace JalreZa.Serialization
 {
  public interface IExceptionReportFormatter
  {
   ExceptionReport Deserialize(string data);
   string Serialize(ExceptionReport exceptionReport);
  }
 }
