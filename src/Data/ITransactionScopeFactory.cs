 /*
  * Creates a transaction scope over any number of connection string codes, including none.
  */
 namespace JalreZa.Data
 {
  public interface ITransactionScopeFactory
  {
   ITransactionScope Create(params string[] connectionStringCodes);
  }
 }
