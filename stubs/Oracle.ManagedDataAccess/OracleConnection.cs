// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. It has the ODP.NET members this project calls (OracleConnection, OracleCommand,
// OracleParameter(Collection), OracleDataAdapter, OracleTransaction, OracleDbType) and hands the SQL,
// rewritten by SqlTranslator.cs, to SQLite through Microsoft.Data.Sqlite, with the Oracle functions the
// SQL uses registered as SQLite user functions (OracleFunctions.cs). No SQL is answered by the stand-in
// itself: every statement really runs in the SQLite file.
//
// This file: OracleConnection and OracleTransaction. The connection string is `Data Source=<sqlite file
// path>` (other keys, such as User Id or Password, are ignored). Commands on a connection with an open
// transaction run in that transaction whether or not their Transaction is set (as in Oracle, where the
// transaction belongs to the session); commands outside a transaction commit at once.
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
//  * Locking: SQLite locks the whole file while a transaction writes; the isolation level is always
//    reported as ReadCommitted.
//  * Errors are SQLite's own exceptions (SqliteException, a DbException, with SQLite's message; an Oracle
//    error the stand-in raises itself, such as ORA-01722, comes inside it), not OracleException.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection
    {
        SqliteConnection _sqlite;

        public OracleConnection() { }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; } = "";

        public override string Database => "";

        public override string DataSource =>
            new DbConnectionStringBuilder { ConnectionString = ConnectionString }.TryGetValue("Data Source", out object v) ? v.ToString().Trim() : "";

        public override string ServerVersion => _sqlite?.ServerVersion;

        public override ConnectionState State => _sqlite?.State ?? ConnectionState.Closed;

        public override void Open()
        {
            _sqlite ??= new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DataSource, Pooling = false }.ToString());
            _sqlite.Open();
            OracleFunctions.Register(_sqlite);
        }

        public override void Close()
        {
            CurrentTransaction?.End(null);
            _sqlite?.Close();
        }

        public new OracleCommand CreateCommand() => new OracleCommand { Connection = this };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new OracleTransaction BeginTransaction() => CurrentTransaction = new OracleTransaction(this, _sqlite.BeginTransaction());

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException("ChangeDatabase is not supported");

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

        internal OracleTransaction CurrentTransaction { get; set; }

        internal SqliteConnection Sqlite => _sqlite;

        /// <summary>Column names of a table or view (PRAGMA table_info); empty when the table is unknown.</summary>
        internal ISet<string> ColumnsOf(string table)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _sqlite.CreateCommand())
            {
                cmd.Transaction = CurrentTransaction?.Sqlite;
                cmd.CommandText = "SELECT name FROM pragma_table_info(@t)";
                cmd.Parameters.AddWithValue("@t", table);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) set.Add(r.GetString(0));
            }
            return set;
        }
    }

    /// <summary>A SQLite transaction on the connection: every command of the connection runs in it until Commit or Rollback.</summary>
    public sealed class OracleTransaction : DbTransaction
    {
        internal OracleTransaction(OracleConnection connection, SqliteTransaction sqlite)
        {
            Connection = connection;
            Sqlite = sqlite;
        }

        internal SqliteTransaction Sqlite { get; private set; }

        /// <summary>The connection, or null once the transaction has been committed or rolled back.</summary>
        public new OracleConnection Connection { get; private set; }

        protected override DbConnection DbConnection => Connection;

        public override IsolationLevel IsolationLevel => IsolationLevel.ReadCommitted;

        public override void Commit() => End(true);

        public override void Rollback() => End(false);

        /// <summary>Commits (true), rolls back (false) or drops (null: SQLite rolls back) the transaction and detaches it.</summary>
        internal void End(bool? commit)
        {
            if (Sqlite == null) throw new InvalidOperationException("Transaction has already been committed or rolled back");
            if (commit == true) Sqlite.Commit();
            else if (commit == false) Sqlite.Rollback();
            Sqlite.Dispose();
            Sqlite = null;
            if (Connection.CurrentTransaction == this) Connection.CurrentTransaction = null;
            Connection = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Sqlite != null) End(null);
            base.Dispose(disposing);
        }
    }
}
