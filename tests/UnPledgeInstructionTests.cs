/*
 * Checks UnPledgeInstruction against a client detail row and four instructions that differ in
 * obserial, instserial and financialserial. One test expects a two-row result, with values taken
 * from the client detail, the session and the date passed in. The other expects null with "No data
 * found" when no rows are seeded.
 */
using System;
using System.Data;
using Xunit;

namespace dematInstructions.Tests
{
    public class UnPledgeInstructionTests
    {
        [Fact]
        public void Returns_the_pending_instructions_of_the_serial_range_with_the_range_count()
        {
            TestDatabase loDb = new TestDatabase();
            loDb.Run("insert into bemaster (bemasterid) values (1)");
            loDb.Run("insert into cldetail (clientid, bemasterid, cldpid, clddpid, cldpcltid) values (7, 1, 'IN300001', '10000001', 'BENE1')");
            // instserial 15 is in the 10 to 20 range with obserial '9999999', so it is expected as
            // PI124.
            loDb.Run("insert into lcinst (cldetailid, obserial, instserial, financialserial, clisin) values (7, '9999999', 15, 124, 'INE000A01011')");
            // instserial 40 is outside the range and should be left out.
            loDb.Run("insert into lcinst (cldetailid, obserial, instserial, financialserial, clisin) values (7, '9999999', 40, 123, 'INE000B01011')");
            // instserial 12 is in the range, but its obserial differs, so it is not expected.
            loDb.Run("insert into lcinst (cldetailid, obserial, instserial, financialserial, clisin) values (7, '0000001', 12, 125, 'INE000C01011')");
            // instserial 18 is expected first, as PI122, so rows come back ordered by
            // financialserial rather than by insert order.
            loDb.Run("insert into lcinst (cldetailid, obserial, instserial, financialserial, clisin) values (7, '9999999', 18, 122, 'INE000D01011')");
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            DataTable loResult = new deminst().UnPledgeInstruction(loLdcommon, 0, 10, 20, new DateTime(2025, 1, 15));

            Assert.True(loResult != null, loLdcommon.gcErrormessage);
            Assert.Equal(2, loResult.Rows.Count);
            Assert.Equal("PI122", loResult.Rows[0]["INSTID"]);
            Assert.Equal("PI124", loResult.Rows[1]["INSTID"]);
            Assert.Equal("INE000D01011", loResult.Rows[0]["ISIN"]);
            Assert.Equal("IN300001", loResult.Rows[0]["REQUESTORMBRID"]);
            Assert.Equal("F1", loResult.Rows[0]["FIRMNO"]);
            Assert.Equal("15-Jan-2025", loResult.Rows[0]["FINALREQUESTVALUEDATE"]);
            // Each row carries the count of rows in the result, here 2.
            Assert.Equal(2, Convert.ToInt32(loResult.Rows[0]["EXCHANGEDOCCOUNT"]));
            // The method is expected to leave the session's connection set to null after it runs.
            Assert.Null(loLdcommon.gcConn);
        }

        [Fact]
        public void No_pending_instruction_gives_null_with_no_data_found()
        {
            TestDatabase loDb = new TestDatabase();
            Ldcommon.ldclasslibrary loLdcommon = loDb.Session();

            Assert.Null(new deminst().UnPledgeInstruction(loLdcommon, 1, 0, 0, new DateTime(2025, 1, 15)));
            Assert.Equal("No data found", loLdcommon.gcErrormessage);
        }
    }
}
