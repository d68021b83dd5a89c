// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file: OracleDataAdapter (Fill of a DataTable or DataSet; it opens a closed
// connection and closes it again, as DbDataAdapter does) and ResultLoader, which builds the rows itself.
//
// Column types of a filled table: a column's declared type where SQLite knows it (DATE/TIMESTAMP ->
// DateTime; NUMBER, INTEGER, NUMERIC, FLOAT... -> decimal, as Oracle gives; VARCHAR2, CHAR and other text
// -> string; BLOB/RAW -> byte[]). An expression column takes the storage class of its values (integer or
// real -> decimal, text -> string, text all in the stand-in's date form 'yyyy-MM-dd HH:mm:ss' -> DateTime,
// mixed -> string) and is string when there are no values: never byte[] for an empty result. A declared
// column whose values do not fit its type (text in a NUMBER column) falls back to string.
// Column names: unquoted names come back upper-case as in Oracle, quoted aliases as written; a repeated
// name gets 1, 2... appended as ADO.NET does. Filling an existing table adds rows to it and matches the
// columns by name, case-insensitively; result columns it lacks are added.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter() { }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
        {
            SelectCommand = new OracleCommand(selectCommandText, selectConnection);
        }

        public new OracleCommand SelectCommand
        {
            get => (OracleCommand)base.SelectCommand;
            set => base.SelectCommand = value;
        }

        protected override int Fill(DataTable[] dataTables, int startRecord, int maxRecords, IDbCommand command, CommandBehavior behavior)
        {
            if (dataTables == null || dataTables.Length == 0 || dataTables[0] == null) throw new ArgumentNullException(nameof(dataTables));
            return Run(command, cmd => cmd.LoadInto(dataTables[0], AcceptChangesDuringFill, startRecord, maxRecords));
        }

        protected override int Fill(DataSet dataSet, int startRecord, int maxRecords, string srcTable, IDbCommand command, CommandBehavior behavior)
        {
            if (dataSet == null) throw new ArgumentNullException(nameof(dataSet));
            string name = string.IsNullOrEmpty(srcTable) ? "Table" : srcTable;
            DataTable table = dataSet.Tables.Contains(name) ? dataSet.Tables[name] : dataSet.Tables.Add(name);
            return Run(command, cmd => cmd.LoadInto(table, AcceptChangesDuringFill, startRecord, maxRecords));
        }

        static int Run(IDbCommand command, Func<OracleCommand, int> load)
        {
            var cmd = command as OracleCommand ?? throw new InvalidOperationException("The SelectCommand property has not been initialized");
            var conn = cmd.Connection ?? throw new InvalidOperationException("The SelectCommand has no connection");
            bool opened = false;
            if (conn.State != ConnectionState.Open) { conn.Open(); opened = true; }
            try
            {
                return load(cmd);
            }
            finally
            {
                if (opened) conn.Close();
            }
        }
    }

    internal static class ResultLoader
    {
        enum Kind { String, Decimal, Date, Bytes }

        public static void Load(SqliteDataReader reader, DataTable table, ISet<string> quotedNames, bool acceptChanges, int startRecord, int maxRecords)
        {
            int n = reader.FieldCount;
            if (n == 0) return;
            // declared types: only for columns that come straight from a table column (not expressions)
            var declared = new string[n];
            DataTable schema = null;
            try { schema = reader.GetSchemaTable(); }
            catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException) { }
            for (int i = 0; schema != null && i < n && i < schema.Rows.Count; i++)
            {
                DataRow s = schema.Rows[i];
                bool expr = s["IsExpression"] is bool b && b;
                string dtn = s["DataTypeName"] as string;
                if (!expr && !string.IsNullOrEmpty(dtn) && !dtn.Equals("BLOB", StringComparison.OrdinalIgnoreCase)) declared[i] = dtn;
            }

            var rows = new List<object[]>();
            int seen = 0;
            while (reader.Read())
            {
                if (seen++ < startRecord) continue;
                if (maxRecords > 0 && rows.Count >= maxRecords) continue;
                var values = new object[n];
                for (int i = 0; i < n; i++) values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }

            // names
            var names = new string[n];
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                string name = reader.GetName(i) ?? "";
                if (!quotedNames.Contains(name)) name = name.ToUpperInvariant();
                if (name.Length == 0) name = "Column";
                if (used.Contains(name) || name == "Column")
                {
                    int k = 1;
                    while (used.Contains(name + k.ToString(CultureInfo.InvariantCulture))) k++;
                    name += k.ToString(CultureInfo.InvariantCulture);
                }
                used.Add(name);
                names[i] = name;
            }

            // types and values
            var kinds = new Kind[n];
            for (int i = 0; i < n; i++)
            {
                kinds[i] = Decide(declared[i], rows, i);
                foreach (var r in rows) r[i] = Coerce(r[i], kinds[i]);
            }

            var map = new int[n];
            for (int i = 0; i < n; i++)
            {
                DataColumn col = table.Columns.Contains(names[i]) ? table.Columns[names[i]] : table.Columns.Add(names[i], TypeOf(kinds[i]));
                map[i] = col.Ordinal;
            }

            table.BeginLoadData();
            try
            {
                foreach (var r in rows)
                {
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < n; i++)
                    {
                        DataColumn col = table.Columns[map[i]];
                        values[map[i]] = r[i] == null ? DBNull.Value : Fit(r[i], col.DataType);
                    }
                    table.LoadDataRow(values, acceptChanges);
                }
            }
            finally
            {
                table.EndLoadData();
            }
        }

        static Type TypeOf(Kind k) =>
            k == Kind.Decimal ? typeof(decimal) : k == Kind.Date ? typeof(DateTime) : k == Kind.Bytes ? typeof(byte[]) : typeof(string);

        static Kind Decide(string declared, List<object[]> rows, int i)
        {
            if (declared != null)
            {
                string d = declared.ToUpperInvariant();
                Kind k;
                if (d.Contains("INTERVAL")) k = Kind.String;
                else if (d.Contains("DATE") || d.Contains("TIME")) k = Kind.Date;
                else if (d.Contains("CHAR") || d.Contains("CLOB") || d.Contains("TEXT") || d.Contains("STRING") || d.Contains("ROWID")) k = Kind.String;
                else if (d.Contains("BLOB") || d.Contains("RAW") || d.Contains("BFILE")) k = Kind.Bytes;
                else if (d.Contains("NUM") || d.Contains("INT") || d.Contains("DEC") || d.Contains("FLOAT") || d.Contains("REAL") ||
                         d.Contains("DOUB")) k = Kind.Decimal;
                else k = Kind.String;
                bool fits = true;
                foreach (var r in rows)
                    if (r[i] != null && !Fits(r[i], k)) { fits = false; break; }
                if (fits) return k;
            }
            bool any = false, allNumbers = true, allDates = true, allBytes = true, allText = true;
            foreach (var r in rows)
            {
                object v = r[i];
                if (v == null) continue;
                any = true;
                bool number = v is long || v is double;
                allNumbers &= number;
                allBytes &= v is byte[];
                allText &= v is string;
                allDates &= v is string s && OracleFunctions.IsCanonicalDate(s);
            }
            if (!any) return Kind.String;
            if (allNumbers) return Kind.Decimal;
            if (allText && allDates) return Kind.Date;
            if (allBytes) return Kind.Bytes;
            return Kind.String;
        }

        static bool Fits(object v, Kind k)
        {
            switch (k)
            {
                case Kind.Decimal: return TryDecimal(v, out _);
                case Kind.Date: return OracleFunctions.TryDate(v, out _);
                case Kind.Bytes: return v is byte[];
                default: return true;
            }
        }

        static bool TryDecimal(object v, out decimal m)
        {
            m = 0;
            switch (v)
            {
                case long l: m = l; return true;
                case double d:
                    if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > 7.9e28) return false;
                    m = (decimal)d;
                    return true;
                case string s: return decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m);
                default: return false;
            }
        }

        static object Coerce(object v, Kind k)
        {
            if (v == null) return null;
            switch (k)
            {
                case Kind.Decimal: return TryDecimal(v, out decimal m) ? m : (object)OracleFunctions.Text(v);
                case Kind.Date: return OracleFunctions.TryDate(v, out DateTime d) ? d : (object)OracleFunctions.Text(v);
                case Kind.Bytes: return v;
                default: return v is byte[] ? v : OracleFunctions.Text(v);
            }
        }

        /// <summary>A value for an existing column of another type.</summary>
        static object Fit(object v, Type target)
        {
            if (target.IsInstanceOfType(v) || target == typeof(object)) return v;
            if (target == typeof(string))
            {
                if (v is DateTime dt) return dt.ToString(OracleFunctions.DateForm, CultureInfo.InvariantCulture);
                if (v is decimal m) return OracleFunctions.DecimalText(m);
                return OracleFunctions.Text(v);
            }
            if (target == typeof(DateTime) && v is string s && OracleFunctions.TryDate(s, out DateTime d)) return d;
            try
            {
                return Convert.ChangeType(v, target, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                return v;   // DataTable reports the mismatch, as ADO.NET does
            }
        }
    }
}
