 /*
  * Answers per-name permission checks for reading or writing properties and for executing methods.
  */
 namespace JalreZa.Security
 {
  public interface IAuthorizeReadWrite
  {
   bool CanWriteProperty(string propertyName);
   bool CanReadProperty(string propertyName);
   bool CanExecuteMethod(string methodName);
  }
 }
