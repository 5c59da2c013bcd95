 /*
  * Three report modes; Always is the zero value and therefore the default.
  */
 namespace JalreZa
 {
     public enum ExceptionReportMode
     {
         Always,
         Optional,
         Never
     }
 }
