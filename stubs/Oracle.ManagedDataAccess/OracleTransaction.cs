// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file: OracleTransaction (a SQLite transaction on the connection; every
// command of the connection runs in it until Commit or Rollback), OracleException, and the namespace
// Oracle.ManagedDataAccess.Types, which this project imports.
// Approximation: the isolation level is only reported; SQLite serializes writers on the whole file.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleTransaction : DbTransaction
    {
        OracleConnection _connection;
        SqliteTransaction _sqlite;
        readonly IsolationLevel _isolationLevel;

        internal OracleTransaction(OracleConnection connection, SqliteTransaction sqlite, IsolationLevel isolationLevel)
        {
            _connection = connection;
            _sqlite = sqlite;
            _isolationLevel = isolationLevel;
        }

        internal SqliteTransaction Sqlite => _sqlite;

        /// <summary>The connection, or null once the transaction has been committed or rolled back.</summary>
        public new OracleConnection Connection => _connection;

        protected override DbConnection DbConnection => _connection;

        public override IsolationLevel IsolationLevel => _isolationLevel;

        public override void Commit()
        {
            if (_sqlite == null) throw new InvalidOperationException("Transaction has already been committed or is not pending");
            try { _sqlite.Commit(); }
            catch (SqliteException ex) { throw OracleException.From(ex, null); }
            Finish();
        }

        public override void Rollback()
        {
            if (_sqlite == null) throw new InvalidOperationException("Transaction has already been rolled back or is not pending");
            try { _sqlite.Rollback(); }
            catch (SqliteException ex) { throw OracleException.From(ex, null); }
            Finish();
        }

        /// <summary>Called when the connection closes: SQLite rolls the work back.</summary>
        internal void Forget()
        {
            _sqlite?.Dispose();
            _sqlite = null;
            _connection = null;
        }

        void Finish()
        {
            _sqlite.Dispose();
            _sqlite = null;
            if (_connection != null && _connection.CurrentTransaction == this) _connection.CurrentTransaction = null;
            _connection = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _sqlite != null)
            {
                try { _sqlite.Rollback(); } catch (SqliteException) { }
                Finish();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Error raised by the stand-in. Message is SQLite's message (or an ORA- text); Number its error code.</summary>
    public sealed class OracleException : DbException
    {
        readonly int _number;

        internal OracleException(int number, string message, Exception inner) : base(message, inner)
        {
            _number = number;
        }

        public int Number => _number;

        public override int ErrorCode => _number;

        internal static OracleException From(SqliteException ex, string translatedSql)
        {
            var e = new OracleException(ex.SqliteErrorCode, ex.Message, ex);
            if (translatedSql != null) e.Data["SqliteSql"] = translatedSql;
            return e;
        }
    }
}

namespace Oracle.ManagedDataAccess.Types
{
    /// <summary>As in ODP.NET: a value that can be null. Present so that `using Oracle.ManagedDataAccess.Types;` compiles.</summary>
    public interface INullable
    {
        bool IsNull { get; }
    }
}
