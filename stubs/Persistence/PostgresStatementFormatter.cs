// Stand-in for the application's SQL Server statement formatter: renders values as PostgreSQL
// literals for the placeholders of dial statements. A null, or the empty value of its type,
// renders as NULL.
using System;
using System.Globalization;
using JalreZa.Data;

namespace JalreZa.Stubs.Persistence
{
    public sealed class PostgresStatementFormatter : IPersisterStatementFormatter
    {
        public string FormatValue(object value)
        {
            if (PostgresPersister.IsNull(value))
                return "NULL";
            switch (value)
            {
                case bool b:
                    return b ? "TRUE" : "FALSE";
                case DateTime dt:
                    return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "'";
                case Enum e:
                    return Convert.ToString(Convert.ChangeType(e, e.GetTypeCode(), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                case string _:
                case char _:
                case Guid _:
                    return "'" + value.ToString().Replace("'", "''") + "'";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
