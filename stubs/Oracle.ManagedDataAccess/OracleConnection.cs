// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. It has the ODP.NET surface this project uses (OracleConnection, OracleCommand,
// OracleParameter(Collection), OracleDataAdapter, OracleTransaction, OracleDbType, OracleException) and
// hands the SQL, rewritten by SqlTranslator.cs, to SQLite through Microsoft.Data.Sqlite, with Oracle's
// functions registered as SQLite user functions (OracleFunctions.cs). No SQL is answered by the
// stand-in itself: every statement really runs in the SQLite file.
//
// This file: OracleConnection. Its connection string is `Data Source=<sqlite file path>` (other keys,
// such as User Id or Password, are ignored). Commands on a connection with an open transaction run in
// that transaction whether or not their Transaction is set (as in Oracle, where the transaction belongs
// to the session); commands outside a transaction commit at once.
//
// Approximations of the whole stand-in (details at the top of each file):
//  * '' is NULL: empty-string literals and empty-string parameter values become NULL; the functions give
//    NULL for an empty result. Text already stored as '' in the file stays '' (SQLite compares it as a value).
//  * Dates are stored and compared as text 'yyyy-MM-dd HH:mm:ss'; date arithmetic (date - 1) is not
//    supported. Filled columns declared DATE come back as DateTime, and so do untyped result columns whose
//    values are all in that form.
//  * Data types follow SQLite's affinity rules: a text value in a NUMBER column that does not look like a
//    number stays text, where Oracle would raise ORA-01722.
//  * Old-style (+) outer joins are rewritten to LEFT JOINs for comma-joined FROM lists; elsewhere the
//    (+) is dropped (inner join).
//  * Locks: FOR UPDATE [WAIT n] is dropped; SQLite locks the whole file while a transaction writes.
//  * Exceptions are OracleException (a DbException) whose Message is SQLite's message, or an ORA- text
//    for what the stand-in itself checks (ORA-01008 not all variables bound).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection, ICloneable
    {
        string _connectionString = "";
        SqliteConnection _sqlite;
        readonly Dictionary<string, ISet<string>> _columns = new Dictionary<string, ISet<string>>(StringComparer.OrdinalIgnoreCase);

        public OracleConnection() { }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (State != ConnectionState.Closed) throw new InvalidOperationException("The connection string cannot be changed while the connection is open");
                _connectionString = value ?? "";
            }
        }

        public override string Database => "";

        public override string DataSource
        {
            get
            {
                var b = new DbConnectionStringBuilder { ConnectionString = _connectionString };
                foreach (var key in new[] { "Data Source", "DataSource", "Filename" })
                    if (b.TryGetValue(key, out object v) && v != null && v.ToString().Trim().Length > 0) return v.ToString().Trim();
                return "";
            }
        }

        public override string ServerVersion => "SQLite " + (_sqlite?.ServerVersion ?? "");

        public override ConnectionState State => _sqlite == null ? ConnectionState.Closed : _sqlite.State;

        public override void Open()
        {
            if (State == ConnectionState.Open) throw new InvalidOperationException("The connection is already open");
            string file = DataSource;
            if (file.Length == 0) throw new InvalidOperationException("The connection string has no Data Source (the SQLite file)");
            if (_sqlite == null)
            {
                var b = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, Mode = SqliteOpenMode.ReadWriteCreate };
                _sqlite = new SqliteConnection(b.ToString());
            }
            try
            {
                _sqlite.Open();
            }
            catch (SqliteException ex)
            {
                throw OracleException.From(ex, null);
            }
            OracleFunctions.Register(_sqlite);
            _columns.Clear();
        }

        public override void Close()
        {
            if (_sqlite == null) return;
            CurrentTransaction?.Forget();
            CurrentTransaction = null;
            _sqlite.Close();
        }

        public new OracleCommand CreateCommand() => new OracleCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new OracleTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

        public new OracleTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            if (State != ConnectionState.Open) throw new InvalidOperationException("Connection must be open for this operation");
            if (CurrentTransaction != null) throw new InvalidOperationException("Connection is already part of a local or a distributed transaction");
            try
            {
                CurrentTransaction = new OracleTransaction(this, _sqlite.BeginTransaction(), isolationLevel);
            }
            catch (SqliteException ex)
            {
                throw OracleException.From(ex, null);
            }
            return CurrentTransaction;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

        public override void ChangeDatabase(string databaseName) =>
            throw new NotSupportedException("ChangeDatabase is not supported");

        public object Clone() => new OracleConnection(_connectionString);

        protected override void Dispose(bool disposing)
        {
            if (disposing && _sqlite != null)
            {
                Close();
                _sqlite.Dispose();
                _sqlite = null;
            }
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------ for the other stand-in classes

        internal OracleTransaction CurrentTransaction { get; set; }

        internal SqliteConnection Sqlite => _sqlite;

        /// <summary>Column names of a table or view (PRAGMA table_info), cached until the next DDL.</summary>
        internal ISet<string> ColumnsOf(string table)
        {
            if (string.IsNullOrEmpty(table) || _sqlite == null || _sqlite.State != ConnectionState.Open) return null;
            if (_columns.TryGetValue(table, out var cached)) return cached;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _sqlite.CreateCommand())
            {
                cmd.Transaction = CurrentTransaction?.Sqlite;
                cmd.CommandText = "SELECT name FROM pragma_table_info(@t)";
                cmd.Parameters.AddWithValue("@t", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) set.Add(r.GetString(0));
            }
            ISet<string> result = set.Count == 0 ? null : set;
            _columns[table] = result;
            return result;
        }

        internal void SchemaChanged() => _columns.Clear();
    }
}
