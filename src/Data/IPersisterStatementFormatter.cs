 /*
  * Turns a value into its string form for a persister statement.
  */
 using JalreZa.Data;

 namespace JalreZa.Data
 {
  public interface IPersisterStatementFormatter
  {
   string FormatValue(object value);
  }
 }
