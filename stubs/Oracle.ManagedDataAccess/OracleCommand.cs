// Stand-in for ODP.NET over SQLite (see OracleConnection.cs). This file: OracleCommand, OracleDataAdapter
// and ResultLoader, which builds the rows of a result.
//
// OracleCommand translates CommandText (SqlTranslator.cs), binds the parameters and runs the statement on
// the connection's SQLite file, inside the connection's open transaction if there is one.
// Binding: `:name` placeholders are matched to Parameters by position (the order in which the distinct
// names first appear in the text; surplus parameters are ignored) unless BindByName is true, then by name
// (with or without ':', case-insensitive). Approximation: Oracle binds a repeated placeholder once per
// occurrence when binding by position; here a repeated name takes one parameter. A placeholder left
// without a value raises "ORA-01008: not all variables bound" (an InvalidOperationException).
// Values: '' -> NULL; DateTime -> 'yyyy-MM-dd HH:mm:ss'; decimal -> long or double; numbers bound with
// OracleDbType Char or NChar -> text. ArrayBindCount = n: every array-valued parameter gives its i-th
// element to the i-th of n executions; ExecuteNonQuery returns the total of rows affected.
//
// OracleDataAdapter fills a DataTable (opening a closed connection for the time, as DbDataAdapter does).
// Column types of a filled table: a column's declared type where SQLite knows it (DATE -> DateTime;
// NUMBER -> decimal, as Oracle gives; VARCHAR2, CHAR -> string). An expression column takes the storage
// class of its values (integer or real -> decimal, text all in the stand-in's date form 'yyyy-MM-dd
// HH:mm:ss' -> DateTime, anything else -> string) and is string when there are no values. A declared
// column whose values do not fit its type (text in a NUMBER column) falls back to that rule.
// Column names: unquoted names come back upper-case as in Oracle, quoted aliases as written; a repeated
// name gets 1, 2... appended as ADO.NET does. Filling an existing table adds rows to it and matches the
// columns by name, case-insensitively; result columns it lacks are added.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleCommand : DbCommand
    {
        public OracleCommand() { }

        public OracleCommand(string cmdText, OracleConnection conn)
        {
            CommandText = cmdText;
            Connection = conn;
        }

        public bool BindByName { get; set; }

        public int ArrayBindCount { get; set; }

        public override string CommandText { get; set; } = "";

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; } = true;

        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

        public new OracleConnection Connection { get; set; }

        protected override DbConnection DbConnection { get => Connection; set => Connection = (OracleConnection)value; }

        public new OracleTransaction Transaction { get; set; }

        protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (OracleTransaction)value; }

        public new OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        protected override DbParameterCollection DbParameterCollection => Parameters;

        protected override DbParameter CreateDbParameter() => new OracleParameter();

        public override void Cancel() { }

        public override void Prepare() { }

        public override int ExecuteNonQuery()
        {
            var tr = Translated();
            int total = 0;
            for (int row = ArrayBindCount > 0 ? 0 : -1; row < ArrayBindCount; row++)
                using (var cmd = SqliteCommandFor(tr, row))
                    total += cmd.ExecuteNonQuery();
            return total;
        }

        public override object ExecuteScalar()
        {
            var table = LoadTable(new DataTable());
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => LoadTable(new DataTable()).CreateDataReader();

        /// <summary>Runs the statement and adds its rows to table (see ResultLoader).</summary>
        internal DataTable LoadTable(DataTable table)
        {
            var tr = Translated();
            using (var cmd = SqliteCommandFor(tr, -1))
            using (var reader = cmd.ExecuteReader())
                ResultLoader.Load(reader, table, tr.QuotedNames);
            return table;
        }

        TranslatedSql Translated()
        {
            if (Connection?.State != ConnectionState.Open) throw new InvalidOperationException("Connection must be open for this operation");
            return SqlTranslator.Translate(CommandText, Connection.ColumnsOf);
        }

        /// <summary>The SQLite command for the statement, with the values of array row `row` (-1: the values as they are).</summary>
        SqliteCommand SqliteCommandFor(TranslatedSql tr, int row)
        {
            var cmd = Connection.Sqlite.CreateCommand();
            cmd.CommandText = tr.Sql;
            cmd.Transaction = Connection.CurrentTransaction?.Sqlite;
            for (int i = 0; i < tr.BindNames.Count; i++)
            {
                int k = BindByName ? Parameters.IndexOf(tr.BindNames[i]) : i;
                if (k < 0 || k >= Parameters.Count) throw new InvalidOperationException("ORA-01008: not all variables bound (" + tr.BindNames[i] + ")");
                cmd.Parameters.AddWithValue(":" + tr.BindNames[i], BindValue(Parameters.Items[k], row));
            }
            return cmd;
        }

        static object BindValue(OracleParameter p, int row)
        {
            object v = p.Value;
            if (row >= 0 && v is Array array) v = row < array.Length ? array.GetValue(row) : null;
            switch (v)
            {
                case null:
                case DBNull _:
                case string s when s.Length == 0:
                    return DBNull.Value;
                case DateTime d:
                    return OracleFunctions.Text(d);
                case decimal m:
                    return decimal.Truncate(m) == m && Math.Abs(m) <= long.MaxValue ? (object)(long)m : (double)m;
                default:
                    return !(v is string) && (p.OracleDbType == OracleDbType.Char || p.OracleDbType == OracleDbType.NChar) ? OracleFunctions.Text(v) : v;
            }
        }
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter() { }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection) : this(new OracleCommand(selectCommandText, selectConnection)) { }

        public new OracleCommand SelectCommand
        {
            get => (OracleCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }

        /// <summary>What Fill(DataTable) comes to: the rows are loaded by the command itself.</summary>
        protected override int Fill(DataTable[] dataTables, int startRecord, int maxRecords, IDbCommand command, CommandBehavior behavior)
        {
            var cmd = (OracleCommand)command;
            bool opened = cmd.Connection.State != ConnectionState.Open;
            if (opened) cmd.Connection.Open();
            try
            {
                int before = dataTables[0].Rows.Count;
                return cmd.LoadTable(dataTables[0]).Rows.Count - before;
            }
            finally
            {
                if (opened) cmd.Connection.Close();
            }
        }
    }

    internal static class ResultLoader
    {
        public static void Load(SqliteDataReader reader, DataTable table, ISet<string> quotedNames)
        {
            int n = reader.FieldCount;
            if (n == 0) return;
            DataTable schema = reader.GetSchemaTable();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var values = new object[n];
                for (int i = 0; i < n; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }

            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var columns = new DataColumn[n];
            for (int i = 0; i < n; i++)
            {
                string name = reader.GetName(i);
                if (!quotedNames.Contains(name)) name = name.ToUpperInvariant();
                string given = name;
                for (int k = 1; !used.Add(name); k++) name = given + k.ToString(CultureInfo.InvariantCulture);

                string declared = schema.Rows[i]["IsExpression"] is true ? "" : (schema.Rows[i]["DataTypeName"] as string ?? "").ToUpperInvariant();
                Type type = TypeOf(declared, rows.Select(r => r[i]).Where(v => v != null).ToList());
                foreach (var r in rows) r[i] = r[i] == null ? DBNull.Value : Value(r[i], type);
                columns[i] = table.Columns.Contains(name) ? table.Columns[name] : table.Columns.Add(name, type);
            }

            foreach (var r in rows)
            {
                var values = new object[table.Columns.Count];
                for (int i = 0; i < n; i++)
                {
                    Type target = columns[i].DataType;
                    values[columns[i].Ordinal] = r[i] is DBNull || target.IsInstanceOfType(r[i]) ? r[i]
                        : target == typeof(string) ? OracleFunctions.Text(r[i]) : Convert.ChangeType(r[i], target, CultureInfo.InvariantCulture);
                }
                table.LoadDataRow(values, true);
            }
        }

        static Type TypeOf(string declared, List<object> values)
        {
            bool date = declared.Contains("DATE"), number = declared.Contains("NUM");
            if (date && values.All(v => OracleFunctions.TryDate(v, out _))) return typeof(DateTime);
            if (number && values.All(v => Value(v, typeof(decimal)) != null)) return typeof(decimal);
            if (declared.Length > 0 && !date && !number || values.Count == 0) return typeof(string);
            if (values.All(v => v is long || v is double)) return typeof(decimal);
            return values.All(v => OracleFunctions.TryDate(v, out _)) ? typeof(DateTime) : typeof(string);
        }

        /// <summary>A SQLite value (long, double or string) as a value of type t (string, DateTime or decimal), or null when it is not one.</summary>
        static object Value(object v, Type t)
        {
            if (t == typeof(string)) return OracleFunctions.Text(v);
            if (t == typeof(DateTime)) return OracleFunctions.TryDate(v, out DateTime d) ? d : (object)null;
            switch (v)
            {
                case long l: return (decimal)l;
                case double x when Math.Abs(x) < 7.9e28: return (decimal)x;
                case string s when decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal m): return m;
                default: return null;
            }
        }
    }
}
