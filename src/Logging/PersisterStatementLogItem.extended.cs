/*
 * Supplies the private constructors of the log item: one fills each registered property from the
 * statement details and the session identity, the other hands deserialization to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace JalreZa.Logging
{
  public sealed partial class PersisterStatementLogItem
  {
    /// <summary>
    /// Reached only through Get; values go in through LoadProperty because the public properties
    /// have getters only.
    /// </summary>
    private PersisterStatementLogItem(bool state, DateTime runTime, TimeSpan duration, string statementType, string statement, string statementText, string connectionStringCode, int timeout, bool inTransaction, JalreZa.Security.ISessionIdentity identity)
    {
      LoadProperty(StateProperty, state);
      LoadProperty(RunTimeProperty, runTime);
      LoadProperty(DurationProperty, duration);
      LoadProperty(StatementTypeProperty, statementType);
      LoadProperty(StatementProperty, statement);
      LoadProperty(StatementTextProperty, statementText);
      LoadProperty(ConnectionStringCodeProperty, connectionStringCode);
      LoadProperty(TimeoutProperty, timeout);
      LoadProperty(InTransactionProperty, inTransaction);
      // The five IDs are read from identity, so a null identity throws here.
      LoadProperty(IDUserProperty, identity.IDUser);
      LoadProperty(IDSessionProperty, identity.IDSession);
      LoadProperty(IDOwnerProperty, identity.IDOwner);
      LoadProperty(IDBranchProperty, identity.IDBranch);
      LoadProperty(IDStockProperty, identity.IDStock);
    }

    private PersisterStatementLogItem(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
