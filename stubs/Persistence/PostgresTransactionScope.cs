// Stand-in for the application's SQL Server transaction scopes: a PostgreSQL transaction that the
// persister joins while the scope is open. It commits when the outermost scope was completed and
// no inner scope was left uncompleted; otherwise it rolls back.
using System.Threading;
using JalreZa.Data;
using Npgsql;

namespace JalreZa.Stubs.Persistence
{
    public sealed class PostgresTransactionScopeFactory : ITransactionScopeFactory
    {
        private readonly string _connectionString;

        public PostgresTransactionScopeFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Every connection string code maps to the one connection.
        /// </summary>
        public ITransactionScope Create(params string[] connectionStringCodes)
        {
            return new PostgresTransactionScope(_connectionString);
        }
    }

    internal sealed class PostgresTransactionScope : ITransactionScope
    {
        private static readonly AsyncLocal<PostgresTransactionScope> _current = new AsyncLocal<PostgresTransactionScope>();

        private readonly PostgresTransactionScope _outer;
        private readonly PostgresTransactionScope _root;
        private NpgsqlConnection _connection;
        private NpgsqlTransaction _transaction;
        private bool _completed;
        private bool _doomed;

        public PostgresTransactionScope(string connectionString)
        {
            _outer = _current.Value;
            _root = _outer?._root ?? this;
            if (_outer == null)
            {
                _connection = new NpgsqlConnection(connectionString);
                _connection.Open();
                _transaction = _connection.BeginTransaction();
            }
            _current.Value = this;
        }

        public static PostgresTransactionScope Current => _current.Value;

        public NpgsqlConnection Connection => _root._connection;

        public NpgsqlTransaction Transaction => _root._transaction;

        public void Complete()
        {
            _completed = true;
        }

        public void Dispose()
        {
            _current.Value = _outer;
            if (!_completed)
                _root._doomed = true;
            if (_root != this)
                return;
            if (_doomed)
                _transaction.Rollback();
            else
                _transaction.Commit();
            _transaction.Dispose();
            _connection.Dispose();
        }
    }
}
