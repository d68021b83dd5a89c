using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Xunit;

namespace dematInstructions.Tests
{
    /// <summary>
    /// The jobs that stop before their result: each is driven to an early check of its own, or as far
    /// as its first hidden string. A job whose catch block needs a hidden string itself lets that
    /// second lookup's exception out, so the ids asked for are read as they are thrown.
    /// </summary>
    public class EarlyStopTests
    {
        /// <summary>
        /// Lies inside the range Setup writes; tests that need a failing date check use the day
        /// after that range ends.
        /// </summary>
        private static readonly DateTime gdExecution = new DateTime(2025, 3, 5);

        /// <summary>
        /// Runs a job and returns the ids of the hidden strings it asked for, in order, with the
        /// exception that left it (null when it returned).
        /// </summary>
        private static List<int> Hiddenids(Action toJob, out Exception toEscaped)
        {
            // Ids are kept in the order the exceptions were raised, including those the job
            // catches itself.
            List<int> laIds = new List<int>();
            // FirstChanceException fires for the whole AppDomain, on the throwing thread;
            // recording only this thread keeps exceptions from tests running at the same time out
            // of the list.
            int lnThread = Environment.CurrentManagedThreadId;
            EventHandler<FirstChanceExceptionEventArgs> loRecord = (toSender, toArgs) =>
            {
                // The pattern is anchored at both ends, so a message with text before or after it
                // does not match.
                Match loMatch = Regex.Match(toArgs.Exception.Message, @"^Hidden string (\d+) is not part of this source$");
                if (Environment.CurrentManagedThreadId == lnThread && loMatch.Success)
                {
                    laIds.Add(Convert.ToInt32(loMatch.Groups[1].Value));
                }
            };
            toEscaped = null;
            // The handler is added just before the job runs and removed in finally, so it never
            // outlives this call, even when the job throws.
            AppDomain.CurrentDomain.FirstChanceException += loRecord;
            try
            {
                toJob();
            }
            catch (Exception loEx)
            {
                // An escaping exception is handed back instead of failing the test here, so
                // callers can assert on its message.
                toEscaped = loEx;
            }
            finally
            {
                AppDomain.CurrentDomain.FirstChanceException -= loRecord;
            }
            return laIds;
        }

        /// <summary>The setup row of firm F1 for 2024-2025, with each job's pair of dates spanning the year.</summary>
        private static void Setup(TestDatabase toDb)
        {
            DateTime ldFrom = new DateTime(2024, 4, 1), ldTo = new DateTime(2025, 3, 31);
            // The eight values bind in order to :a through :h, so each of the four from/to pairs,
            // including quarterstart and quarterend, gets the same range.
            toDb.Run("insert into setupparameters (firmnumber, financialyear, onorafterdate, normafterdate, fromdate, upto, f_02000, f_02050, quarterstart, quarterend) "
                + "values ('F1', '2024-2025', :a, :b, :c, :d, :e, :f, :g, :h)", ldFrom, ldTo, ldFrom, ldTo, ldFrom, ldTo, ldFrom, ldTo);
        }

        /// <summary>Writes a table with its schema, as DataTable.ReadXml needs it.</summary>
        private static string Xmlfile(TestDatabase toDb, string tcName, DataTable toTable)
        {
            string lcFile = Path.Combine(toDb.Folder, tcName);
            // WriteSchema stores the column types in the file; DataTable.ReadXml cannot infer a
            // schema and throws on a file without one.
            toTable.WriteXml(lcFile, XmlWriteMode.WriteSchema);
            return lcFile;
        }

        [Fact]
        public void Iciciexport_with_no_current_DM_slip_book_returns_null_with_E_T_no_values()
        {
            TestDatabase loDb = new TestDatabase();
            // istacur 0 marks the only DM slip book as not current, so the job finds none.
            loDb.Run("insert into slipbook (firm_number, istacur, slipmodule, iseriesno, bcnty2) values ('F1', 0, 'DM', 41, 'B1')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // An empty table is enough, as the job returns before reading any rows.
            DataTable loResult = new deminst().Iciciexport("", new DataTable(), gdExecution, 0, "", loDb.Folder, "IN300001", 1, loLdcommon, new LdAddon.ldclasslibrary(), 0, "1", "", 0);

            Assert.Null(loResult);
            Assert.Equal("E T no values found in slipbook table", loLdcommon.gcErrormessage);
            // The job closes the session connection on this early return.
            Assert.Equal(ConnectionState.Closed, loLdcommon.gcConn.State);
        }

        [Fact]
        public void Iciciexport_takes_the_next_serial_from_the_slip_book_and_stops_at_hidden_string_2459()
        {
            TestDatabase loDb = new TestDatabase();
            // The same row with istacur 1 lets the job find a current slip book and go on.
            loDb.Run("insert into slipbook (firm_number, istacur, slipmodule, iseriesno, bcnty2) values ('F1', 1, 'DM', 41, 'B1')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            List<int> laIds = Hiddenids(() => new deminst().Iciciexport("", new DataTable(), gdExecution, 0, "", loDb.Folder, "IN300001", 1, loLdcommon,
                new LdAddon.ldclasslibrary(), 0, "1", "", 0), out Exception loEscaped);

            Assert.Equal(new[] { 2459 }, laIds);
            // This job catches the exception itself and returns; the message reaches
            // gcErrormessage behind the "E T " prefix.
            Assert.Null(loEscaped);
            Assert.StartsWith("E T Hidden string 2459 is not part of this source", loLdcommon.gcErrormessage);
            Assert.Equal(ConnectionState.Closed, loLdcommon.gcConn.State);
            // The stop leaves the slip book's iseriesno unchanged at 41.
            Assert.Equal(41m, loDb.Scalar("select iseriesno from slipbook"));
        }

        [Fact]
        public void BentoclientInstruction_with_the_date_outside_the_setup_range_returns_null_with_setup_date_not_defined_also_when_called_again()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The second call, on a new connection, finds the session's adapter let go by the first.
            for (int lnCall = 1; lnCall <= 2; lnCall++)
            {
                // ??= opens a fresh connection only when the previous call has set gcConn to null,
                // which the asserts below require.
                loLdcommon.gcConn ??= loDb.Open();
                // The instruction date is the day after the setup range, so the job returns at its
                // setup date check.
                DataSet loResult = new deminst().BentoclientInstruction(loLdcommon, new Ldmasters.ldclasslibrary(), "IN300001", "NSDL", "NSE", new DateTime(2025, 4, 1),
                    false, "", "", new LdAddon.ldclasslibrary(), 0, 1, 0, 0);

                Assert.Null(loResult);
                Assert.Equal("Setup date not defined for instruction date given", loLdcommon.gcErrormessage);
                Assert.Null(loLdcommon.gcConn);
            }
        }

        [Fact]
        public void BentoclientInstruction_past_the_setup_and_dp_master_stops_at_hidden_string_2577()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            // An active dpdepmaster row for this firm and dp id takes the job past its dp master
            // check.
            loDb.Run("insert into dpdepmaster (firmnumber, dpid, active) values ('F1', 'IN300001', 1)");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataSet loResult = new deminst().BentoclientInstruction(loLdcommon, new Ldmasters.ldclasslibrary(), "IN300001", "NSDL", "NSE", gdExecution,
                false, "", "", new LdAddon.ldclasslibrary(), 0, 1, 0, 0);

            Assert.Null(loResult);
            // The LDC-0012 prefix shows the job caught the exception and wrote it to its message
            // instead of letting it out.
            Assert.StartsWith("LDC-0012:Method Name :Hidden string 2577 is not part of this source", loLdcommon.gcErrormessage);
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void BentoclientInstructionadd_with_the_date_outside_the_setup_range_returns_null_with_beyond_current_accounting_year()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // Both XML paths are empty; the date check returns before they cause a failure.
            DataSet loResult = new deminst().BentoclientInstructionadd(loLdcommon, new Ldmasters.ldclasslibrary(), "", "", "IN300001", "NSDL", "NSE", new DateTime(2025, 4, 1),
                false, "", "", "", 0, 0, "", 1, 0, 0);

            Assert.Null(loResult);
            Assert.Equal("Execution date beyond current accounting year", loLdcommon.gcErrormessage);
        }

        [Fact]
        public void BentoclientInstructionadd_numbering_a_row_stops_at_hidden_string_69655()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            // The table is named because WriteXml refuses a table with no name.
            DataTable loInstructions = new DataTable("instructions");
            foreach (string lcColumn in new[] { "F_00200", "F_00400", "P_00400", "F_52900", "F_52950", "F_00390" })
            {
                loInstructions.Columns.Add(lcColumn, typeof(string));
            }
            // These three columns are typed long, matching the L literals in the row below.
            foreach (string lcColumn in new[] { "F_07598", "F_70002", "SVC_BNK_SLIP" })
            {
                loInstructions.Columns.Add(lcColumn, typeof(long));
            }
            // One instruction for client C1 at the dp id and depository passed to the job, with
            // F_70002 set to 7.
            loInstructions.Rows.Add("C1", "NSDL", "IN300001", "", "", "", 0L, 7L, 0L);
            DataTable loSlipbooks = new DataTable("slipbooks");
            loSlipbooks.Columns.Add("P_00400", typeof(string));
            loSlipbooks.Columns.Add("F_00400", typeof(string));
            loSlipbooks.Columns.Add("F_00425", typeof(long));
            loSlipbooks.Columns.Add("F_00390", typeof(string));
            loSlipbooks.Columns.Add("F_00460", typeof(int));
            // A slip book row for the same dp id and depository.
            loSlipbooks.Rows.Add("IN300001", "NSDL", 10L, "A", 3);
            string lcInstructionfile = Xmlfile(loDb, "instructions.xml", loInstructions);
            string lcSlipbookfile = Xmlfile(loDb, "slipbooks.xml", loSlipbooks);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            List<int> laIds = Hiddenids(() => new deminst().BentoclientInstructionadd(loLdcommon, new Ldmasters.ldclasslibrary(), lcSlipbookfile, lcInstructionfile,
                "IN300001", "NSDL", "NSE", gdExecution, false, "", "", "", 0, 0, "", 1, 0, 0), out Exception loEscaped);

            // 69655 is raised while the row is numbered; the catch block then asks for 48896, and
            // that exception escapes, so loEscaped carries its message.
            Assert.Equal(new[] { 69655, 48896 }, laIds);
            Assert.Equal("Hidden string 48896 is not part of this source", loEscaped.Message);
        }

        [Fact]
        public void Export_of_a_bentopool_file_stops_at_hidden_string_80870()
        {
            TestDatabase loDb = new TestDatabase();
            DataTable loBentopool = new DataTable("bentopool");
            loBentopool.Columns.Add("ccltref", typeof(string));
            loBentopool.Rows.Add("C1");
            // The file goes into the test folder under the name passed to Export below.
            Xmlfile(loDb, "bentopool.xml", loBentopool);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The folder is passed with a trailing separator; together with "bentopool.xml" it
            // names the file written above.
            List<int> laIds = Hiddenids(() => new deminst().Export("", "", "IN300001", 0, 0, loDb.Folder + Path.DirectorySeparatorChar, "bentopool.xml", gdExecution,
                1, loLdcommon, 0, new LdAddon.ldclasslibrary(), 0, "1", "", 0, "NSDL", "", "", 0), out Exception loEscaped);

            // Same two-step pattern: 80870 in the job's body, then 48872 from its catch block,
            // which escapes.
            Assert.Equal(new[] { 80870, 48872 }, laIds);
            Assert.Equal("Hidden string 48872 is not part of this source", loEscaped.Message);
        }

        [Fact]
        public void CdslInterdepositoryexport_stops_at_hidden_string_82772_its_first_statement()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The stop comes at the first statement, so the empty table and the other arguments
            // are never read.
            List<int> laIds = Hiddenids(() => new deminst().cdslInterdepositoryexport("", new DataTable(), gdExecution, 0, "", loDb.Folder, "12010900", loLdcommon,
                0, "1", "", 0), out Exception loEscaped);

            Assert.Equal(new[] { 82772, 48872 }, laIds);
            Assert.Equal("Hidden string 48872 is not part of this source", loEscaped.Message);
        }

        [Fact]
        public void Cdslpledge_of_a_company_stops_at_hidden_string_86116()
        {
            TestDatabase loDb = new TestDatabase();
            DataTable loPledges = new DataTable();
            loPledges.Columns.Add("Companyname", typeof(string));
            loPledges.Rows.Add("O'NEIL SECURITIES");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // A single company row is enough to reach 86116.
            List<int> laIds = Hiddenids(() => new deminst().cdslpledge("", loPledges, gdExecution, loDb.Folder, "12010900", loLdcommon, 0, new LdAddon.ldclasslibrary()),
                out Exception loEscaped);

            Assert.Equal(new[] { 86116, 48896 }, laIds);
            Assert.Equal("Hidden string 48896 is not part of this source", loEscaped.Message);
        }

        [Fact]
        public void EarlyPayininstruction_with_a_missing_slip_book_file_returns_null_with_file_does_not_exist()
        {
            TestDatabase loDb = new TestDatabase();
            // Only a path is built; no file is created, so the job's existence check fails.
            string lcSlipbookfile = Path.Combine(loDb.Folder, "slipbook.xml");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataSet loResult = new deminst().EarlyPayininstruction(loLdcommon, 0, lcSlipbookfile, "IN300001", "NSDL", 1, "NSE", gdExecution, 1, 0, 0,
                "", "", "", 0, 0, "", "", false, gdExecution);

            Assert.Null(loResult);
            Assert.Equal("File[" + lcSlipbookfile + "] does not exist.", loLdcommon.gcErrormessage);
            // The job releases the connection on this return as well.
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void EarlyPayininstruction_with_its_slip_book_file_stops_at_hidden_string_895()
        {
            TestDatabase loDb = new TestDatabase();
            string lcSlipbookfile = Path.Combine(loDb.Folder, "slipbook.xml");
            // An empty file is enough to pass the existence check.
            File.WriteAllText(lcSlipbookfile, "");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            List<int> laIds = Hiddenids(() => new deminst().EarlyPayininstruction(loLdcommon, 0, lcSlipbookfile, "IN300001", "NSDL", 1, "NSE", gdExecution, 1, 0, 0,
                "", "", "", 0, 0, "", "", false, gdExecution), out Exception loEscaped);

            Assert.Equal(new[] { 895, 48872 }, laIds);
            Assert.Equal("Hidden string 48872 is not part of this source", loEscaped.Message);
            // Even when an exception escapes, gcConn ends up null.
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void ExportDeliveryPosition_stops_at_hidden_string_154609_also_when_called_again()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The second call, on a new connection, finds the session's adapter let go by the first.
            for (int lnCall = 1; lnCall <= 2; lnCall++)
            {
                loLdcommon.gcConn ??= loDb.Open();
                List<int> laIds = Hiddenids(() => new deminst().ExportDeliveryPosition(loLdcommon, new LdAddon.ldclasslibrary(), loDb.Folder, "delpos.xml", "IN300001",
                    0, 0, gdExecution, 1, "NSDL", 0), out Exception loEscaped);

                // Both calls record the same two ids, so the first run leaves nothing behind that
                // changes the second.
                Assert.Equal(new[] { 154609, 48872 }, laIds);
                Assert.Equal("Hidden string 48872 is not part of this source", loEscaped.Message);
                Assert.Null(loLdcommon.gcConn);
            }
        }

        [Fact]
        public void Payininstruction_with_the_date_outside_the_quarter_returns_null_with_change_the_execution_date()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            string lcSlipbookfile = Path.Combine(loDb.Folder, "holisslipbook.xml");
            // An empty file makes the slip book path exist; the quarter check then ends the job.
            File.WriteAllText(lcSlipbookfile, "");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The date is the day after quarterend from Setup.
            DataSet loResult = new deminst().Payininstruction(loLdcommon, lcSlipbookfile, "12010900", "CDSL", new DateTime(2025, 4, 1), "", "N", "", "A", 0);

            Assert.Null(loResult);
            Assert.Equal("M0000 Please Change The Execution Date . At Present It Should Be Between Financial Start Date And Quarter End Date", loLdcommon.gcErrormessage);
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void Payininstruction_within_the_quarter_fails_on_its_given_SQL()
        {
            TestDatabase loDb = new TestDatabase();
            Setup(loDb);
            // A named one-column table, written with its schema so the job can load it.
            DataTable loHolisslipbook = new DataTable("holisslipbook");
            loHolisslipbook.Columns.Add("FIRMNUMBER", typeof(string));
            string lcSlipbookfile = Xmlfile(loDb, "holisslipbook.xml", loHolisslipbook);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The execution date lies within the quarter, so the job goes on to run its SQL.
            DataSet loResult = new deminst().Payininstruction(loLdcommon, lcSlipbookfile, "12010900", "CDSL", gdExecution, "", "N", "", "A", 0);

            Assert.Null(loResult);
            // Its subquery A has no filename column: the given SQL fails here as on Oracle.
            Assert.StartsWith("M0156 Error In Calling Procedure - ", loLdcommon.gcErrormessage);
            Assert.Contains("a.filename", loLdcommon.gcErrormessage);
            // After the failing SQL text, the message names the method and a line number, as in
            // the other jobs' error texts.
            Assert.Contains(" Error In Method : Payininstruction Line No : ", loLdcommon.gcErrormessage);
            Assert.Null(loLdcommon.gcConn);
        }
    }
}
