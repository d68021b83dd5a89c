/*
 * Checks that StockstoUnpledge returns null and sets gcErrormessage to "INT#79" when the session's
 * connection was never opened.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace dematInstructions.Tests
{
    public class StockstoUnpledgeTests
    {
        [Fact]
        public void A_connection_that_is_not_open_returns_null_with_INT79()
        {
            Ldcommon.ldclasslibrary loLdcommon = new Ldcommon.ldclasslibrary { gcConn = new OracleConnection() };

            var loResult = new deminst().StockstoUnpledge(loLdcommon, 0, 0, "", "", "", "", "", 0, "", "", "", "", "", DateTime.Today, "", 0);

            Assert.Null(loResult);
            Assert.Equal("INT#79", loLdcommon.gcErrormessage);
        }
    }
}
