/*
 * Prepares one batch of execution rows for slip generation and returns them in a DataSet, or
 * returns null with the reason left in loLdcommon.gcErrormessage. BentoclientInstruction first
 * checks the open connection and the process bitness, then builds branch filter text. It then
 * checks the execution date against setup parameters, confirms a depository master entry and
 * confirms that pending records exist. After that it runs a large query assembled from Lookuptext
 * fragments, validates each row into an exceptions table, and adds new slip-map rows. It then
 * advances one slip-number series in the database and fills a slip prefix on each row. The
 * connection and data adapter held in loLdcommon are shared by every query, and the finally block
 * disposes both on every exit path.
 */
using System;
using System.Data;
using System.Linq;
using App.Support;
using Oracle.ManagedDataAccess.Client;

namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns three tables in this order: exceptions, execution rows and slip map. The
        /// connection in loLdcommon.gcConn must be open on entry. Because the finally block
        /// disposes it and sets it to null, the caller needs a fresh connection for any later call,
        /// whether this call succeeds or fails.
        /// </summary>
        public DataSet BentoclientInstruction(Ldcommon.ldclasslibrary loLdcommon, Ldmasters.ldclasslibrary loLdmasters, string tcDpid, string tcDepository, string tcExchangecode, DateTime tdExecutiondate, bool tlInterdepository, string tcBackend, string tcOperation, LdAddon.ldclasslibrary loLdAddon, int tnReinitialize, int tnEntireserial, Int64 tnStartserialnumber, Int64 tnEndserialnumber)
        {
            string lcSqlStatement = string.Empty;
            try
            {
                // A closed connection ends the call here with a login message. The finally block
                // still disposes the connection object.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "LDC-0001: Transaction timeout, login again. Cannot proceed. Press OK to login.";
                    return null;
                }
                // Only a 32-bit process on a 64-bit OS is refused. On a 32-bit OS this check
                // passes and the method goes on.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "Please change the platform to x64 and retry.";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                //Get branch head
                string lcBranchno, lcSubbranchno;
                // Both filter strings stay empty unless the branch rules below fill them, so an
                // unrestricted user adds nothing to the query at the point where they are
                // inserted.
                lcBranchno = string.Empty;
                lcSubbranchno = string.Empty;

                // Filters apply only when the branch id starts with "L" and is not exactly "L0".
                // Substring(0, 1) throws on an empty branch id, and the catch then turns that into
                // a null return.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "L")
                {
                    if (loLdcommon.gcBranchid != "L0")
                    {
                        if (loLdcommon.gnSubho == 1)
                        {
                            // Example: gaSubbranchho = {"A","B",""}. At index 0 the text becomes
                            // "('A'", and the next entry is not blank, so a comma is added. At
                            // index 1 it becomes "('A','B'", the next entry is blank, so ")"
                            // closes it and the loop breaks. The result is "('A','B')".
                            lcBranchno = "(";
                            lcSubbranchno = "(";
                            // Builds a quoted, comma-separated list from gaSubbranchho, closed at
                            // the first blank entry after the current one or at the last entry.
                            // The same list is written for both branch and sub-branch.
                            for (int lnTempcount = 0; lnTempcount <= loLdcommon.gaSubbranchho.Length - 1; lnTempcount++)
                            {
                                lcBranchno = lcBranchno + "'" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[lnTempcount]) + "'";
                                lcSubbranchno = lcSubbranchno + "'" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[lnTempcount]) + "'";
                                if (lnTempcount + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchho[lnTempcount + 1].Trim() != string.Empty)
                                    {
                                        lcBranchno = lcBranchno + ",";
                                        lcSubbranchno = lcSubbranchno + ",";
                                    }
                                    else
                                    {
                                        lcBranchno = lcBranchno + ")";
                                        lcSubbranchno = lcSubbranchno + ")";
                                        break;
                                    }
                                }
                                else
                                {
                                    lcBranchno = lcBranchno + ")";
                                    lcSubbranchno = lcSubbranchno + ")";
                                }
                            }
                            // Adds a parenthesised OR list to lcBranchno only when at least one
                            // filter flag is set; lcSubbranchno is left as the plain list. Each
                            // gaSubbranchcode entry becomes one comparison on a single column,
                            // chosen by the first flag set in this order: family, sub-family,
                            // dealer, current dealer, team leader, introducer. The else branch is
                            // reached only when the relationship flag is the one set.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {
                                int lnTempcount2 = 0;
                                lcBranchno = lcBranchno + " and (";
                                // Example with the dealer flag set and gaSubbranchcode =
                                // {"X","Y"}: index 0 appends " dealer_codeor='X'" and then " or",
                                // and index 1 appends " dealer_codeor='Y'" and then ")". That
                                // gives " and ( dealer_codeor='X' or dealer_codeor='Y')". A blank
                                // next entry closes the list early, the same way as the loop
                                // above.
                                for (lnTempcount2 = 0; lnTempcount2 <= loLdcommon.gaSubbranchcode.Length - 1; lnTempcount2++)
                                {
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " branch_codeor='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " sub_branchor='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " dealer_codeor='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " cur_dealercode='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " team_leadercode='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcBranchno = lcBranchno + " introducer_codeor='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    else
                                    {
                                        lcBranchno = lcBranchno + " relationship_mgror='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnTempcount2]) + "'";
                                    }
                                    if (lnTempcount2 + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[lnTempcount2 + 1].Trim() != string.Empty)
                                        {
                                            lcBranchno = lcBranchno + " or";
                                        }
                                        else
                                        {
                                            lcBranchno = lcBranchno + ")";
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        lcBranchno = lcBranchno + ")";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Users outside the sub-HO setup get one equality each on branch_code
                            // and subho, both built from their own branch code and both starting
                            // with " and ".
                            lcBranchno = " and branch_code='" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "' ";
                            lcSubbranchno = " and subho='" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "' ";
                        }
                    }
                }

                //Check for setup date
                DataTable loParam;
                // Any gcErrormessage not starting with "OK" counts as failure. The callee's
                // message stays in place for the caller, and only local resources are released.
                loParam = loLdcommon.getsetupparameters(1, 1);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loParam?.Dispose();
                    loParam = null;

                    return null;

                }

                // The execution date must fall within the first setup row's onorafterdate and
                // normafterdate, with both bounds inclusive. A date outside that range stops the
                // call before any instruction query runs.
                if (tdExecutiondate < Convert.ToDateTime(loParam.Rows[0]["onorafterdate"]) || tdExecutiondate > Convert.ToDateTime(loParam.Rows[0]["normafterdate"]))
                {
                    loLdcommon.gcErrormessage = "Setup date not defined for instruction date given";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loParam?.Dispose();
                    loParam = null;
                    return null;

                }

                //Depository master
                var loDepmaster = loLdmasters.getdpmaster(1, 1, "dpdepmaster", " and dpid='" + EscapeSqlLiteral(tcDpid) + "'", "", tcBackend, loLdcommon);

                // The depository master is read for tcDpid with the same "OK" convention. The
                // table is checked here only for being empty and is otherwise just released.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loParam?.Dispose();
                    loParam = null;
                    loDepmaster?.Dispose();
                    loDepmaster = null;
                    return null;

                }

                // An empty master result counts as a business failure, separate from a callee
                // error. The DPID is included in the message so the user can see which entry is
                // missing.
                if (loDepmaster.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "Depository master entry  DPID " + tcDpid + " not found. no data";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loParam?.Dispose();
                    loParam = null;
                    loDepmaster?.Dispose();
                    loDepmaster = null;
                    return null;
                }

                //Check whether any records are pending for execution

                var loTemptable = new DataTable();
                // The first row of this pending-records result is reused later: its
                // dematinstructiontype picks the setup-date text and its prefix column acts as the
                // slip-prefix template. That reuse is why an empty result ends the call here.
                lcSqlStatement = Lookuptext(2577);
                lcSqlStatement = lcSqlStatement + Lookuptext(2688, 2811, 2914, 3046, 3091);
                lcSqlStatement = lcSqlStatement + Lookuptext(3174) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(3251) + loLdcommon.gcFinancialyear + Lookuptext(388);

                // The shared adapter field is replaced for each query in this method. The finally
                // block disposes whichever adapter is current at exit.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loTemptable);

                if (loTemptable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No records available for inclusion, already inclusion done. Check account cum stock transfer pending for execution.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loParam?.Dispose();
                    loParam = null;
                    loDepmaster?.Dispose();
                    loDepmaster = null;

                    return null;
                }

                // lcFiltervalue is inserted into the main query twice, and both places use the
                // same value.
                string lcFiltervalue = Lookuptext(3479);
                lcSqlStatement = string.Empty;
                lcSqlStatement = lcSqlStatement + Lookuptext(57692, 57735, 57875, 57966, 58049, 58158);
                lcSqlStatement = lcSqlStatement + Lookuptext(58215) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(58296) + EscapeSqlLiteral(tcExchangecode) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(58373, 58458);
                lcSqlStatement = lcSqlStatement + Lookuptext(58537) + lcFiltervalue + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(58610, 58772, 58819, 58898, 58985, 59060, 59135, 59210, 59293, 59360, 59427);
                // The operation text is trimmed and compared with a lookup value to choose one of
                // two fragment groups for the query. Both groups share the middle fragment.
                if (tcOperation.Trim() == Lookuptext(59502))
                {
                    lcSqlStatement = lcSqlStatement + Lookuptext(59507, 59610, 59699);
                }
                else
                {
                    lcSqlStatement = lcSqlStatement + Lookuptext(59853, 59610, 59920);
                }
                lcSqlStatement = lcSqlStatement + Lookuptext(60037, 13322, 60112, 60195, 60270, 60341, 60434, 60535, 60602, 60697);
                lcSqlStatement = lcSqlStatement + Lookuptext(60792, 60863, 60930, 60989, 61076, 61169, 61244, 61317, 61561, 61590);
                lcSqlStatement = lcSqlStatement + Lookuptext(61707, 61873, 61916, 61951, 61994, 61561, 62065, 62197, 62306, 61951);
                lcSqlStatement = lcSqlStatement + Lookuptext(61916, 61873, 62425, 62482, 62605, 62737, 62848, 62967, 63046, 63135);
                lcSqlStatement = lcSqlStatement + Lookuptext(63216, 63317, 63451, 63492, 63541, 63586, 63683, 63784, 63849, 63890);
                lcSqlStatement = lcSqlStatement + Lookuptext(63943, 64008, 64125, 64234, 64345);
                lcSqlStatement = lcSqlStatement + Lookuptext(64410) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(64489, 64008, 64125, 64234, 64345);
                lcSqlStatement = lcSqlStatement + Lookuptext(64410) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(64612);
                lcSqlStatement = lcSqlStatement + Lookuptext(64750) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(64815) + EscapeSqlLiteral(tcExchangecode) + Lookuptext(388);
                // The "dd/MMM/yy" format takes its month abbreviation from the current culture's
                // date names, so the text embedded in the query depends on the thread culture.
                lcSqlStatement = lcSqlStatement + Lookuptext(64876) + tdExecutiondate.ToString("dd/MMM/yy") + Lookuptext(22716);
                lcSqlStatement = lcSqlStatement + Lookuptext(64961, 65036, 65101, 65184);
                lcSqlStatement = lcSqlStatement + Lookuptext(65247) + EscapeSqlLiteral(tcDepository) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(65318) + lcFiltervalue + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(65375);
                // The interdepository flag swaps one fragment, which changes which rows the query
                // selects.
                if (tlInterdepository)
                {
                    lcSqlStatement = lcSqlStatement + Lookuptext(65521);
                }
                else
                {
                    lcSqlStatement = lcSqlStatement + Lookuptext(65636);
                }
                lcSqlStatement = lcSqlStatement + Lookuptext(65749, 65854, 65951, 66058, 66163, 66266, 66367, 66484);
                lcSqlStatement = lcSqlStatement + Lookuptext(66593, 66680, 66775, 66898, 66999, 67108, 67246, 67386);

                // The serial range is added only when tnEntireserial is 0. Any other value leaves
                // the start and end bounds out entirely. The bounds are written as plain decimal
                // numbers.
                if (tnEntireserial == 0)
                {
                    lcSqlStatement = lcSqlStatement + Lookuptext(67501) + tnStartserialnumber.ToString() + Lookuptext(7803);
                    lcSqlStatement = lcSqlStatement + Lookuptext(67546) + tnEndserialnumber.ToString() + Lookuptext(7803);
                }
                lcSqlStatement = lcSqlStatement + Lookuptext(67591, 67723, 67853, 67972, 68071, 68174);
                // The branch and sub-branch filters built above are inserted here. When no branch
                // rule applied, both are empty and the query is unrestricted by branch.
                lcSqlStatement = lcSqlStatement + lcBranchno + Lookuptext(7803) + lcSubbranchno;
                lcSqlStatement = lcSqlStatement + Lookuptext(48358, 48727, 68261);

                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                var loExecdata = new DataTable();
                loLdcommon.moDataadapter.Fill(loExecdata);

                // The slipbook table is keyed on two columns so that Rows.Find can run during
                // validation. The first key value comes from the execution row and the second is
                // tcDepository, so the key order must match that Find call.
                var loSlipbook = new DataTable();
                lcSqlStatement = string.Empty;
                lcSqlStatement = Lookuptext(37614);
                lcSqlStatement = lcSqlStatement + Lookuptext(37711, 37812);
                lcSqlStatement = lcSqlStatement + Lookuptext(37893) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + Lookuptext(388);
                lcSqlStatement = lcSqlStatement + Lookuptext(37978) + EscapeSqlLiteral(tcDepository) + Lookuptext(388);
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loSlipbook);
                loSlipbook.PrimaryKey = new DataColumn[] { loSlipbook.Columns[Lookuptext(38063)], loSlipbook.Columns[Lookuptext(38082)] };

                // The slip-map table is loaded with a two-column primary key. The Find call in the
                // loop passes the execution row's matching columns in the same order, and that
                // check blocks duplicate keys, which would otherwise make Rows.Add throw a
                // ConstraintException.
                lcSqlStatement = Lookuptext(68310);
                lcSqlStatement = lcSqlStatement + Lookuptext(68381, 68446, 68507, 68550, 68593, 38432, 38453);
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                var loLdExecslipmap = new DataTable();
                loLdcommon.moDataadapter.Fill(loLdExecslipmap);
                loLdExecslipmap.PrimaryKey = new DataColumn[] { loLdExecslipmap.Columns[Lookuptext(68638)], loLdExecslipmap.Columns[Lookuptext(68659)] };

                // The exceptions table is filled from the database to get its columns and any
                // existing rows. Addexception then appends validation failures to it.
                var loExceptions = new DataTable();
                lcSqlStatement = string.Empty;
                lcSqlStatement = Lookuptext(38105);
                lcSqlStatement = lcSqlStatement + Lookuptext(38178, 38249, 38308, 38371, 38432, 38453);
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlStatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loExceptions);

                // Each failing check adds its own exception row, so one execution row can produce
                // up to four exceptions. Any failure clears llValid, and a row with llValid false
                // never reaches the slip map.
                for (int lnRow = 0; lnRow <= loExecdata.Rows.Count - 1; lnRow++)
                {
                    DataRow loExecrow = loExecdata.Rows[lnRow];
                    bool llValid = true;
                    if (Convert.ToString(loExecrow[Lookuptext(38494)]) != Lookuptext(29126))
                    {
                        Addexception(loExceptions, loExecrow, Lookuptext(38615));
                        llValid = false;
                    }
                    if (Convert.ToString(loExecrow[Lookuptext(38698)]) == Lookuptext(29126))
                    {
                        Addexception(loExceptions, loExecrow, Lookuptext(38733));
                        llValid = false;
                    }
                    if (Convert.ToString(loExecrow[Lookuptext(38852)]) == Lookuptext(29126))
                    {
                        Addexception(loExceptions, loExecrow, Lookuptext(38873));
                        llValid = false;
                    }
                    // When the slipbook table is empty the slip-number check is skipped entirely,
                    // rather than every row being reported as missing.
                    if (loSlipbook.Rows.Count != 0)
                    {
                        if (loSlipbook.Rows.Find(new object[] { loExecrow[Lookuptext(7578)], tcDepository }) == null)
                        {
                            Addexception(loExceptions, loExecrow, Lookuptext(39023) + Convert.ToString(loExecrow[Lookuptext(7578)]) + Lookuptext(39034));
                            llValid = false;
                        }
                    }
                    if (llValid)
                    {
                        // A valid row qualifies when tnReinitialize is 1 or its numeric column
                        // holds zero. A DBNull in that column makes Convert.ToInt64 throw, and the
                        // whole call then fails through the catch.
                        if (tnReinitialize == 1 || Convert.ToInt64(loExecrow[Lookuptext(7595)]) == 0L)
                        {
                            if (loLdExecslipmap.Rows.Find(new object[] { loExecrow[Lookuptext(68676)], loExecrow[Lookuptext(68699)] }) == null)
                            {
                                DataRow loSlipmaprow = loLdExecslipmap.NewRow();
                                loSlipmaprow[Lookuptext(68638)] = loExecrow[Lookuptext(68676)];
                                loSlipmaprow[Lookuptext(68659)] = loExecrow[Lookuptext(68699)];
                                loSlipmaprow[Lookuptext(7837)] = Lookuptext(7803);
                                // magicnumber starts at 0 here and is overwritten for every
                                // slip-map row once the series update below has run.
                                loSlipmaprow["magicnumber"] = 0;
                                loSlipmaprow[Lookuptext(68735)] = 20;
                                loSlipmaprow[Lookuptext(68752)] = 0;
                                loLdExecslipmap.Rows.Add(loSlipmaprow);
                            }
                        }
                    }
                }

                OracleCommand loCmd;
                OracleTransaction loTrans = null;

                // The command is created before the slip-series lookup so that the failure paths
                // below can clear and dispose it along with the other resources.
                loCmd = loLdcommon.gcConn.CreateCommand();

                long lnMagicnumber;

                DataRow[] drlist;
                var loSlipcodelist = new DataTable();
                // The slip series are requested with the exchange code as the caller passed it,
                // before the padding below is applied.
                loSlipcodelist = loLdAddon.getslipbook(1, 1, "", "client1='" + EscapeSqlLiteral(tcDepository) + "'", "exchangecode='" + EscapeSqlLiteral(tcExchangecode) + "'", loLdcommon);

                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loTemptable?.Dispose();
                    loTemptable = null;
                    loSlipcodelist?.Dispose();
                    loSlipcodelist = null;
                    loParam?.Dispose();
                    loParam = null;
                    loSlipbook?.Dispose();
                    loSlipbook = null;
                    loDepmaster?.Dispose();
                    loDepmaster = null;
                    loTrans?.Dispose();
                    loTrans = null;
                    loCmd?.Parameters?.Clear();
                    loCmd?.Dispose();
                    loCmd = null;

                    return null;

                }

                // A successful lookup that returns no series is treated as a separate failure with
                // its own message.
                if (loSlipcodelist.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "Slipbook series not created for account beginning with Bxxx for execution date given.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    lcSqlStatement = null;
                    loTemptable?.Dispose();
                    loTemptable = null;
                    loSlipcodelist?.Dispose();
                    loSlipcodelist = null;
                    loParam?.Dispose();
                    loParam = null;
                    loSlipbook?.Dispose();
                    loSlipbook = null;
                    loDepmaster?.Dispose();
                    loDepmaster = null;
                    loTrans?.Dispose();
                    loTrans = null;
                    loCmd?.Parameters?.Clear();
                    loCmd?.Dispose();
                    loCmd = null;

                    return null;

                }

                lnMagicnumber = 0;
                // The code is right-padded with spaces to four characters before the in-memory
                // Select, for example "AB" becomes "AB  ". Codes of four or more characters are
                // left unchanged.
                tcExchangecode = tcExchangecode.PadRight(4, ' ');

                drlist = loSlipcodelist.Select("client1='" + EscapeSqlLiteral(tcDepository) + "' and exchangecode='" + EscapeSqlLiteral(tcExchangecode) + "'");
                // Example: lastslipnumber 41, executionseries 1000, upslipnumber 1100. Since 41 +
                // 1000 = 1041 is below 1100, the database value becomes 42, the in-memory row is
                // set to 42, and lnMagicnumber is 1000 + 42 = 1042.
                for (int kk = 0; kk <= drlist.Length - 1; kk++)
                {
                    // Takes the first matching series whose next number (execution series plus
                    // last slip number plus one) does not exceed upslipnumber. Only one series is
                    // advanced, because of the break below. If none has room, lnMagicnumber stays 0.
                    if (Convert.ToInt32(drlist[kk]["lastslipnumber"]) + Convert.ToInt64(drlist[kk]["executionseries"]) < Convert.ToInt64(drlist[kk]["upslipnumber"]))
                    {
                        loCmd.CommandType = CommandType.Text;
                        loTrans = null;
                        // The transaction covers only this single update and is committed straight
                        // away, so the series advance stays committed even if a later step fails.
                        loTrans = loLdcommon.gcConn.BeginTransaction();
                        loCmd.Transaction = loTrans;
                        loCmd.CommandText = "update upservice set lastslipnumber =:lastslipnumber";
                        loCmd.CommandText = loCmd.CommandText + " where firmnumber =:firmnumber and downloadtype ='SLIPRANGE'";
                        loCmd.CommandText = loCmd.CommandText + " and client1 =:client1 and exchangecode =:exchangecode";
                        // The stored value is the series row's current last number plus one, read
                        // from the in-memory row rather than re-read from the database.
                        loCmd.Parameters.Add("lastslipnumber", Convert.ToInt32((drlist[kk]["lastslipnumber"])) + 1);
                        loCmd.Parameters.Add("firmnumber", (object)loLdcommon.gcFirmnumber);
                        loCmd.Parameters.Add("client1", drlist[kk]["client1"]);
                        loCmd.Parameters.Add("exchangecode", drlist[kk]["exchangecode"]);
                        loCmd.Parameters.Add("compcode2", drlist[kk]["compcode2"]);
                        loCmd.Parameters.Add(Lookuptext(2539), drlist[kk][Lookuptext(2558)]);
                        loCmd.ExecuteNonQuery();
                        loTrans.Commit();

                        // The in-memory row is updated to match the database before it is used to
                        // work out lnMagicnumber.
                        drlist[kk]["lastslipnumber"] = Convert.ToInt32(drlist[kk]["lastslipnumber"]) + 1;

                        lnMagicnumber = Convert.ToInt64(drlist[kk]["executionseries"]) + Convert.ToInt32(drlist[kk]["lastslipnumber"]);
                        break;

                    }
                }

                //Load magic no from downloaded change in magicnumber
                for (int kk = 0; kk <= loLdExecslipmap.Rows.Count - 1; kk++)
                {
                    // Every slip-map row gets the same number, including rows loaded from the
                    // database as well as the ones just added. If no series had room, that number
                    // is 0.
                    loLdExecslipmap.Rows[kk]["magicnumber"] = lnMagicnumber;
                }

                string lcSetupDate = string.Empty;
                // The instruction type comes from the first pending row only. Types 2, 6, 7, 10
                // and 11 share one fragment, type 5 has its own, and every other value gets a
                // third. A negative value makes Convert.ToUInt32 throw, and the call then fails
                // through the catch.
                switch (Convert.ToUInt32(loTemptable.Rows[0]["dematinstructiontype"]))
                {
                    case 5:
                        lcSetupDate = Lookuptext(39130);
                        break;
                    case 6:
                    case 10:
                    case 11:
                        lcSetupDate = Lookuptext(39133);
                        break;
                    case 2:
                        lcSetupDate = Lookuptext(39133);
                        break;
                    case 7:
                        lcSetupDate = Lookuptext(39133);
                        break;
                    default:
                        lcSetupDate = Lookuptext(39140);
                        break;
                }

                for (int kk = 0; kk <= loExecdata.Rows.Count - 1; kk++)
                {
                    DataRow loExecrow = loExecdata.Rows[kk];
                    // A slip prefix is written only for rows whose checked column is non-empty.
                    // Other rows keep whatever the query returned in the prefix column.
                    if (!string.IsNullOrEmpty(Convert.ToString(loExecrow[Lookuptext(39149)])))
                    {
                        string lcLastslipno = Convert.ToString(Convert.ToDouble(loExecrow[Lookuptext(39198)])).Trim();
                        // If the pending row has no prefix template, the prefix is built from
                        // fixed fragments and row values. Otherwise the template's markers are
                        // replaced with row values. Both paths pass through Cleanslipprefix before
                        // being stored.
                        if (loTemptable.Rows.Count == 0 || string.IsNullOrWhiteSpace(Convert.ToString(loTemptable.Rows[0][Lookuptext(39164)])))
                        {
                            string stslipprefix = Lookuptext(39187) + Convert.ToString(loExecrow[Lookuptext(29381)]) + Lookuptext(7803) + lcSetupDate + lcLastslipno;
                            stslipprefix = stslipprefix + Lookuptext(39211) + Convert.ToString(loExecrow[Lookuptext(7557)]).Trim();
                            stslipprefix = stslipprefix + Lookuptext(39234) + Convert.ToString(loExecrow[Lookuptext(29284)]).Trim() + Lookuptext(7803) + Convert.ToString(loExecrow[Lookuptext(29271)]).Trim();
                            stslipprefix = stslipprefix + Lookuptext(39267) + lcSetupDate;
                            loExecrow[Lookuptext(39164)] = Cleanslipprefix(stslipprefix);
                        }
                        else
                        {
                            string stslipprefix = Convert.ToString(loTemptable.Rows[0][Lookuptext(39164)]);
                            // String.Replace replaces every occurrence of each marker, and it runs
                            // in this order, so each later replacement sees the text produced by
                            // the earlier ones.
                            stslipprefix = stslipprefix.Replace(Lookuptext(39362), lcLastslipno);
                            stslipprefix = stslipprefix.Replace(Lookuptext(39367), Convert.ToString(loExecrow[Lookuptext(7557)]).Trim());
                            stslipprefix = stslipprefix.Replace(Lookuptext(39372), Convert.ToString(loExecrow[Lookuptext(29284)]).Trim() + Lookuptext(7803) + Convert.ToString(loExecrow[Lookuptext(29271)]).Trim());
                            stslipprefix = stslipprefix.Replace(Lookuptext(39377), Convert.ToString(loExecrow[Lookuptext(29381)]));
                            stslipprefix = stslipprefix.Replace(Lookuptext(39382), Convert.ToString(loExecrow[Lookuptext(39387)]));
                            loExecrow[Lookuptext(39164)] = Cleanslipprefix(stslipprefix);

                        }
                    }
                }

                // The table order here is the result contract: index 0 is exceptions, index 1 is
                // execution rows and index 2 is the slip map. Only these three tables are
                // returned; the rest are disposed.
                var ds = new DataSet();
                ds.Tables.Add(loExceptions);
                ds.Tables.Add(loExecdata);
                ds.Tables.Add(loLdExecslipmap);
                // The connection is closed before returning. The finally block still disposes it
                // and sets it to null.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                lcSqlStatement = null;
                loTemptable?.Dispose();
                loTemptable = null;
                loSlipcodelist?.Dispose();
                loSlipcodelist = null;
                loParam?.Dispose();
                loParam = null;
                loSlipbook?.Dispose();
                loSlipbook = null;
                loDepmaster?.Dispose();
                loDepmaster = null;
                loTrans?.Dispose();
                loTrans = null;
                loCmd?.Parameters?.Clear();
                loCmd?.Dispose();
                loCmd = null;

                return ds;

            }
            catch (Exception ex)
            {
                // lnLineno stays 0 unless "LINE " appears after the very start of the stack trace.
                // If it does, the number is read from six characters past the start of the match,
                // which skips "LINE " and one more character, and runs to the end of the trace.
                int lnLineno = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, "LINE "))
                {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, "LINE ").Index > 0)
                    {

                        lnLineno = Convert.ToInt32(ex.StackTrace.Substring((ex.StackTrace.IndexOf("LINE ", 0) + 6)));


                    }
                }


                // The message records the exception text, this method's name taken by reflection,
                // and the line number parsed above.
                loLdcommon.gcErrormessage = "LDC-0012:Method Name :" + ex.Message + System.Environment.NewLine + "Method Name : " + System.Reflection.MethodBase.GetCurrentMethod().Name + " Line: " + lnLineno.ToString();
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // The logged statement is whichever query text lcSqlStatement held when the
                // exception was thrown, so it points to the step that failed. The user id and
                // login address are joined with no separator.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSqlStatement);

                return null;
            }
            finally
            {
                // This runs on every exit, including the success path and every early return. Both
                // the shared adapter and the connection are disposed and set to null on
                // loLdcommon.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }

        /// <summary>
        /// The text for each id is concatenated in argument order with no separator, so repeating
        /// an id repeats its text. An empty argument list returns an empty string.
        /// </summary>
        private static string Lookuptext(params int[] taIds)
        {
            string lcText = string.Empty;
            foreach (int lnId in taIds)
            {
                lcText = lcText + StringLookup.Get(lnId);
            }
            return lcText;
        }


        /// <summary>
        /// The three replacements are chained in order, so each one works on the result of the one
        /// before it.
        /// </summary>
        private static string Cleanslipprefix(string tcSlipprefix)
        {
            return tcSlipprefix.Replace(Lookuptext(39326), Lookuptext(39329)).Replace(Lookuptext(39338), Lookuptext(39341)).Replace(Lookuptext(39350), Lookuptext(39353));
        }

        /// <summary>
        /// Copies four identifying columns from the execution row and appends the message as one
        /// new exception row. Both tables must contain the looked-up column names, otherwise the
        /// indexers throw.
        /// </summary>
        private static void Addexception(DataTable toExceptions, DataRow toExecrow, string tcMessage)
        {
            DataRow loException = toExceptions.NewRow();
            loException[Lookuptext(38507)] = toExecrow[Lookuptext(29381)];
            loException[Lookuptext(38530)] = toExecrow[Lookuptext(38553)];
            loException[Lookuptext(38574)] = toExecrow[Lookuptext(29284)];
            loException[Lookuptext(38585)] = toExecrow[Lookuptext(29271)];
            loException[Lookuptext(38600)] = tcMessage;
            toExceptions.Rows.Add(loException);
        }
    }
}
