 /*
  * Formats an exception, or a code string, into text.
  */
 using JalreZa.ExceptionReporting;
 using System;

 namespace JalreZa.Serialization
 {
  public interface IExceptionFormatter
  {
   string FormatException(Exception exception);
   string FormatCode(string code);
  }
 }
