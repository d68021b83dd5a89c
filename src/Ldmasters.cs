using System;
using System.Data;

namespace Ldmasters
{
    /// <summary>
    /// Lookups of the back office's master tables.
    /// </summary>
    public class ldclasslibrary
    {
        /// <summary>
        /// Rows of a depository master table (e.g. dpdepmaster), of the firm (tnFirmwise 1), the
        /// active ones only (tnActive 1), with the caller's further condition (" and ...") and order.
        /// "OK" on success.
        /// </summary>
        public DataTable getdpmaster(int tnFirmwise, int tnActive, string tcTable, string tcCondition, string tcOrderby, string tcBackend, Ldcommon.ldclasslibrary loLdcommon)
        {
            string lcSql = "select * from " + tcTable + " where 1=1";
            if (tnFirmwise == 1)
            {
                lcSql = lcSql + " and firmnumber = :firmnumber";
            }
            if (tnActive == 1)
            {
                lcSql = lcSql + " and nvl(active, 1) = 1";
            }
            lcSql = lcSql + tcCondition + (String.IsNullOrWhiteSpace(tcOrderby) ? "" : " order by " + tcOrderby);
            return loLdcommon.Fillquery(lcSql, tnFirmwise == 1 ? loLdcommon.gcFirmnumber : null);
        }
    }
}
