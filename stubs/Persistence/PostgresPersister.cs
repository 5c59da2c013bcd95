// Stand-in for the application's SQL Server data layer: an IPersister over PostgreSQL (Npgsql).
// A procedure runs as the function of that name, called with the map's input entries as named
// arguments; "Text" statements run as given, with the map's values as @parameters.
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using JalreZa.Data;
using JalreZa.Logging;
using JalreZa.Services;
using Npgsql;
using NpgsqlTypes;

namespace JalreZa.Stubs.Persistence
{
    public sealed class PostgresPersister : IPersister
    {
        private const string StoredProcedure = "StoredProcedure";

        private readonly string _connectionString;

        /// <summary>
        /// Every connection string code maps to this one connection.
        /// </summary>
        public PostgresPersister(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// The "JALREZA_CONNECTION" environment setting, else the database stubs/db/start creates
        /// on this machine.
        /// </summary>
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("JALREZA_CONNECTION") ?? "Host=localhost;Database=jalreza;Username=jalreza;Password=jalreza";

        public DataMap[] Fetch(string procedureName, DataMapping[] mappings, DataMap parameters, int timeout = -1)
        {
            return Run(ApplicationContext.DefaultConnectionStringCode, procedureName, StoredProcedure, timeout, false, mappings, parameters);
        }

        public DataMap[] Fetch(string connectionStringCode, string procedureName, int timeout, DataMapping[] mappings, DataMap parameters)
        {
            return Run(connectionStringCode, procedureName, StoredProcedure, timeout, false, mappings, parameters);
        }

        public DataMap[] Fetch(string statement, string statementType, DataMapping[] mappings, DataMap parameters, int timeout = -1)
        {
            return Run(ApplicationContext.DefaultConnectionStringCode, statement, statementType, timeout, false, mappings, parameters);
        }

        public DataMap[] Fetch(string connectionStringCode, string statement, string statementType, int timeout, DataMapping[] mappings, DataMap parameters)
        {
            return Run(connectionStringCode, statement, statementType, timeout, false, mappings, parameters);
        }

        public void Execute(string procedureName, DataMap parameters, int timeout = -1, bool inTransaction = true)
        {
            Run(ApplicationContext.DefaultConnectionStringCode, procedureName, StoredProcedure, timeout, inTransaction, null, parameters);
        }

        public void Execute(string connectionStringCode, string procedureName, int timeout, bool inTransaction, DataMap parameters)
        {
            Run(connectionStringCode, procedureName, StoredProcedure, timeout, inTransaction, null, parameters);
        }

        /// <summary>
        /// Returns one map per row, keyed by each mapping from the column of its SourceName; a
        /// mapping without such a column is left out. The first row's columns also fill the
        /// output entries of the parameters, which get their type's empty value when no row came.
        /// </summary>
        private DataMap[] Run(string connectionStringCode, string statement, string statementType, int timeout, bool inTransaction,
            DataMapping[] mappings, DataMap parameters)
        {
            var entries = parameters?.ToArray() ?? Array.Empty<KeyValuePair<DataMapping, object>>();
            var inputs = entries.Where(i => i.Key.Output == null || i.Value != null).ToArray();
            var outputs = entries.Where(i => i.Key.Output != null).Select(i => i.Key).ToArray();
            var isProcedure = statementType == StoredProcedure;
            var commandText = isProcedure
                ? "SELECT * FROM " + statement + "(" + string.Join(", ", inputs.Select((input, index) => "\"" + input.Key.SourceName.ToLowerInvariant() + "\" => @p" + index)) + ")"
                : statement;

            var scope = PostgresTransactionScope.Current;
            var runTime = DateTime.Now;
            var stopwatch = Stopwatch.StartNew();
            var succeeded = false;
            var connection = scope?.Connection ?? new NpgsqlConnection(_connectionString);
            NpgsqlTransaction transaction = null;
            try
            {
                if (scope == null)
                {
                    connection.Open();
                    if (inTransaction)
                        transaction = connection.BeginTransaction();
                }

                var rows = new List<DataMap>();
                using (var command = new NpgsqlCommand(commandText, connection, scope?.Transaction ?? transaction))
                {
                    if (timeout >= 0)
                        command.CommandTimeout = timeout;
                    for (var index = 0; index < inputs.Length; index++)
                        command.Parameters.Add(ToParameter(isProcedure ? "p" + index : inputs[index].Key.SourceName, inputs[index].Value));

                    using (var reader = command.ExecuteReader())
                    {
                        var columns = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => i, StringComparer.OrdinalIgnoreCase);
                        while (reader.Read())
                        {
                            var row = new DataMap(mappings?.Length ?? 0);
                            foreach (var mapping in mappings ?? Array.Empty<DataMapping>())
                                if (columns.TryGetValue(mapping.SourceName, out var column))
                                    row.Add(mapping, FromDatabase(reader.GetValue(column), mapping.Type));
                            if (rows.Count == 0)
                                foreach (var output in outputs)
                                    if (columns.TryGetValue(output.SourceName, out var column))
                                        parameters[output] = FromDatabase(reader.GetValue(column), output.Type);
                            rows.Add(row);
                        }
                    }
                    if (rows.Count == 0)
                        foreach (var output in outputs)
                            parameters[output] = FromDatabase(DBNull.Value, output.Type);
                }

                transaction?.Commit();
                succeeded = true;
                return rows.ToArray();
            }
            finally
            {
                if (scope == null)
                {
                    transaction?.Dispose();
                    connection.Dispose();
                }
                Log(succeeded, runTime, stopwatch.Elapsed, statementType, statement, commandText, connectionStringCode, timeout, inTransaction || scope != null);
            }
        }

        private static void Log(bool state, DateTime runTime, TimeSpan duration, string statementType, string statement, string statementText,
            string connectionStringCode, int timeout, bool inTransaction)
        {
            var logger = ServiceProvider.GetService<IPersisterStatementLogger>();
            var identity = ApplicationContext.User?.Identity;
            if (logger != null && identity != null)
                logger.Log(PersisterStatementLogItem.Get(state, runTime, duration, statementType, statement, statementText, connectionStringCode, timeout, inTransaction, identity));
        }

        /// <summary>
        /// A null, or the empty value of its type, goes to the database as NULL. A DataTable goes
        /// as a JSON array of its rows, which is how a function reads a table argument.
        /// </summary>
        private static NpgsqlParameter ToParameter(string name, object value)
        {
            if (value is DataTable table)
            {
                var rows = table.Rows.Cast<DataRow>().Select(row => table.Columns.Cast<DataColumn>()
                    .ToDictionary(column => column.ColumnName, column => row.IsNull(column) ? null : row[column]));
                return new NpgsqlParameter(name, NpgsqlDbType.Jsonb) { Value = JsonSerializer.Serialize(rows) };
            }
            if (IsNull(value))
                return new NpgsqlParameter(name, DBNull.Value);
            if (value.GetType().IsEnum)
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()), CultureInfo.InvariantCulture);
            return new NpgsqlParameter(name, value);
        }

        /// <summary>
        /// A null, or the empty value of its type, stands for NULL in the database.
        /// </summary>
        internal static bool IsNull(object value)
        {
            return value == null || EmptyValues.TryGet(value.GetType(), out var empty) && value.Equals(empty);
        }

        /// <summary>
        /// A NULL becomes the empty value of the mapping's type; other values are converted to it.
        /// </summary>
        private static object FromDatabase(object value, Type type)
        {
            if (value is DBNull)
                return EmptyValues.Get(type);
            if (type == typeof(object) || type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
