/*
 * Checks PoatoNbfcInstruction, which numbers two pending holdings from a slip book and writes the
 * serials back. Holdings seeds those holdings with their related master, balance, setup-year and
 * slip book rows, taking a starting serialtaken. Run makes the call with fixed depository
 * arguments and copies out the session message. Saved reads the stored state as
 * "serialtaken:slip1,slip2", so each test can check what was consumed or left untouched.
 */
using System;
using System.Data;
using Xunit;

namespace dematInstructions.Tests
{
    public class PoatoNbfcInstructionTests
    {
        /// <summary>
        /// This date lies inside the setup year 2024-04-01 to 2025-03-31 seeded below.
        /// </summary>
        private static readonly DateTime gdExecution = new DateTime(2025, 3, 10);

        /// <summary>Two pending POA-to-NBFC holdings of one client, and a slip book of one serial per slip.</summary>
        private static TestDatabase Holdings(int tnSerialtaken)
        {
            TestDatabase loDb = new TestDatabase();
            // Creates holdings with segid 1 and 2 and refno 12341 and 12342, both executed on 1
            // March 2025 at 09:45.
            for (int lnSegid = 1; lnSegid <= 2; lnSegid++)
            {
                loDb.Run("insert into dptrnscripbomtable (bomsegid, bomrefno, bomtrnclrcode, bomseserial, bomsetttype, bomtrnltnexecdate, bomtrntradetype, "
                    + "bomtrnexecdate, bomfirmid, bomscripsegid, bomstamptocompanyid, bomboid, bomstampdebitcredit, holdingno, bomsctscounter, "
                    + "bomstatementflag, firmnumber, segid, refno) values (:1, :2, 'NSDL', 77, '2024001', :3, '1', :4, 'F1', 500, 'CO1', 'BO1', 'D', 900, 10, "
                    + "'P', 'F1', :5, :6)", lnSegid, 12340 + lnSegid, new DateTime(2025, 3, 1, 9, 45, 0), new DateTime(2025, 3, 1), lnSegid, 12340 + lnSegid);
            }
            loDb.Run("insert into scripmaster (scrifirmid, scrisegid, scrisin) values ('F1', 500, 'INE000A01011')");
            loDb.Run("insert into boslip (slipserialno, slipfirmnumber, slipdpno, slipnumber) values (77, 'CO1', 'NSDL', 3)");
            loDb.Run("insert into holdinghdr (shasrefno, shascheckingofsign) values (900, '1')");
            loDb.Run("insert into boaccess (boaccno, boafirmnumber, boacarddispatchcode, boabranchcode, boaadrchangeflag) values ('BO1', 'F1', ' ', 'BR1', 'N')");
            loDb.Run("insert into boaccount (boid, boiddpid, boibeneficiarytype, boicategorycode) values ('BO1', 'IN300001', 'P', ' ')");
            loDb.Run("insert into tbistatusdup (sctscounter, sctssanariocode, sctsscripcode, sctsaddistatus, sctsboid, sctsaccno, sctrdpid, sctsfiltrefno2) "
                + "values (10, 'S', 'SC', 'A', 'BO1', 'AC', 'DP', 'X')");
            loDb.Run("insert into balance (balboid, balscripsegid, balquantity) values ('BO1', 500, 100)");
            // The book holds serials 1000 to 1010, eleven in all. The tests expect numbering to
            // start at 1000 plus serialtaken: 0 gives 1000 and 2 gives 1002.
            loDb.Run("insert into slipbook (firm_number, istacur, slipbookprefix, depository, prefix, branchcode, slipserialno, bobserialto, serialtaken, slipnumber, filterremarks) "
                + "values ('F1', 1, 'NSDL', 'NSDL', 'P', 'BR1', 1000, 1010, :1, 1, 'rem')", tnSerialtaken);
            loDb.Run("insert into setupparameters (firmnumber, financialyear, bobegdate, boenddate) values ('F1', '2024-2025', :1, :2)",
                new DateTime(2024, 4, 1), new DateTime(2025, 3, 31));
            return loDb;
        }

        /// <summary>
        /// The default session uses branch H01. The message is read after the call so the tests can
        /// assert it without holding the session.
        /// </summary>
        private static DataTable Run(TestDatabase toDb, DateTime tdExecutiondate, int tnReinitialize, out string tcMessage,
            Ldcommon.ldclasslibrary loLdcommon = null)
        {
            loLdcommon = loLdcommon ?? toDb.Session("H01");
            DataTable loResult = new deminst().PoatoNbfcInstruction(loLdcommon, "IN300001", "NSDL", tdExecutiondate, 1, 0, 0, "market", "Debit",
                new LdAddon.ldclasslibrary(), tnReinitialize);
            tcMessage = loLdcommon.gcErrormessage;
            return loResult;
        }

        private static string Saved(TestDatabase toDb)
        {
            // A slipnumber that was never written reads back as DBNull, which concatenates as
            // empty, so an untouched book reads "0:,".
            return toDb.Scalar("select serialtaken from slipbook") + ":" + toDb.Scalar("select slipnumber from dptrnscripbomtable where segid = 1")
                + "," + toDb.Scalar("select slipnumber from dptrnscripbomtable where segid = 2");
        }

        [Fact]
        public void Numbers_the_pending_holdings_from_the_slip_book_and_saves_the_serials()
        {
            TestDatabase loDb = Holdings(0);

            DataTable loResult = Run(loDb, gdExecution, 0, out string lcMessage);

            Assert.True(loResult != null, lcMessage);
            Assert.Equal(2, loResult.Rows.Count);
            Assert.Equal(1000L, Convert.ToInt64(loResult.Rows[0]["Processed_flag"]));
            Assert.Equal(1001L, Convert.ToInt64(loResult.Rows[1]["Processed_flag"]));
            Assert.Equal("rem", loResult.Rows[0]["FILTERREMARKS"]);
            // The refno 12341, left-padded with zeros to 24 digits.
            Assert.Equal("000000000000000000012341", loResult.Rows[0]["Internal_reference_number"]);
            // The holding's execution date and time in ddMMyyyy and HHmm form.
            Assert.Equal("01032025", loResult.Rows[0]["Date_of_Execution"]);
            Assert.Equal("0945", loResult.Rows[0]["Earliest_execution_time"]);
            // Two serials were consumed, and segid 1 and 2 stored 1000 and 1001.
            Assert.Equal("2:1000,1001", Saved(loDb));
        }

        [Fact]
        public void An_execution_date_outside_the_setup_year_stops_before_any_numbering()
        {
            TestDatabase loDb = Holdings(0);

            // 1 April is after the 31 March year end, so the call fails with nothing numbered or
            // saved.
            Assert.Null(Run(loDb, new DateTime(2025, 4, 1), 0, out string lcMessage));
            Assert.StartsWith("2006837:", lcMessage);
            Assert.Equal("0:,", Saved(loDb));
        }

        [Fact]
        public void A_slip_book_without_room_stops_with_slip_numbers_finished()
        {
            // With 11 taken, the whole 1000 to 1010 range is used up while two more serials are
            // needed.
            TestDatabase loDb = Holdings(11);

            Assert.Null(Run(loDb, gdExecution, 0, out string lcMessage));
            Assert.Equal("2007437: Depository Slip Numbers Finished for 'NSDL' so instructions cannot be generated", lcMessage);
            Assert.Equal("11:,", Saved(loDb));
        }

        [Fact]
        public void A_second_call_keeps_the_numbers_unless_asked_to_reinitialize()
        {
            TestDatabase loDb = Holdings(0);
            Run(loDb, gdExecution, 0, out _);

            // Without reinitialising, the second call returns the stored numbers and takes no new
            // serials.
            DataTable loAgain = Run(loDb, gdExecution, 0, out _);
            Assert.Equal(1001L, Convert.ToInt64(loAgain.Rows[1]["Processed_flag"]));
            Assert.Equal("2:1000,1001", Saved(loDb));

            // Reinitialising draws fresh serials 1002 and 1003, raising serialtaken to 4.
            DataTable loRenumbered = Run(loDb, gdExecution, 1, out _);
            Assert.Equal(1003L, Convert.ToInt64(loRenumbered.Rows[1]["Processed_flag"]));
            Assert.Equal("4:1002,1003", Saved(loDb));
        }

        [Fact]
        public void A_head_office_user_numbers_the_holdings_but_not_those_flagged_Z()
        {
            TestDatabase loDb = Holdings(0);
            // Flags the segid 2 holding with Z, which a head office session is expected to skip,
            // leaving only segid 1 with 1000.
            loDb.Run("update dptrnscripbomtable set bomstampdebitcredit = 'Z' where segid = 2");

            DataTable loResult = Run(loDb, gdExecution, 0, out string lcMessage, loDb.Session("HO"));

            Assert.True(loResult != null, lcMessage);
            Assert.Single(loResult.Rows);
            Assert.Equal("1:1000,", Saved(loDb));
        }

        [Fact]
        public void A_sub_ho_user_with_the_current_dealer_filter_numbers_the_holdings_of_those_dealers()
        {
            TestDatabase loDb = Holdings(0);
            // The holding header flag D is one of the codes in gaSubbranchcode, so both holdings
            // should pass the dealer filter.
            loDb.Run("update holdinghdr set shasflashflag8 = 'D'");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session("H01");
            loLdcommon.gnSubho = 1;
            loLdcommon.gnCurDealerfilter = 1;
            loLdcommon.gaSubbranchho = new[] { "BR1" };
            loLdcommon.gaSubbranchcode = new[] { "C", "D" };

            DataTable loResult = Run(loDb, gdExecution, 0, out string lcMessage, loLdcommon);

            Assert.True(loResult != null, lcMessage);
            Assert.Equal("2:1000,1001", Saved(loDb));
        }
    }
}
