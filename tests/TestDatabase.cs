/*
 * Builds a separate database for each instance in its own temporary folder, creating the tables
 * from schema.sql, and gives tests sessions on it. Run and Scalar each open and dispose a
 * connection per call, so seeded rows are committed before the code under test reads them. Session
 * hands back a connection that is already open and stays with the session object.
 */
using System;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace dematInstructions.Tests
{
    /// <summary>
    /// A fresh database made from src/schema.sql, and a session on it as the front end sets one up.
    /// </summary>
    internal sealed class TestDatabase
    {
        /// <summary>
        /// A new temporary directory per instance, so tests never share a database file.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("deminst").FullName;

        public TestDatabase()
        {
            using (OracleConnection loConn = Open())
            {
                string[] laLines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
                // Lines starting with "--" are dropped and the rest is split on every ';', so
                // schema.sql must use ';' only to end statements.
                foreach (string lcStatement in string.Join("\n", Array.FindAll(laLines, l => !l.StartsWith("--"))).Split(';'))
                {
                    // Skips the empty piece after the last ';' and any blank stretches.
                    if (lcStatement.Trim() != "")
                    {
                        Execute(loConn, lcStatement);
                    }
                }
            }
        }

        public OracleConnection Open()
        {
            OracleConnection loConn = new OracleConnection("Data Source=" + Path.Combine(Folder, "backoffice.db"));
            loConn.Open();
            return loConn;
        }

        /// <summary>A session of firm F1 for year 2024-2025, with an open connection.</summary>
        public Ldcommon.ldclasslibrary Session(string tcBranchid = "HO")
        {
            return new Ldcommon.ldclasslibrary
            {
                gcConn = Open(), gcFirmnumber = "F1", gcUserid = "USER1", gcBranchid = tcBranchid,
                gcBranchcode = "BR1", gcFinancialyear = "2024-2025"
            };
        }

        /// <summary>Runs one statement, binding the values in order.</summary>
        public void Run(string tcSql, params object[] taValues)
        {
            using (OracleConnection loConn = Open())
            {
                Execute(loConn, tcSql, taValues);
            }
        }

        public object Scalar(string tcSql)
        {
            using (OracleConnection loConn = Open())
            using (OracleCommand loCommand = loConn.CreateCommand())
            {
                loCommand.CommandText = tcSql;
                // Returns the first column of the first row, which is DBNull when that value is
                // null.
                return loCommand.ExecuteScalar();
            }
        }

        private static void Execute(OracleConnection toConn, string tcSql, params object[] taValues)
        {
            using (OracleCommand loCommand = toConn.CreateCommand())
            {
                loCommand.CommandText = tcSql;
                foreach (object loValue in taValues)
                {
                    // Null values become DBNull.Value, the form ADO.NET uses to send SQL NULL.
                    loCommand.Parameters.Add(new OracleParameter { Value = loValue ?? DBNull.Value });
                }
                loCommand.ExecuteNonQuery();
            }
        }
    }
}
