// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file: OracleCommand. It translates CommandText (SqlTranslator.cs), binds
// the parameters and runs the statement on the connection's SQLite file, inside the connection's open
// transaction if there is one.
//
// Binding: `:name` placeholders are matched to Parameters by position (the order in which the distinct
// names first appear in the text; surplus parameters are ignored) unless BindByName is true, then by name
// (with or without ':', case-insensitive). A placeholder left without a value raises ORA-01008.
// Approximation: Oracle binds a repeated placeholder once per occurrence when binding by position; here
// a repeated name takes one parameter.
// Values: '' -> NULL; DateTime -> 'yyyy-MM-dd HH:mm:ss'; decimal -> long or double; bool -> 1/0.
// ArrayBindCount = n: every array-valued parameter gives its i-th element to the i-th of n executions;
// ExecuteNonQuery returns the total of rows affected.
// ExecuteReader returns a reader over the result loaded into a DataTable (typed as Fill types it).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleCommand : DbCommand, ICloneable
    {
        string _commandText = "";
        OracleConnection _connection;
        OracleTransaction _transaction;
        readonly OracleParameterCollection _parameters = new OracleParameterCollection();

        public OracleCommand() { }

        public OracleCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public OracleCommand(string cmdText, OracleConnection conn)
        {
            CommandText = cmdText;
            Connection = conn;
        }

        public bool BindByName { get; set; }

        public int ArrayBindCount { get; set; }

        public override string CommandText
        {
            get => _commandText;
            set => _commandText = value ?? "";
        }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; } = true;

        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

        public new OracleConnection Connection
        {
            get => _connection;
            set => _connection = value;
        }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set => _connection = (OracleConnection)value;
        }

        public new OracleTransaction Transaction
        {
            get => _transaction;
            set => _transaction = value;
        }

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set => _transaction = (OracleTransaction)value;
        }

        public new OracleParameterCollection Parameters => _parameters;

        protected override DbParameterCollection DbParameterCollection => _parameters;

        public new OracleParameter CreateParameter() => new OracleParameter();

        protected override DbParameter CreateDbParameter() => CreateParameter();

        public override void Cancel() { }

        public override void Prepare() { }

        public object Clone()
        {
            var c = new OracleCommand(_commandText, _connection)
            {
                BindByName = BindByName, ArrayBindCount = ArrayBindCount, CommandType = CommandType,
                CommandTimeout = CommandTimeout, Transaction = _transaction
            };
            foreach (var p in _parameters.Items) c.Parameters.Add((OracleParameter)p.Clone());
            return c;
        }

        public override int ExecuteNonQuery()
        {
            var tr = Prepared();
            int iterations = ArrayBindCount > 0 ? ArrayBindCount : 1;
            int total = 0;
            for (int i = 0; i < iterations; i++)
            {
                using (var cmd = SqliteCommandFor(tr, ArrayBindCount > 0 ? i : -1))
                {
                    try
                    {
                        int n = cmd.ExecuteNonQuery();
                        if (n > 0) total += n;
                        else if (iterations == 1) total = n;
                    }
                    catch (SqliteException ex)
                    {
                        throw OracleException.From(ex, tr.Sql);
                    }
                }
            }
            AfterExecute(tr.Sql);
            return total;
        }

        public override object ExecuteScalar()
        {
            using (var table = LoadTable(new DataTable()))
            {
                if (table.Columns.Count == 0 || table.Rows.Count == 0) return null;
                return table.Rows[0][0];
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var table = LoadTable(new DataTable());
            if ((behavior & CommandBehavior.CloseConnection) != 0) _connection.Close();
            return table.CreateDataReader();
        }

        // ------------------------------------------------------------ internals

        /// <summary>Runs the statement and loads its rows into table (see ResultLoader for the typing).</summary>
        internal DataTable LoadTable(DataTable table, bool acceptChanges = true, int startRecord = 0, int maxRecords = 0)
        {
            var tr = Prepared();
            using (var cmd = SqliteCommandFor(tr, ArrayBindCount > 0 ? 0 : -1))
            {
                try
                {
                    using (var reader = cmd.ExecuteReader())
                        ResultLoader.Load(reader, table, tr.QuotedNames, acceptChanges, startRecord, maxRecords);
                }
                catch (SqliteException ex)
                {
                    throw OracleException.From(ex, tr.Sql);
                }
            }
            AfterExecute(tr.Sql);
            return table;
        }

        internal int LoadInto(DataTable table, bool acceptChanges, int startRecord, int maxRecords)
        {
            int before = table.Rows.Count;
            LoadTable(table, acceptChanges, startRecord, maxRecords);
            return table.Rows.Count - before;
        }

        TranslatedSql Prepared()
        {
            if (_connection == null) throw new InvalidOperationException("Connection must be open for this operation");
            if (_connection.State != ConnectionState.Open) throw new InvalidOperationException("Connection must be open for this operation");
            if (CommandType != CommandType.Text) throw new NotSupportedException("Only CommandType.Text is supported by the SQLite stand-in");
            return SqlTranslator.Translate(_commandText, _connection.ColumnsOf);
        }

        void AfterExecute(string sql)
        {
            string head = sql.TrimStart().Split(new[] { ' ', '\t', '\r', '\n', '(' }, 2)[0].ToUpperInvariant();
            if (head == "CREATE" || head == "ALTER" || head == "DROP") _connection.SchemaChanged();
        }

        SqliteCommand SqliteCommandFor(TranslatedSql tr, int arrayIndex)
        {
            var cmd = _connection.Sqlite.CreateCommand();
            cmd.CommandText = tr.Sql;
            cmd.Transaction = _connection.CurrentTransaction?.Sqlite;
            cmd.CommandTimeout = CommandTimeout > 0 ? CommandTimeout : 30;
            var items = _parameters.Items;
            var missing = new List<string>();
            for (int i = 0; i < tr.BindNames.Count; i++)
            {
                OracleParameter p = null;
                if (BindByName)
                {
                    foreach (var candidate in items)
                        if (string.Equals(OracleParameterCollection.Bare(candidate.ParameterName), tr.BindNames[i], StringComparison.OrdinalIgnoreCase))
                        { p = candidate; break; }
                }
                else if (i < items.Count) p = items[i];
                if (p == null) { missing.Add(tr.BindNames[i]); continue; }
                cmd.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), BindValue(p, arrayIndex));
            }
            if (missing.Count > 0)
            {
                cmd.Dispose();
                throw new OracleException(1008, "ORA-01008: not all variables bound (" + string.Join(", ", missing) + ")", null);
            }
            return cmd;
        }

        static object BindValue(OracleParameter p, int arrayIndex)
        {
            object v = p.Value;
            if (arrayIndex >= 0 && v is Array arr && !(v is byte[]) && !(v is char[]))
                v = arrayIndex < arr.Length ? arr.GetValue(arrayIndex) : null;
            v = Convert(v, p);
            return v ?? DBNull.Value;
        }

        static object Convert(object v, OracleParameter p)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case string s:
                    if (s.Length == 0) return null;
                    if (p.OracleDbTypeSet && IsNumeric(p.OracleDbType) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        return Math.Floor(d) == d && Math.Abs(d) < 9e18 ? (object)(long)d : d;
                    return s;
                case char c: return c.ToString();
                case char[] cs: return cs.Length == 0 ? null : new string(cs);
                case DateTime dt: return dt.ToString(OracleFunctions.DateForm, CultureInfo.InvariantCulture);
                case DateTimeOffset dto: return dto.LocalDateTime.ToString(OracleFunctions.DateForm, CultureInfo.InvariantCulture);
                case bool b: return b ? 1L : 0L;
                case decimal m:
                    if (decimal.Truncate(m) == m && m >= long.MinValue && m <= long.MaxValue) return (long)m;
                    return (double)m;
                case byte[] bytes: return bytes;
                case Enum e: return System.Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case float f: return (double)f;
                case double _:
                case long _:
                case int _:
                case short _:
                case byte _:
                case sbyte _:
                case ushort _:
                case uint _:
                    if (p.OracleDbTypeSet && IsCharacter(p.OracleDbType)) return OracleFunctions.Text(v);
                    return v;
                case ulong u: return (double)u;
                default: return System.Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        static bool IsNumeric(OracleDbType t) =>
            t == OracleDbType.Int16 || t == OracleDbType.Int32 || t == OracleDbType.Int64 || t == OracleDbType.Decimal ||
            t == OracleDbType.Double || t == OracleDbType.Single || t == OracleDbType.BinaryDouble || t == OracleDbType.BinaryFloat ||
            t == OracleDbType.Byte;

        static bool IsCharacter(OracleDbType t) =>
            t == OracleDbType.Char || t == OracleDbType.NChar || t == OracleDbType.Varchar2 || t == OracleDbType.NVarchar2 ||
            t == OracleDbType.Clob || t == OracleDbType.NClob || t == OracleDbType.Long;
    }
}
