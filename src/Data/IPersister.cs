 /*
  * Runs stored procedures or typed statements. Each Fetch returns DataMap rows shaped by
  * DataMapping entries, while Execute returns nothing and can run in a transaction.
  */
 namespace JalreZa.Data
 {
  /// <summary>
  /// Common functionality for all persisters.
  /// </summary>
  public interface IPersister
  {
   DataMap[] Fetch(string procedureName, DataMapping[] mappings, DataMap parameters, int timeout = -1);

   /// <summary>
   /// Overloads that take connectionStringCode have no optional parameters, so timeout comes before
   /// mappings and parameters.
   /// </summary>
   DataMap[] Fetch(string connectionStringCode, string procedureName, int timeout,
    DataMapping[] mappings, DataMap parameters);

   DataMap[] Fetch(string statement, string statementType, DataMapping[] mappings, 
    DataMap parameters, int timeout = -1);

   DataMap[] Fetch(string connectionStringCode, string statement, string statementType, 
    int timeout, DataMapping[] mappings, DataMap parameters);

   void Execute(string procedureName, DataMap parameters, int timeout = -1, bool inTransaction = true);

   void Execute(string connectionStringCode, string procedureName, int timeout,
    bool inTransaction, DataMap parameters);
  }
 }
