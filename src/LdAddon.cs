using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace LdAddon
{
    /// <summary>
    /// Lookups of the demat add-on: slip books and exchange parameters.
    /// </summary>
    public class ldclasslibrary
    {
        /// <summary>
        /// The slip books of the firm (tnFirmwise 1), the current ones only (tnCurrent 1), of one slip
        /// type when given. Each condition is either an SQL condition on slipbook, or a bare code that
        /// names the books' module (e.g. "DM"). "OK" on success.
        /// </summary>
        public DataTable getslipbook(int tnFirmwise, int tnCurrent, string tcSliptype, string tcCondition, string tcCondition2, Ldcommon.ldclasslibrary loLdcommon)
        {
            string lcSql = "select * from slipbook where 1=1";
            List<object> loValues = new List<object>();
            if (tnFirmwise == 1)
            {
                lcSql = lcSql + " and firm_number = :firmnumber";
                loValues.Add(loLdcommon.gcFirmnumber);
            }
            if (tnCurrent == 1)
            {
                lcSql = lcSql + " and istacur = 1";
            }
            if (!String.IsNullOrWhiteSpace(tcSliptype))
            {
                lcSql = lcSql + " and sliptype = :sliptype";
                loValues.Add(tcSliptype.Trim());
            }
            foreach (string lcCondition in new string[] { tcCondition, tcCondition2 })
            {
                if (String.IsNullOrWhiteSpace(lcCondition))
                {
                    continue;
                }
                if (Regex.IsMatch(lcCondition.Trim(), @"^\w+$"))
                {
                    lcSql = lcSql + " and slipmodule = :slipmodule" + loValues.Count;
                    loValues.Add(lcCondition.Trim());
                }
                else
                {
                    lcSql = lcSql + " and (" + lcCondition + ")";
                }
            }
            return loLdcommon.Fillquery(lcSql + " order by slipserialno", loValues.ToArray());
        }

        /// <summary>
        /// Exchange parameters: the columns given (all by default) from the clause given (the
        /// exchangeparameter table by default), for the exchange, segment, firm (tnFirmwise 1) and
        /// transaction code when given, of the current financial year (tnCurrentyear 1). Its callers
        /// read success as "00".
        /// </summary>
        public DataTable getExchangeparameter(int tnFirmwise, int tnCurrentyear, string tcFromclause, string tcColumns, string tcExchangecode, string tcSegment,
            string tcFirmnumber, string tcTransactioncode, Ldcommon.ldclasslibrary loLdcommon)
        {
            string lcSql = "select " + (String.IsNullOrWhiteSpace(tcColumns) ? "*" : tcColumns)
                + (String.IsNullOrWhiteSpace(tcFromclause) ? " from exchangeparameter where 1=1" : tcFromclause);
            List<object> loValues = new List<object>();
            string[,] laFilters = { { "exchangecode", tcExchangecode }, { "segment", tcSegment },
                { "firmnumber", tnFirmwise == 1 ? tcFirmnumber : "" }, { "transactioncode", tcTransactioncode },
                { "financialyear", tnCurrentyear == 1 ? loLdcommon.gcFinancialyear : "" } };
            for (int lnI = 0; lnI < laFilters.GetLength(0); lnI++)
            {
                if (!String.IsNullOrWhiteSpace(laFilters[lnI, 1]))
                {
                    lcSql = lcSql + " and " + laFilters[lnI, 0] + " = :" + laFilters[lnI, 0];
                    loValues.Add(laFilters[lnI, 1]);
                }
            }
            DataTable loTable = loLdcommon.Fillquery(lcSql, loValues.ToArray());
            if (loTable != null)
            {
                loLdcommon.gcErrormessage = "00";
            }
            return loTable;
        }
    }
}
