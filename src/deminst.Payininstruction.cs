/*
 * Builds the pay-in instruction data set for one firm and depository. It first checks that the
 * connection is open, that a 64-bit OS runs a 64-bit process, that the slip-book XML file exists
 * and that the execution date lies in the setup quarter. It then runs one Oracle query that joins
 * instruction details, declarations and pending selection criteria. Each result row whose computed
 * qty is 0 gets a slip number and a booklet run number from the slip-book rows read from the XML,
 * and each booklet pick is written back to if_holisslipbook in its own committed transaction.
 * Failures return null with the reason in loLdcommon.gcErrormessage, and the finally block
 * disposes the connection held on loLdcommon, so the caller must supply a new one before the next
 * call.
 */
using System;
using System.IO;
using System.Data;
using System.Reflection;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;

using Oracle.ManagedDataAccess.Client;


namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns a DataSet holding one table of instruction rows on success, or null on any
        /// failure. tcInstructiontype "C" keeps only type C instructions, "A" keeps all others, and
        /// any other value adds no type filter. tnProductbreakup 0 selects the query without the
        /// DPSHARE_LEDGER join, and any other value adds it.
        /// </summary>
        public DataSet Payininstruction(Ldcommon.ldclasslibrary loLdcommon, string tcSlipbookxmlfile, string tcDpid, string tcDepository, DateTime tdExecutiondate, string tcCashsettlementfilter, string tcExcashsettlementfilter, string tcOrderby, string tcInstructiontype, int tnProductbreakup)
        {
            string lcCommandText = string.Empty;
            string lcSubbranchho;
            string lcSubbranchcode;
            string lcPath;
            DataTable loHolisslipbook;
            OracleCommand loCommand = default(OracleCommand);
            OracleTransaction loSaveTransaction = default(OracleTransaction);
            DataRow[] loDatarow;
            int lnHolsno = default(int);
            DataTable loPayindetail;
            DataTable loSetuptable;
            string lcEngdpid;
            string lcCdsldpid;
            int lnInstrno;
            int lnRemainingqty;
            int lnQty;
            int lnSliprows;
            long lnSlipno;
            string lcPage;
            DataSet loDs;
            try
            {
                #region Checks

                // The connection is a precondition; the method never opens it itself.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "M0000 Connection Object Is Not In Open State";
                    return null;
                }

                // The check applies only on a 64-bit OS, where a 32-bit process is refused. On a
                // 32-bit OS it is skipped.
                if (global::System.Environment.Is64BitOperatingSystem)
                {
                    if (global::System.Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "M0205 Oracle.ManagedDataAccess Component Should Be 64 bit";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }
                }
                #endregion

                #region Filter For Access Rights

                lcSubbranchho = string.Empty;
                lcSubbranchcode = string.Empty;
                // Access-rights strings are built only for branch ids that start with "B" and are
                // not "B001". Every other branch leaves both strings empty. The Substring call
                // needs gcBranchid to be non-empty.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "B")
                {
                    if (!(loLdcommon.gcBranchid == "B001"))
                    {
                        if (loLdcommon.gnSubho == 1)
                        {
                            // Both strings collect the sub-branch codes quoted and
                            // comma-separated, and stop at the first blank entry. For example,
                            // {"X1","X2",""} gives " 'X1' ,'X2'   " here, and the same list after
                            // " A.FIRMNUMBER=" in lcSubbranchcode.
                            lcSubbranchho = " ";
                            lcSubbranchcode = " A.FIRMNUMBER=";
                            for (int lnCntr = 0; (lnCntr <= (loLdcommon.gaSubbranchho.Length - 1)); lnCntr++)
                            {
                                lcSubbranchho = lcSubbranchho + "'" + loLdcommon.gaSubbranchho[lnCntr] + "' ";
                                lcSubbranchcode = lcSubbranchcode + "'" + loLdcommon.gaSubbranchho[lnCntr] + "' ";
                                if (lnCntr + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if ((!(loLdcommon.gaSubbranchho[lnCntr + 1].Trim() == string.Empty)))
                                    {
                                        lcSubbranchho = lcSubbranchho + ",";
                                        lcSubbranchcode = lcSubbranchcode + ",";
                                    }
                                    else
                                    {
                                        lcSubbranchho = lcSubbranchho + "  ";
                                        lcSubbranchcode = lcSubbranchcode + "  ";
                                        break;
                                    }
                                }
                            }
                            // Only one column is used per entry, picked in this order: family,
                            // sub-family, dealer, current dealer, team leader, introducer, then
                            // relationship.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {
                                int lnCntr1 = 0;
                                lcSubbranchho = lcSubbranchho + " and (";
                                for (lnCntr1 = 0; (lnCntr1 <= (loLdcommon.gaSubbranchcode.Length - 1)); lnCntr1++)
                                {
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "FAMILY='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "SUBFAMILY='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "ACREF_ID='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "ACREF_ID='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "DEVELOPEDBY='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcSubbranchho = lcSubbranchho + "INTRODUCEDBY='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    else
                                    {
                                        // This branch is reached only when gnRelationshipfilter is
                                        // 1, because the enclosing condition needs at least one of
                                        // the seven flags and the six before it have been ruled
                                        // out.
                                        lcSubbranchho = lcSubbranchho + "RELATIONSHIP='" + loLdcommon.gaSubbranchcode[lnCntr1] + "' ";
                                    }
                                    if (lnCntr1 + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if ((!(loLdcommon.gaSubbranchcode[lnCntr1 + 1].Trim() == string.Empty)))
                                        {
                                            lcSubbranchho = lcSubbranchho + ",";
                                        }
                                        else
                                        {
                                            lcSubbranchho = lcSubbranchho + " )  ";
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without sub-HO rights, the filter is a single equality on the user's
                            // own branch code.
                            lcSubbranchho = " A.FIRMNUMBER='" + loLdcommon.gcBranchcode + "' ";
                            lcSubbranchcode = " A.FIRMNUMBER='" + loLdcommon.gcBranchcode + "' ";
                        }
                    }
                }
                #endregion

                #region Basic Checks

                if (!File.Exists(tcSlipbookxmlfile))
                {
                    loLdcommon.gcErrormessage = "M0840 Slip-book Buffer File " + tcSlipbookxmlfile + " Does Not Exists";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                lcPath = string.Empty;

                // getsetupparameters signals success through gcErrormessage starting with "OK".
                // Any other prefix is treated as failure, and its message is passed on unchanged.
                loSetuptable = loLdcommon.getsetupparameters(1, 1);
                // Substring(0, 2) reads the first two characters of the message set by
                // getsetupparameters.
                if (!(loLdcommon.gcErrormessage.Substring(0, 2) == "OK"))
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }



                // Both bounds are inclusive, taken from the first setup row. A date equal to
                // QUARTERSTART or QUARTEREND passes.
                if ((!(tdExecutiondate >= Convert.ToDateTime(loSetuptable.Rows[0]["QUARTERSTART"]) && tdExecutiondate <= Convert.ToDateTime(loSetuptable.Rows[0]["QUARTEREND"]))))
                {
                    loLdcommon.gcErrormessage = "M0000 Please Change The Execution Date . At Present It Should Be Between Financial Start Date And Quarter End Date";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loSetuptable?.Dispose();
                    loSetuptable = null;
                    lcCommandText = null;
                    loDs = null;
                    return null;
                }

                // One command object is reused for every booklet update below. Its parameters are
                // cleared before each use.
                loCommand = loLdcommon.gcConn.CreateCommand();
                loSaveTransaction = null;
                loDatarow = null;
                lnHolsno = 0;
                loHolisslipbook = new DataTable();
                // The slip-book table is loaded once. Its noofbooklet values are updated in memory
                // alongside the database, so that later picks in the same run see earlier
                // increments.
                loHolisslipbook.ReadXml(tcSlipbookxmlfile);

                #endregion

                #region Prepare The Command Text For Insert
                // When tnProductbreakup is 0, the query omits the DPSHARE_LEDGER join. This leaves
                // the result with no "ledger" column, so it is added before the booklet run number
                // is written to it further down.
                if (tnProductbreakup == 0)
                {
                    // The product-breakup branch below differs from this one by the extra QTY,
                    // BALSHARE, AVBALSHARE, LEDGER and PDSNO columns, the E subquery and the
                    // DEFAULT_QTY='N' condition.
                    lcCommandText = lcCommandText + "select a.firmnumber,a.instrtype,decode(a.filename,null,'',nvl(a.filename,'')||'.pdf') as filename,";
                    lcCommandText = lcCommandText + "fprintreqd(a.filename) as fprintreqd,";
                    lcCommandText = lcCommandText + "a.engdpid,a.cdsldpid,a.creditdpname,a.credittmid,a.credittmcode,";
                    lcCommandText = lcCommandText + "a.instrno,cast(nvl(b.qty,0)-nvl(c.qty,0)-nvl(d.qty,0) as number(10)) as qty,a.non_complaince,";
                    lcCommandText = lcCommandText + "a.credittmaddress,a.credittmaddress1,nvl(qtyperpage,0) as qtyperpage,fprintreqd(a.filename) as printxml,a.blank_format,";
                    lcCommandText = lcCommandText + "a.settlementno,a.settlementtype,a.isinnumber,a.accountcode,a.accountname,";
                    lcCommandText = lcCommandText + "a.addcomment3 as addcomment3,a.executiondate,";
                    lcCommandText = lcCommandText + "a.checkdigit,a.cmbeneficiaryid, a.nationalid";
                    lcCommandText = lcCommandText + " from ";
                    lcCommandText = lcCommandText + "(";
                    lcCommandText = lcCommandText + "select  A.FIRMNUMBER,A.INSTRTYPE,A.AUD,'DECLDPP' ||A.TDRS AS TDRS,A.ENGDPID,A.DPNAME,A.CDSLDPID,A.CDSLBENNAME AS CREDITDPNAME,";
                    lcCommandText = lcCommandText + "A.CDSLBENID AS CREDITTMID,substr(A.CDSLBENNAME,1,instr(A.CDSLBENNAME,' ',1,1)) AS CREDITTMCODE,";
                    lcCommandText = lcCommandText + "A.INSTRNO,A.NON_COMPLAINCE,A.CDSLBENADD AS CREDITTMADDRESS,A.CDSLBENADD1 AS CREDITTMADDRESS1,A.BLANK_FORMAT,";
                    lcCommandText = lcCommandText + "A.SETTLEMENTNO,A.SETTLEMENTTYPE,A.ISINNUMBER,A.EXECUTIONDATE,";
                    lcCommandText = lcCommandText + "A.CHECKDIGIT,A.CMBENEFICIARYID,A.NATIONALID,A.ACCOUNTCODE,A.ACCOUNTNAME,";
                    lcCommandText = lcCommandText + "(A.CDSLBENNAME||A.CDSLACCOUNTCODE) AS ADDCOMMENT3";
                    lcCommandText = lcCommandText + " from ";
                    lcCommandText = lcCommandText + "IF_DPINSTRDET A";
                    // Single quotes in the firm number are doubled so that the value stays inside
                    // its SQL literal.
                    lcCommandText = lcCommandText + " where A.FIRMNUMBER='" + (loLdcommon.gcFirmnumber ?? string.Empty).Replace("'", "''") + "' ";
                    lcCommandText = lcCommandText + "and A.IFIDPIN=1 and ";
                    // For a row with IS_CASHINSETT 'Y', the decode compares the cash-settlement
                    // filter with SETTLEMENTNO, so only that settlement is kept. Other rows
                    // compare SETTLEMENTNO with itself and pass whenever it is not null.
                    lcCommandText = lcCommandText + "decode(A.IS_CASHINSETT,'Y','" + (tcCashsettlementfilter ?? string.Empty).Replace("'", "''");
                    lcCommandText = lcCommandText + "',A.SETTLEMENTNO)=A.SETTLEMENTNO ";
                    lcCommandText = lcCommandText + ") A,";
                }
                else
                {
                    lcCommandText = lcCommandText + "Select  a.firmnumber,a.instrtype,decode(a.filename,null,'',nvl(a.filename,'')||'.pdf') as filename,";
                    lcCommandText = lcCommandText + "fprintreqd(a.filename) as fprintreqd,";
                    lcCommandText = lcCommandText + "a.engdpid,a.cdsldpid,a.creditdpname,a.credittmid,a.credittmcode,";
                    lcCommandText = lcCommandText + "a.instrno,cast(nvl(b.qty,0)-nvl(c.qty,0)-nvl(d.qty,0) as number(10)) as qty,a.non_complaince,";
                    lcCommandText = lcCommandText + "a.credittmaddress,a.credittmaddress1,nvl(qtyperpage,0) as qtyperpage,fprintreqd(a.filename) as printxml,a.blank_format,";
                    lcCommandText = lcCommandText + "a.settlementno,a.settlementtype,a.isinnumber,a.accountcode,a.accountname,";
                    lcCommandText = lcCommandText + "a.addcomment3 as addcomment3,a.executiondate,";
                    // E.LEDGER supplies the "ledger" column that receives the booklet run number
                    // later on.
                    lcCommandText = lcCommandText + "A.QTY,A.BALSHARE,E.BALSHARE AS AVBALSHARE,E.LEDGER,E.PDSNO,";
                    lcCommandText = lcCommandText + "a.checkdigit,a.cmbeneficiaryid, a.nationalid";
                    lcCommandText = lcCommandText + " from ";
                    lcCommandText = lcCommandText + "(";
                    lcCommandText = lcCommandText + "select  A.FIRMNUMBER,A.INSTRTYPE,A.AUD,'DECLDPP' ||A.TDRS AS TDRS,A.ENGDPID,A.DPNAME,A.CDSLDPID,A.CDSLBENNAME AS CREDITDPNAME,";
                    lcCommandText = lcCommandText + "A.CDSLBENID AS CREDITTMID,substr(A.CDSLBENNAME,1,instr(A.CDSLBENNAME,' ',1,1)) AS CREDITTMCODE,";
                    lcCommandText = lcCommandText + "A.INSTRNO,A.NON_COMPLAINCE,A.CDSLBENADD AS CREDITTMADDRESS,A.CDSLBENADD1 AS CREDITTMADDRESS1,A.BLANK_FORMAT,";
                    lcCommandText = lcCommandText + "A.SETTLEMENTNO,A.SETTLEMENTTYPE,A.ISINNUMBER,A.EXECUTIONDATE,";
                    lcCommandText = lcCommandText + "A.CHECKDIGIT,A.CMBENEFICIARYID,A.NATIONALID,A.ACCOUNTCODE,A.ACCOUNTNAME,";
                    lcCommandText = lcCommandText + "(A.CDSLBENNAME||A.CDSLACCOUNTCODE) AS ADDCOMMENT3";
                    lcCommandText = lcCommandText + " from ";
                    lcCommandText = lcCommandText + "IF_DPINSTRDET A";
                    lcCommandText = lcCommandText + " where A.FIRMNUMBER='" + (loLdcommon.gcFirmnumber ?? string.Empty).Replace("'", "''") + "' ";
                    lcCommandText = lcCommandText + "and A.IFIDPIN=1 and ";
                    lcCommandText = lcCommandText + "decode(A.IS_CASHINSETT,'Y','" + (tcCashsettlementfilter ?? string.Empty).Replace("'", "''");
                    lcCommandText = lcCommandText + "',A.SETTLEMENTNO)=A.SETTLEMENTNO ";
                    // In this branch, instruction rows marked DEFAULT_QTY='Y' are excluded.
                    lcCommandText = lcCommandText + "and A.DEFAULT_QTY='N' ";
                    lcCommandText = lcCommandText + ") A,";
                    lcCommandText = lcCommandText + "(SELECT A.FIRMNUMBER, A.DPID, A.ISINNUMBER,B.SECURITYNAME AS SECURITYNAME,A.SETTLEMENTNO, ";
                    lcCommandText = lcCommandText + "A.DEPQTY AS BALSHARE,A.BRANCHID,A.ACCOUNTCODE AS CDSLACCOUNTCODE,A.LEDGER,A.PDSNO ";
                    lcCommandText = lcCommandText + "FROM DPSHARE_LEDGER A,SECURITY_MASTER B ";
                    lcCommandText = lcCommandText + "WHERE A.FIRMNUMBER=B.FIRMNUMBER AND RTRIM(A.ISINNUMBER)=RTRIM(B.CDSLISINNUMBER) AND ";
                    // Only ledger rows with a positive depository quantity are joined, matched to
                    // SECURITY_MASTER on the right-trimmed ISIN.
                    lcCommandText = lcCommandText + "a.depqty>0) E,";
                }
                lcCommandText = lcCommandText + "IF_DECLDPP B,";
                // C holds the pending selection criteria: rows whose instrcount differs from
                // execcount, with the difference exposed as qty and the onlinedp_master title
                // exposed as instrtype.
                lcCommandText = lcCommandText + "(select a.firmnumber,a.settlementno,a.isinnumber,a.combeneficiaryid,a.combeneficiaryacno,(instrcount-execcount) as qty,";
                lcCommandText = lcCommandText + "d.title as instrtype,a.executiondate ";
                lcCommandText = lcCommandText + "from if_selection_criteria a,onlinedp_master d ";
                lcCommandText = lcCommandText + "where a.firmnumber='" + (loLdcommon.gcFirmnumber ?? string.Empty).Replace("'", "''") + "' ";
                // is_cashinsett is folded to 'Y' or 'N', and it must equal the excluding
                // cash-settlement filter exactly.
                lcCommandText = lcCommandText + "and (case when is_cashinsett='Y' then 'Y' else 'N' end)='" + (tcExcashsettlementfilter ?? string.Empty).Replace("'", "''");
                lcCommandText = lcCommandText + "' and rtrim(a.dpid)= d.dpid and instrcount!=execcount and  ifidpin=1) C ";
                // The (+) outer joins keep instruction rows that have no matching IF_DECLDPP
                // declaration, with B's columns null.
                lcCommandText = lcCommandText + " where A.FIRMNUMBER=B.FIRMNUMBER(+) AND A.TDRS=B.DECLDPP_TDRS(+) and ";
                lcCommandText = lcCommandText + "rtrim(A.ISINNUMBER)=rtrim(B.DPINSTR_ISINNUMBER(+)) AND ";
                lcCommandText = lcCommandText + "rtrim(A.SETTLEMENTNO)=rtrim(B.DPINSTR_SETNO(+)) AND ";
                // Only rows of the given depository are kept; a row with a null CREDITDPNAME is
                // taken as belonging to it. A blank depository keeps the rows that name one.
                lcCommandText = lcCommandText + "nvl(A.CREDITDPNAME,:depository)=nvl(:depository,A.CREDITDPNAME) ";
                // Declaration and execution dates are compared by day only, as dd/mm/yyyy strings,
                // so the time parts are ignored.
                lcCommandText = lcCommandText + "and to_char(A.EXECUTIONDATE,'dd/mm/yyyy')=to_char(B.DECLDPPTRANSDATE(+),'dd/mm/yyyy') ";
                lcCommandText = lcCommandText + "and A.SETTLEMENTNO=C.SETTLEMENTNO and A.ISINNUMBER=C.ISINNUMBER ";

                // tcInstructiontype must not be null. Trim would throw, and the catch block would
                // turn that into an M0156 message.
                if (tcInstructiontype.Trim() == "C")
                {
                    lcCommandText = lcCommandText + " and trim(A.INSTRTYPE)='C' ";
                }
                else if (tcInstructiontype.Trim() == "A")
                {
                    lcCommandText = lcCommandText + " and trim(A.INSTRTYPE)!='C' ";
                }
                else
                {
                    lcCommandText = lcCommandText + " ";
                }

                lcCommandText = lcCommandText + " and C.FIRMNUMBER='" + (loLdcommon.gcFirmnumber ?? string.Empty).Replace("'", "''") + "' ";

                // For "C" or "A", the pending criteria must also match the instruction number
                // through C's instrtype.
                if (tcInstructiontype.Trim() == "C" || tcInstructiontype.Trim() == "A")
                {
                    lcCommandText = lcCommandText + " and C.INSTRTYPE=A.INSTRNO ";
                }
                else
                {
                    lcCommandText = lcCommandText + " ";
                }

                lcCommandText = lcCommandText + " and C.EXECUTIONDATE=TO_DATE(A.EXECUTIONDATE) ";
                // This sort order groups rows by cdsldpid, engdpid and instrno. The slip loop
                // starts a new booklet whenever any of these change, so unsorted rows would
                // trigger extra booklet picks.
                lcCommandText = lcCommandText + "order by a.cdsldpid,a.engdpid,a.instrno";
                #endregion

                loLdcommon.moDataadapter = new OracleDataAdapter(lcCommandText, loLdcommon.gcConn);
                loLdcommon.moDataadapter.SelectCommand.BindByName = true;
                // BindByName lets both :depository occurrences take this single parameter.
                // tcDepository is trimmed and must not be null.
                loLdcommon.moDataadapter.SelectCommand.Parameters.Add("depository", tcDepository.Trim());
                loPayindetail = new DataTable();
                loLdcommon.moDataadapter.Fill(loPayindetail);
                // An empty result frees the tables and returns null with message M0353.
                if (loPayindetail.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "M0353 No Data Found For Viewing/Printing";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loHolisslipbook?.Dispose();
                    loHolisslipbook = null;
                    loSetuptable?.Dispose();
                    loSetuptable = null;
                    loPayindetail?.Dispose();
                    loPayindetail = null;
                    lcCommandText = null;
                    loDs = null;
                    return null;
                }

                #region Check For Accuracy

                lcEngdpid = string.Empty;
                // The trackers are seeded from the first row. lcEngdpid starts empty, so the first
                // qty-0 row always triggers a booklet pick.
                lcCdsldpid = Convert.ToString(loPayindetail.Rows[0]["cdsldpid"]);
                lnInstrno = Convert.ToInt32(loPayindetail.Rows[0]["instrno"]);

                if (tnProductbreakup == 0)
                    loPayindetail.Columns.Add("ledger");
                lnSliprows = 0;
                lnRemainingqty = 0;
                lnQty = 0;
                for (int lnCntr2 = 0; (lnCntr2 <= (loPayindetail.Rows.Count - 1)); lnCntr2++)
                {
                    // Only rows whose computed qty is 0 get a slip. Rows with any other qty keep
                    // their values and get no ledger value from this loop.
                    if (Convert.ToInt32(loPayindetail.Rows[lnCntr2]["qty"]) == 0)
                    {
                        // lnSliprows counts rows placed on the current slip. Once it equals
                        // qtyperpage, the counters reset so that the next row forces a new booklet
                        // pick. With qtyperpage 0, this reset never fires, and a new pick happens
                        // only when lnRemainingqty is 0, which is every time.
                        lnSliprows = lnSliprows + 1;
                        if (lnSliprows == lnRemainingqty)
                        {
                            lnSliprows = 0;
                            lnQty = 0;
                            lnRemainingqty = 0;
                        }
                        // A new booklet is picked when the current slip is full or unset, or when
                        // instrno, cdsldpid or engdpid differs from the previous slipped row.
                        if ((lnRemainingqty == 0) || ((Convert.ToInt32(loPayindetail.Rows[lnCntr2]["instrno"]) != lnInstrno) || (lcCdsldpid != Convert.ToString(loPayindetail.Rows[lnCntr2]["cdsldpid"])) || (lcEngdpid != Convert.ToString(loPayindetail.Rows[lnCntr2]["engdpid"]))))
                        {
                            lcEngdpid = Convert.ToString(loPayindetail.Rows[lnCntr2]["engdpid"]);
                            lcCdsldpid = Convert.ToString(loPayindetail.Rows[lnCntr2]["cdsldpid"]);
                            lnInstrno = Convert.ToInt32(loPayindetail.Rows[lnCntr2]["instrno"]);
                            // The booklet is the slip-book row of the row's firm, engdpid and cdsldpid.
                            loDatarow = loHolisslipbook.Select("FIRMNUMBER='" + Convert.ToString(loPayindetail.Rows[lnCntr2]["firmnumber"]) + "' AND ENGDPID='" + lcEngdpid + "' and cdsldpid='" + lcCdsldpid + "' ");
                            // If no slip-book row matches the firm and DP pair, the method stops
                            // with an M0000 message and returns null.
                            if (loDatarow != null && loDatarow.Length == 0)
                            {
                                loLdcommon.gcErrormessage = "M0000 Slip-Book Not Present For Combination Of DPID : " + Convert.ToString(loPayindetail.Rows[lnCntr2]["cdsldpid"]) + " Pdsno :" + lcPath + " Settlementno : " + lcEngdpid + "";
                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    loLdcommon.gcConn.Close();
                                return null;
                            }
                            bool llClear = false;
                            // The first matching booklet with spare capacity is taken, where
                            // capacity means noofbooklet + curreserve <= totsheets. For example,
                            // with noofbooklet 5, curreserve 1000 and totsheets 1010, 1005 <=
                            // 1010, so lnQty becomes 5 and noofbooklet becomes 6.
                            for (int lnCntr1 = 0; (lnCntr1 <= loDatarow.Length - 1); lnCntr1++)
                            {
                                if ((Convert.ToInt32(loDatarow[lnCntr1]["noofbooklet"]) + Convert.ToInt64(loDatarow[lnCntr1]["curreserve"]) <= Convert.ToInt64(loDatarow[lnCntr1]["totsheets"])))
                                {
                                    lnRemainingqty = Convert.ToInt32(loDatarow[lnCntr1]["qtyperpage"]);
                                    lnQty = Convert.ToInt32(loDatarow[lnCntr1]["noofbooklet"]);
                                    loDatarow[lnCntr1]["noofbooklet"] = Convert.ToInt32(loDatarow[lnCntr1]["noofbooklet"]) + 1;
                                    loCommand.CommandType = CommandType.Text;
                                    loCommand.BindByName = true;
                                    loSaveTransaction = null;
                                    // Each pick commits on its own. If a later row fails, the
                                    // increments already committed stay in if_holisslipbook.
                                    loSaveTransaction = loLdcommon.gcConn.BeginTransaction();
                                    loCommand.Transaction = loSaveTransaction;
                                    // The row is located by firm, engdpid, instrtype and startno.
                                    // The firm value comes from loLdcommon, not from the slip-book
                                    // row.
                                    loCommand.CommandText = "update if_holisslipbook set noofbooklet=:noofbooklet";
                                    loCommand.CommandText = loCommand.CommandText + " Where firmnumber=:firmnumber and engdpid=:engdpid and instrtype=:instrtype and";
                                    loCommand.CommandText = loCommand.CommandText + " startno=:startno";

                                    loCommand.Parameters.Clear();
                                    loCommand.Parameters.Add(":noofbooklet", loDatarow[lnCntr1]["noofbooklet"]);
                                    loCommand.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
                                    loCommand.Parameters.Add(":engdpid", loDatarow[lnCntr1]["engdpid"]);
                                    loCommand.Parameters.Add(":instrtype", loDatarow[lnCntr1]["instrtype"]);
                                    loCommand.Parameters.Add(":startno", loDatarow[lnCntr1]["startno"]);
                                    loCommand.Parameters.Add(":startno", loDatarow[lnCntr1]["startno"]);
                                    loCommand.ExecuteNonQuery();
                                    loSaveTransaction.Commit();
                                    llClear = true;
                                    // lnHolsno keeps the index of the chosen booklet inside
                                    // loDatarow. Rows that continue on the same slip read from
                                    // that index without a new pick.
                                    lnHolsno = lnCntr1;
                                    break;
                                }
                            }

                            // Every matching booklet is full, so the method stops with the same
                            // M0000 message and frees its tables.
                            if (!(llClear))
                            {
                                loLdcommon.gcErrormessage = "M0000 Slip-Book Not Present For Combination Of DPID : " + Convert.ToString(loPayindetail.Rows[lnCntr2]["cdsldpid"]) + " Pdsno :" + lcPath + " Settlementno : " + lcEngdpid + "";
                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    loLdcommon.gcConn.Close();
                                loHolisslipbook?.Dispose();
                                loHolisslipbook = null;
                                loSetuptable?.Dispose();
                                loSetuptable = null;
                                loPayindetail?.Dispose();
                                loPayindetail = null;
                                lcCommandText = null;
                                loDs = null;
                                return null;
                            }
                            // The slip row count starts again after a pick. With qtyperpage 3, the
                            // rows that trigger a pick and the next two share one slip, and the
                            // fourth row resets the counters and picks again.
                            lnSliprows = 0;

                        }
                        // The slip number is the booklet's curreserve plus its noofbooklet value
                        // before the increment. For example, curreserve 1000 and lnQty 5 give slip
                        // 1005.
                        lnSlipno = Convert.ToInt64(loDatarow[lnHolsno]["curreserve"]) + lnQty;
                        lcPage = Convert.ToString(loDatarow[lnHolsno]["run_number"]);

                        // The qty column is overwritten with the slip number, and ledger receives
                        // the booklet's run_number.
                        loPayindetail.Rows[lnCntr2]["qty"] = lnSlipno;
                        loPayindetail.Rows[lnCntr2]["ledger"] = lcPage;
                    }
                }
                #endregion

                loDs = new DataSet();
                // The result table is handed to the returned DataSet, so it is not disposed with
                // the other tables below.
                loDs.Tables.Add(loPayindetail);

                #region Close -Connection

                // On success, gcErrormessage keeps the value that getsetupparameters set.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                #endregion

                #region Final Housekeeping

                loHolisslipbook?.Dispose();
                loHolisslipbook = null;
                loSetuptable?.Dispose();
                loSetuptable = null;
                lcCommandText = null;
                loSaveTransaction?.Dispose();
                loSaveTransaction = null;
                loCommand?.Parameters?.Clear();
                loCommand?.Dispose();
                loCommand = null;
                #endregion

                return loDs;
            }
            catch (Exception loError)
            {
                int lnlineNumber = 0;
                // The line number is read from the digits after the first ":line " in the stack
                // trace. It stays 0 when the trace does not end with line information.
                if (Regex.IsMatch(loError.StackTrace, @":line (\d+)$"))
                {
                    if (Regex.Match(loError.StackTrace, @":line (\d+)$").Index > 0)
                    {
                        Int32.TryParse(new string(loError.StackTrace.Substring(loError.StackTrace.IndexOf(":line") + 6).TakeWhile(char.IsDigit).ToArray()), out lnlineNumber);
                    }
                }
                loLdcommon.gcErrormessage = "M0156 Error In Calling Procedure - " + loError.Message + Environment.NewLine + " Error In Method : " + MethodBase.GetCurrentMethod().Name + " Line No : " + lnlineNumber;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                // The log entry receives the SQL text built so far, which may be empty or partial
                // if the error came early.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, loError.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcCommandText);
                return null;
            }
            finally
            {
                // The adapter and the connection on loLdcommon are disposed and set to null on
                // every path, including success.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;

                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;

            }
        }
    }

}
