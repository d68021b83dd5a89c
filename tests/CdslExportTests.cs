/*
 * Drives the four CDSL export jobs of deminst against a TestDatabase and checks the exact text of
 * the files they write. Each test opens a session on a fresh TestDatabase and passes one of the
 * row factories below, sometimes altered, to a job along with the shared execution date and dp
 * code. It then reads back the file named in the returned table. Fixed-width lines are asserted
 * piece by piece, so a change to any padding, order or field width in a job shows up as a failing
 * string comparison. The theory at the end checks that every job refuses a dp code shorter than
 * eight characters.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace dematInstructions.Tests
{
    /// <summary>
    /// The CDSL export jobs: cdslexport, cdslinternaldpexport, cdslInterinternaldpexport and
    /// cdslprincipalexport. Each writes its file beside the test's folder (the code joins folder and
    /// name with a backslash) and returns a table whose added row names it.
    /// </summary>
    public class CdslExportTests
    {
        /// <summary>
        /// The jobs write this date in several formats, as the expected strings show: yyyyMMdd in
        /// the CTR name and header, ddMMyyyy in the DREM and HDR detail lines, and ddMMyy in the
        /// principal file names.
        /// </summary>
        private static readonly DateTime gdExecution = new DateTime(2025, 3, 5);
        /// <summary>
        /// Eight characters long, so it passes the length check tested at the end; expected file
        /// names and headers carry it without its first two characters, as "123456".
        /// </summary>
        private const string gcDpcode = "IN123456";

        /// <summary>A table whose column types follow the values of the first row.</summary>
        private static DataTable Rows(string tcColumns, params object[][] taRows)
        {
            // Splits on commas alone, hence the Trim below to drop the space after each comma in
            // the column lists.
            string[] laColumns = tcColumns.Split(',');
            DataTable loTable = new DataTable();
            for (int i = 0; i < laColumns.Length; i++)
            {
                // Each column takes the runtime type of the first row's value at that position, so
                // later rows must hold values of those types (a double for a quantity, an int for
                // an order number); a call with no rows fails here on taRows[0].
                loTable.Columns.Add(laColumns[i].Trim(), taRows[0][i].GetType());
            }
            foreach (object[] laRow in taRows)
            {
                // Rows.Add(object[]) fills columns by position, so every row array must follow the
                // order of tcColumns.
                loTable.Rows.Add(laRow);
            }
            return loTable;
        }

        /// <summary>
        /// The account number has spaces on both sides, yet the expected detail line holds it as 16
        /// digits, so the job trims it.
        /// </summary>
        private static DataTable Cdslexportrows()
        {
            return Rows("poatonbfc_shareqty, poatonbfc_dptype, poatonbfc_instatus, poatonbfc_intno, poatonbfc_tsharesindep, poatonbfc_orderno, "
                + "poatonbfc_exportutyacct, poatonbfc_senddpid, poatonbfc_custid, poatonbfc_cltacctno, poatonbfc_isinno",
                new object[] { 150d, "CDSL", "17", "1001", "1", 345, " 1201090000099999 ", "12010900", "00012345", "1201090000012345", "INE002A01018" });
        }

        /// <summary>
        /// The ...22222 account comes first here, but the DREM test expects ...11111 first, so the
        /// job does not keep input order; the quantities 100 and 12.5 add up to the header total.
        /// </summary>
        private static DataTable Internaldprows()
        {
            return Rows("CDSL_CPIDNOACCTNO, PODTIN_QTY, PODTIN_traccountid, PODTIN_ISIN, PODTIN_EXECUTIONREF, CDSL_ACTYPE, PODTIN_ACCNO, PODTIN_SVCCHARGE1, PODTIN_TRANTYPEFLG, PODTIN_LINKID",
                new object[] { "1201090000022222", 100d, "1201090000022222", "INE009A01021", "EX2", "01", "1201090000099999", 0, "001", "" },
                new object[] { "1201090000011111", 12.5d, "1201090000011111", "INE002A01018", "EX1", "01", "1201090000099999", 25, "011", "082" });
        }

        /// <summary>
        /// POSEC_NO 42 is the serial that appears in the C7 line both as its last three digits and
        /// in seven-digit form.
        /// </summary>
        private static DataTable Interinternaldprows()
        {
            return Rows("POSEC_NO, CLIENTQTY, PO_REF_TYPE, DP_TYP, BENDPID, BEN_ACCT_NO, CLIENT_REF, POEXECTYPE, POBD_IDTYPE, BD_IDPREFIX",
                new object[] { 42, 12.5d, "PLEDGE", "CDSL", "12010900", "1201090000011111", "REF1", "D", "B", "IN" });
        }

        /// <summary>
        /// bdp_id B2 comes before B1, yet the first file holds the B1 row (refno 7, bdpacntno 345),
        /// so file numbering here does not follow input order.
        /// </summary>
        private static DataTable Principalrows()
        {
            return Rows("bdp_id, refno, tranqty/pct, asettqty, cltregnid1, cltregnid2, cltregnid3, user_defino, scheme_no, trn_typecode, dpmstrcode, isin, bdpacntno, transdate",
                new object[] { "B2", 8, "C", 60d, "R1", "R2", "R3", "12010900", 77, "TT", "DPM1", "E002A01018", 346, "20250304" },
                new object[] { "B1", 7, "C", 50d, "R1", "R2", "R3", "12010900", 77, "TT", "DPM1", "E002A01018", 345, "20250304" });
        }

        [Fact]
        public void Cdslexport_writes_the_CTR_header_and_one_detail_line()
        {
            TestDatabase loDb = new TestDatabase();
            // The dpmaster row supplies the sender file number 42, which appears as "00042" in the
            // file name and header.
            loDb.Run("insert into dpmaster (senderfileno, companyno, dptype) values (42, '9999', 'NSDL')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The zeros and empty strings after the session are the values the prefix test below
            // changes to 1 and "01".
            DataTable loResult = new deminst().cdslexport("", Cdslexportrows(), gdExecution, 0, "", loDb.Folder, gcDpcode, loLdcommon, 0, "", "", 0);

            // A null result means the job failed; its message in gcErrormessage is used as the
            // assertion text.
            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            // The file name is read from the last row of the table, the one the job added.
            string lcFilename = Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["filename"]);
            Assert.Equal(loDb.Folder + @"\CDSL_123456_20250305_00042", lcFilename);
            string[] laLines = File.ReadAllLines(lcFilename);
            // Header: dp code tail, CTR, a six-digit count (000001 with one detail line), the
            // five-digit sender file number and the date. In the detail line the quantity 150
            // takes 17 characters with three decimals, "0000000000150.000".
            Assert.Equal(new[] { "123456CTR" + "000001" + "00042" + "20250305",
                "10" + "1201090000099999" + "11" + "20250305" + "54" + "12010900" + "00012345" + "16" + "1201090000012345" + "INE002A01018"
                    + "0000000000150.000" + "345" + "I4001" + "1001" + "XX" }, laLines);
        }

        [Fact]
        public void Cdslexport_ends_each_record_with_its_own_instruction_number_after_a_renumbered_row()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();
            DataTable loRows = Cdslexportrows();
            // With the first row's instruction number set to "12", the job writes a renumbered
            // value in its place, while the added NSDL row keeps "1003"; each line must end with
            // its own number, not a neighbour's.
            loRows.Rows[0]["poatonbfc_intno"] = "12";
            // Values follow the column types set by the first row: 200d for the double quantity,
            // 346 for the int order number.
            loRows.Rows.Add(200d, "NSDL", "17", "1003", "1", 346, "IN30012345678901", "IN300123", "45678901", "1201090000012345", "INE002A01018");

            DataTable loResult = new deminst().cdslexport("", loRows, gdExecution, 0, "", loDb.Folder, gcDpcode, loLdcommon, 0, "", "", 0);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            string[] laLines = File.ReadAllLines(Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["filename"]));
            Assert.EndsWith("I4001" + "542425012" + "XX", laLines[1]);
            Assert.EndsWith("I6003" + "1003" + "XX", laLines[2]);
        }

        [Fact]
        public void Cdslexport_in_prefix_format_writes_each_record_on_its_own_line()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();
            DataTable loRows = Cdslexportrows();
            // The new column is typed string and is null in every row; ImportRow then appends a
            // copy of row 0, giving two detail records.
            loRows.Columns.Add("poatonbfc_refdpid");
            loRows.ImportRow(loRows.Rows[0]);

            // Besides the 1 after the date, the 1 and "01" after the session replace the 0 and ""
            // of the plain call; three lines mean the header plus each record on a line of its
            // own.
            DataTable loResult = new deminst().cdslexport("", loRows, gdExecution, 1, "", loDb.Folder, gcDpcode, loLdcommon, 1, "01", "", 0);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            string[] laLines = File.ReadAllLines(Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["filename"]));
            Assert.Equal(3, laLines.Length);
            Assert.StartsWith("10" + "1201090000099999", laLines[2]);
        }

        [Fact]
        public void Cdslinternaldpexport_writes_the_DREM_header_and_lines_in_account_order()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // This job takes fewer arguments than cdslexport and returns one row naming a .bat
            // file.
            DataTable loResult = new deminst().cdslinternaldpexport("", Internaldprows(), gdExecution, 0, "", loDb.Folder, gcDpcode, loLdcommon);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            // Assert.Single also checks that the job added exactly one row.
            string lcFilename = Convert.ToString(Assert.Single(loResult.Rows.Cast<DataRow>())["filename"]);
            Assert.Equal(loDb.Folder + @"\AT123456.bat", lcFilename);
            string[] laLines = File.ReadAllLines(lcFilename);
            Assert.Equal(3, laLines.Length);
            // Header: a six-digit count of 2, then the total 100 + 12.5 = 112.5 written with three
            // implied decimals as 112500 and padded to 16 digits, then |DREM| and the dp code
            // tail.
            Assert.Equal("000002" + "0000000000112500" + "|DREM|123456", laLines[0]);
            // The first detail line is the ...11111 account: date, account, ISIN, execution
            // reference, account type and counter account, then 12.5 as 12500 in 15 digits, the
            // service charge 25 left-aligned in 16 characters and blank padding.
            Assert.Equal("05032025" + "1201090000011111" + "INE002A01018" + "EX1" + "01" + "1201090000099999" + "000000000012500" + "208"
                + "25".PadRight(16) + "".PadLeft(13) + "    ", laLines[1]);
            Assert.StartsWith("05032025" + "1201090000022222", laLines[2]);
        }

        [Fact]
        public void CdslInterinternaldpexport_writes_the_HDR_file_with_a_C7_line_for_a_CDSL_pledge()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataTable loResult = new deminst().cdslInterinternaldpexport("", Interinternaldprows(), gdExecution, 0, "", loDb.Folder, gcDpcode, loLdcommon);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            // This job reports success through gcErrormessage, so a non-null result comes with
            // this text.
            Assert.Equal("GENERATED SUCCESSFULLY.....", loLdcommon.gcErrormessage);
            // Unlike the other jobs, this one names its file in an EXPORT_FILE column.
            string lcFilename = Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["EXPORT_FILE"]);
            Assert.Equal(loDb.Folder + @"\HDR123456R01001", lcFilename);
            // Header: count 1 and 12.5 as 12500 in 16 digits. In the detail line, serial 42
            // appears as "042" and as "0000042", and the eight-character BENDPID is left-aligned
            // in a 16-character field.
            Assert.Equal(new[] { "000001" + "0000000000012500",
                "05032025" + "1201090000011111" + "REF1" + "D" + "000000000012500" + "1" + "B" + "IN" + "C7" + "2425" + "042" + "12010900".PadRight(16) + "0000042" },
                File.ReadAllLines(lcFilename));
        }

        [Fact]
        public void CdslInterinternaldpexport_takes_the_last_three_serial_digits_and_a_16_digit_beneficiary_id()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();
            DataTable loRows = Interinternaldprows();
            // 123456 has more than three digits, so the three-digit field takes only "456", while
            // the last field holds it as seven digits, "0123456".
            loRows.Rows[0]["POSEC_NO"] = 123456;
            // A 16-character beneficiary id fills its field exactly and is written unchanged.
            loRows.Rows[0]["BENDPID"] = "1201090000011111";
            // Serial 12345678 has eight digits: the three-digit field takes "678" and the last
            // field holds all eight, not cut to seven. Its BENDPID is the eight-character one,
            // padded to 16.
            loRows.Rows.Add(12345678, 1d, "PLEDGE", "CDSL", "12010900", "1201090000011111", "REF2", "D", "B", "IN");

            DataTable loResult = new deminst().cdslInterinternaldpexport("", loRows, gdExecution, 0, "", loDb.Folder, gcDpcode, loLdcommon);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            string[] laLines = File.ReadAllLines(Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["EXPORT_FILE"]));
            Assert.EndsWith("C7" + "2425" + "456" + "1201090000011111" + "0123456", laLines[1]);
            Assert.EndsWith("C7" + "2425" + "678" + "12010900".PadRight(16) + "12345678", laLines[2]);
        }

        [Fact]
        public void Cdslprincipalexport_writes_one_file_per_bdp_id_with_the_next_file_number()
        {
            TestDatabase loDb = new TestDatabase();
            // cdslaccountlevel supplies the settlement type T1 that follows the leading "2" of
            // each detail line.
            loDb.Run("insert into cdslaccountlevel (settlemnt_type) values ('T1')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataTable loResult = new deminst().cdslprincipalexport("", Principalrows(), gdExecution, 0, loDb.Folder, gcDpcode, loLdcommon, 0, 0, 0);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            // This job names its files in a file_name column, one row per file written.
            string[] laFilenames = loResult.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["file_name"])).ToArray();
            // Names are the dp code tail, the date as ddMMyy and a five-digit file number counting
            // from 1.
            Assert.Equal(new[] { loDb.Folder + @"\123456_050325_00001", loDb.Folder + @"\123456_050325_00002" }, laFilenames);
            string[] laFirst = File.ReadAllLines(laFilenames[0]);
            // The first file holds the B1 row: refno 7 appears unpadded after R1R2R3, and
            // bdpacntno 345 comes near the end of the line.
            Assert.Equal(new[] { "123456" + "010" + "000001" + "00001" + "20250305",
                "2" + "T1" + "IN" + "12010900" + "1301" + "77" + "O" + "20250304" + "R1R2R3" + "7" + "AC" + "TT" + "CDSL" + "DPM1" + "2301" + "       CDSL"
                    + "50" + "INF" + "E002A01018" + "IND" + "345" + "20250305" + "  LD" }, laFirst);
            string[] laSecond = File.ReadAllLines(laFilenames[1]);
            // Each file's header carries that file's own number, here 00002.
            Assert.Equal("123456" + "010" + "000001" + "00002" + "20250305", laSecond[0]);
            // Refno 8 shows this second file holds the B2 row.
            Assert.StartsWith("2T1IN120109001301" + "77" + "O" + "20250304" + "R1R2R3" + "8", laSecond[1]);
        }

        [Fact]
        public void Cdslprincipalexport_in_prefix_format_writes_a_padded_P_row_with_a_six_digit_refno_on_its_own_line()
        {
            TestDatabase loDb = new TestDatabase();
            loDb.Run("insert into cdslaccountlevel (settlemnt_type) values ('T1')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();
            DataTable loRows = Principalrows();
            // The five columns are added as nullable strings; the ItemArray below gives only
            // trnscallot a value.
            foreach (string lcColumn in new[] { "trnscallot", "prefix", "userfield4", "user_defcltname", "user_defpan" })
            {
                loRows.Columns.Add(lcColumn);
            }
            // With 15 values for 19 columns, the last four stay null; row 1 becomes a second B2
            // row with refno 123456, type "P " and trnscallot "2", so both rows go into one file.
            loRows.Rows[1].ItemArray = new object[] { "B2", 123456, "P ", 50d, "R1", "R2", "R3", "12010900", 77, "TT", "DPM1", "E002A01018", 345, "20250304", "2" };

            // The 1 in place of the 0 after the session selects the prefix format this test
            // checks.
            DataTable loResult = new deminst().cdslprincipalexport("", loRows, gdExecution, 0, loDb.Folder, gcDpcode, loLdcommon, 1, 0, 0);

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            string[] laLines = File.ReadAllLines(Convert.ToString(Assert.Single(loResult.Rows.Cast<DataRow>())["file_name"]));
            // Header plus the two B2 rows, with the P row on its own line as the third.
            Assert.Equal(3, laLines.Length);
            // Refno 123456 is not written whole; the line holds "456", its last three digits.
            Assert.Contains("R1R2R3" + "2425" + "456" + "AC", laLines[2]);
            Assert.Contains("       CDSL" + "100" + "INF", laLines[2]);
        }

        /// <summary>
        /// Each case pairs a job with the opening of its error text and the method part that
        /// follows a line break.
        /// </summary>
        [Theory]
        [InlineData("cdslexport", "Export : Demat Instructions : ", "Method :cdslexport(); at line ")]
        [InlineData("cdslinternaldpexport", "error: ", "function:cdslinternaldpexport-Line No:")]
        [InlineData("cdslInterinternaldpexport", "Error Message: ", "Method: cdslInterinternaldpexport; Line Number: ")]
        [InlineData("cdslprincipalexport", "Error No.  -  ", "Error in Method - cdslprincipalexport - Line No: ")]
        public void A_dp_code_shorter_than_8_characters_gives_null_with_the_jobs_message(string tcJob, string tcStart, string tcMethod)
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();
            deminst loDeminst = new deminst();
            // Five characters, below the eight the jobs need.
            const string lcDpcode = "IN123";

            // Only the job named by tcJob runs; the default arm calls the principal export.
            DataTable loResult = tcJob switch
            {
                "cdslexport" => loDeminst.cdslexport("", Cdslexportrows(), gdExecution, 0, "", loDb.Folder, lcDpcode, loLdcommon, 0, "", "", 0),
                "cdslinternaldpexport" => loDeminst.cdslinternaldpexport("", Internaldprows(), gdExecution, 0, "", loDb.Folder, lcDpcode, loLdcommon),
                "cdslInterinternaldpexport" => loDeminst.cdslInterinternaldpexport("", Interinternaldprows(), gdExecution, 0, "", loDb.Folder, lcDpcode, loLdcommon),
                _ => loDeminst.cdslprincipalexport("", Principalrows(), gdExecution, 0, loDb.Folder, lcDpcode, loLdcommon, 0, 0, 0),
            };

            // Each job returns null for the short code and leaves its own message rather than
            // throwing.
            Assert.Null(loResult);
            Assert.StartsWith(tcStart, loLdcommon.gcErrormessage);
            Assert.Contains(Environment.NewLine + tcMethod, loLdcommon.gcErrormessage);
        }
    }
}
