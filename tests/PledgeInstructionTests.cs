/*
 * Checks PledgeInstruction against a fresh database. Slips seeds one slip book row, one slip row
 * and one detail line per number, joined by rno, plus client, ISIN and segment rows that every
 * slip shares. Each test then changes some of those rows or the session flags before the call. On
 * success the tests expect a table; otherwise they expect null, with the reason in gcErrormessage,
 * which each assertion prints if it fails.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace dematInstructions.Tests
{
    public class PledgeInstructionTests
    {
        /// <summary>
        /// The first test expects this posting time back as "05-Mar-2025" and "14:30:15". An
        /// execution date of 1 March falls before it and 6 March after it.
        /// </summary>
        private static readonly DateTime gdPosted = new DateTime(2025, 3, 5, 14, 30, 15);

        private static TestDatabase Slips(params int[] taSlipnos)
        {
            TestDatabase loDb = new TestDatabase();
            foreach (int lnSlipno in taSlipnos)
            {
                // Values are added as unnamed parameters in order, so :rno takes lnSlipno and
                // :dadddate takes gdPosted by position, not by name.
                loDb.Run("insert into fin_intrbslipbook (dbname, rno, cclientname, cintrobranch, crelativecode, cdpid, dadddate, lstop, cclientcode, cslipprefix, ccurbranch) "
                    + "values ('F1', :rno, 'CLIENT ONE', 'BR1', 'FAM1', '12010900', :dadddate, 0, 'C1', 'PL', 'BR1')", lnSlipno, gdPosted);
                loDb.Run("insert into fin_intrbslip (dbname, rno, cactiontype, dposteddate, cauthrisedby, cenableedit, lincrstatus, cinternaltype, cslipstatus, cverifiedby, dsignatureid, cmarkettype) "
                    + "values ('F1', :rno, 'PLG', :dposteddate, 'AUTH', 'C', 0, 'e', '1', 'VER', 'SIG', 'N')", lnSlipno, gdPosted);
                // The slip number is passed twice, for :rno and :nslipno, and the remark "slip N"
                // is what the tests use to tell rows apart.
                loDb.Run("insert into fin_intrbdlines (dbname, rno, cslipprefix, nslipno, ntotalqty, cremarks, cnoticeno, lsettled, cstatus, cpldestdpid, cisin, csegid) "
                    + "values ('F1', :rno, 'PL', :nslipno, 100, :cremarks, 'N1', null, '0', 'DP1', 'INE000A01011', 'S1')", lnSlipno, lnSlipno, "slip " + lnSlipno);
            }
            // Every slip joins to these single rows, so each result row should report Clienttype
            // RETAIL.
            loDb.Run("insert into ft_t_csum (dbname, cclientcode, ssegmentname) values ('F1', 'C1', 'RETAIL')");
            loDb.Run("insert into ft_t_isin (cisin, cdpcode) values ('INE000A01011', 'NSDL')");
            loDb.Run("insert into ft_t_seet (csegmentcode, ssegmentvalue) values ('S1', 'CASH')");
            return loDb;
        }

        [Fact]
        public void Returns_the_slips_of_the_serial_range_with_the_columns_its_SQL_computes()
        {
            TestDatabase loDb = Slips(5, 9);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // With the leading flag 0 and the range 1 to 6, slip 5 falls inside and slip 9
            // outside, so exactly one row is expected.
            DataTable loResult = new deminst().PledgeInstruction(loLdcommon, 0, 1, 6, new DateTime(2025, 3, 1), new DateTime(2025, 3, 1));

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            DataRow loRow = Assert.Single(loResult.Rows.Cast<DataRow>());
            Assert.Equal("slip 5", loRow["Remarks"]);
            Assert.Equal("05-Mar-2025", loRow["Execution date"]);
            Assert.Equal("14:30:15", loRow["Execution Time24"]);
            Assert.Equal("RETAIL", loRow["Clienttype"]);
            Assert.Equal("0", loRow["Ho"]);
            Assert.Equal(DBNull.Value, loRow["Dpid"]);
        }

        [Fact]
        public void Sub_HO_user_gets_the_slips_of_the_listed_first_branches_when_the_arrays_have_no_blank_end()
        {
            TestDatabase loDb = Slips(5, 9);
            // Slip 5 gets first branch BR1 and slip 9 gets BR3.
            loDb.Run("update fin_intrbslipbook set cfirstbranch = case rno when 5 then 'BR1' else 'BR3' end");
            // The branch id D0001 plus the sub-HO and family filter flags put this session on the
            // filtered path. BR3 appears in neither array, so slip 9 should be dropped.
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session("D0001");
            loLdcommon.gnSubho = 1;
            loLdcommon.gaSubbranchho = new[] { "BR1", "BR2" };
            loLdcommon.gnFamilyfilter = 1;
            loLdcommon.gaSubbranchcode = new[] { "BR1" };

            // The other tests also pass flag 1 with a 0 to 0 range and still get slips 5 and 9, so
            // the range does not limit this call.
            DataTable loResult = new deminst().PledgeInstruction(loLdcommon, 1, 0, 0, new DateTime(2025, 3, 1), new DateTime(2025, 3, 1));

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            Assert.Equal("slip 5", Assert.Single(loResult.Rows.Cast<DataRow>())["Remarks"]);
        }

        [Fact]
        public void Slips_with_blank_edit_status_or_R_lacking_a_verifier_are_kept_and_unauthorised_C_slips_are_not()
        {
            TestDatabase loDb = Slips(5, 7, 9);
            // Slip 5 has a blank edit status and no signature but should still be returned.
            loDb.Run("update fin_intrbslip set cenableedit = null, dsignatureid = null where rno = 5");
            // Slip 7 keeps edit status C but loses its authoriser, which should exclude it.
            loDb.Run("update fin_intrbslip set cauthrisedby = null, dsignatureid = null where rno = 7");
            // Slip 9 has edit status R with no verifier and should still be returned.
            loDb.Run("update fin_intrbslip set cenableedit = 'R', cverifiedby = null where rno = 9");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataTable loResult = new deminst().PledgeInstruction(loLdcommon, 1, 0, 0, new DateTime(2025, 3, 1), new DateTime(2025, 3, 1));

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            // The remarks are sorted first because the test does not depend on row order.
            Assert.Equal(new[] { "slip 5", "slip 9" }, loResult.Rows.Cast<DataRow>().Select(r => (string)r["Remarks"]).OrderBy(c => c));
        }

        [Fact]
        public void Slips_before_the_execution_date_give_null_with_no_data_found()
        {
            TestDatabase loDb = Slips(5);
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            // The execution date of 6 March is after the 5 March posting, so no slip qualifies.
            DataTable loResult = new deminst().PledgeInstruction(loLdcommon, 1, 0, 0, new DateTime(2025, 3, 6), new DateTime(2025, 3, 1));

            Assert.Null(loResult);
            Assert.Equal("No data found", loLdcommon.gcErrormessage);
        }
    }
}
