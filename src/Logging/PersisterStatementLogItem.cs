using System;

using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Security;

namespace JalreZa.Logging
{
  /// <summary>
  /// Stores information about an executed statement from a database persister object.
  /// </summary>
  [Serializable]
  public sealed partial class PersisterStatementLogItem : ManagedObjectBase<PersisterStatementLogItem>
  {
    /// <summary>
    /// Stores a value indicating whether the operation succeeded.
    /// </summary>
    private static readonly IPropertyInfo<bool> StateProperty = RegisterProperty<bool>(p => p.State);
    /// <summary>
    /// Stores a value indicating when the operation succeeded.
    /// </summary>
    private static readonly IPropertyInfo<DateTime> RunTimeProperty = RegisterProperty<DateTime>(p => p.RunTime);
    /// <summary>
    /// Stores a value indicating duration of the operation.
    /// </summary>
    private static readonly IPropertyInfo<TimeSpan> DurationProperty = RegisterProperty<TimeSpan>(p => p.Duration);
    /// <summary>
    /// Stores a value indicating the type of the operation.
    /// </summary>
    private static readonly IPropertyInfo<string> StatementTypeProperty = RegisterProperty<string>(p => p.StatementType);
    /// <summary>
    /// Stores a value indicating the command of the operation.
    /// </summary>
    private static readonly IPropertyInfo<string> StatementProperty = RegisterProperty<string>(p => p.Statement);
    /// <summary>
    /// Stores a value indicating the expression of the operation.
    /// </summary>
    private static readonly IPropertyInfo<string> StatementTextProperty = RegisterProperty<string>(p => p.StatementText);
    /// <summary>
    /// Stores a value indicating the connection used for the operation.
    /// </summary>
    private static readonly IPropertyInfo<string> ConnectionStringCodeProperty = RegisterProperty<string>(p => p.ConnectionStringCode);
    /// <summary>
    /// Stores a value indicating timeout setting.
    /// </summary>
    private static readonly IPropertyInfo<int> TimeoutProperty = RegisterProperty<int>(p => p.Timeout);
    /// <summary>
    /// Stores a value indicating whether the operation is part of transaction.
    /// </summary>
    private static readonly IPropertyInfo<bool> InTransactionProperty = RegisterProperty<bool>(p => p.InTransaction);
    /// <summary>
    /// Stores a value indicating the user ID involved in the operation.
    /// </summary>
    private static readonly IPropertyInfo<int> IDUserProperty = RegisterProperty<int>(p => p.IDUser);
    /// <summary>
    /// Stores a value indicating session ID involved in the operation.
    /// </summary>
    private static readonly IPropertyInfo<int> IDSessionProperty = RegisterProperty<int>(p => p.IDSession);
    /// <summary>
    /// Stores a value indicating owner ID involved in the operation.
    /// </summary>
    private static readonly IPropertyInfo<int> IDOwnerProperty = RegisterProperty<int>(p => p.IDOwner);
    /// <summary>
    /// Stores a value indicating branch ID involved in the operation.
    /// </summary>
    private static readonly IPropertyInfo<int> IDBranchProperty = RegisterProperty<int>(p => p.IDBranch);
    /// <summary>
    /// Stores a value indicating stock ID involved in the operation.
    /// </summary>
    private static readonly IPropertyInfo<int> IDStockProperty = RegisterProperty<int>(p => p.IDStock);

    /// <summary>
    /// Gets a value indicating whether the operation succeeded.
    /// </summary>
    public bool State
    {
      // Values are only loaded in the constructor, so every property here is read-only after
      // creation.
      get { return ReadProperty(StateProperty); }
    }

    /// <summary>
    /// Gets a value indicating when the operation succeeded.
    /// </summary>
    public DateTime RunTime
    {
      // Holds the runTime passed to Get; nothing here checks it against State.
      get { return ReadProperty(RunTimeProperty); }
    }

    /// <summary>
    /// Gets a value indicating duration of the operation.
    /// </summary>
    public TimeSpan Duration
    {
      get { return ReadProperty(DurationProperty); }
    }

    /// <summary>
    /// Gets a value indicating the type of the operation.
    /// </summary>
    public string StatementType
    {
      get { return ReadProperty(StatementTypeProperty); }
    }

    /// <summary>
    /// Gets a value indicating the command of the operation.
    /// </summary>
    public string Statement
    {
      get { return ReadProperty(StatementProperty); }
    }

    /// <summary>
    /// Gets a value indicating the expression of the operation.
    /// </summary>
    public string StatementText
    {
      get { return ReadProperty(StatementTextProperty); }
    }

    /// <summary>
    /// Gets a value indicating the connection used for the operation.
    /// </summary>
    public string ConnectionStringCode
    {
      get { return ReadProperty(ConnectionStringCodeProperty); }
    }

    /// <summary>
    /// Gets a value indicating timeout setting.
    /// </summary>
    public int Timeout
    {
      get { return ReadProperty(TimeoutProperty); }
    }

    /// <summary>
    /// Gets a value indicating whether the operation is part of transaction.
    /// </summary>
    public bool InTransaction
    {
      get { return ReadProperty(InTransactionProperty); }
    }

    /// <summary>
    /// Gets a value indicating the user ID involved in the operation.
    /// </summary>
    public int IDUser
    {
      // Copied from the identity at creation, so later changes to the session do not alter logged
      // items.
      get { return ReadProperty(IDUserProperty); }
    }

    /// <summary>
    /// Gets a value indicating session ID involved in the operation.
    /// </summary>
    public int IDSession
    {
      get { return ReadProperty(IDSessionProperty); }
    }

    /// <summary>
    /// Gets a value indicating owner ID involved in the operation.
    /// </summary>
    public int IDOwner
    {
      get { return ReadProperty(IDOwnerProperty); }
    }

    /// <summary>
    /// Gets a value indicating branch ID involved in the operation.
    /// </summary>
    public int IDBranch
    {
      get { return ReadProperty(IDBranchProperty); }
    }

    /// <summary>
    /// Gets a value indicating stock ID involved in the operation.
    /// </summary>
    public int IDStock
    {
      get { return ReadProperty(IDStockProperty); }
    }

    /// <summary>
    /// Initializes a new read-only instance.
    /// </summary>
    /// <param name="state">Indicates whether the operation was completed successfully.</param>
    /// <param name="runTime">Indicates when the operation was completed successfully.</param>
    /// <param name="duration">Indicates how the time it has taken for the operation to complete.</param>
    /// <param name="statementType">Text describing the type of the operation.</param>
    /// <param name="statement">Text detailing the statement invoked to complete the operation.</param>
    /// <param name="statementText">Text detailing the expression invoked to complete the operation.</param>
    /// <param name="connectionStringCode">Text describing the connection used to complete the operation.</param>
    /// <param name="timeout">Indicates timeout setting of the connection used for the operation.</param>
    /// <param name="inTransaction">Indicates whether the operation was part of a transaction.</param>
    /// <param name="identity">
    /// The identity establishes the context of the operation allowing the log item
    /// to trace the item back to the user context and other information related to
    /// the operation.
    /// </param>
    public static PersisterStatementLogItem Get(bool state, DateTime runTime, TimeSpan duration, string statementType, string statement, string statementText, string connectionStringCode, int timeout, bool inTransaction, ISessionIdentity identity)
    {
      // The only public way to build an item; identity must be non-null because the constructor
      // reads its IDs directly.
      return new PersisterStatementLogItem(state, runTime, duration, statementType, statement, statementText, connectionStringCode, timeout, inTransaction, identity);
    }
  }
}
