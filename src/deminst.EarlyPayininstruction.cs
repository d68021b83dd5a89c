/*
 * Validates the caller's session and inputs, optionally resets one slip book counter to a given
 * last serial, then runs one of two Oracle queries built from looked-up SQL fragments and assigns
 * slip serial numbers to each instruction row that has none yet. Slip books come from an XML file
 * loaded into a DataTable. Each time a new serial is taken, both the in-memory currser and the
 * matching ldslipbook row are advanced, each in its own committed transaction. The second query
 * path also writes every assigned serial to ldbosh and, when tnClubisin is 1, replaces the rows
 * with a further query. Every failure sets gcErrormessage on the shared common object and returns
 * null, and the finally block disposes the shared connection and adapter on every exit.
 */
using System;
using System.Data;
using Oracle.ManagedDataAccess.Client;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO;
using System.Linq;
using App.Support;


namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns a DataSet holding one table of instruction rows on success, or null after
        /// putting the reason in loLdcommon.gcErrormessage. tnOptionselected 1 selects the first
        /// query and serial pass; any other value selects the second, which also updates ldbosh and
        /// can re-query. The finally block disposes loLdcommon.gcConn and sets it to null on every
        /// exit, including validation failures. A caller must therefore give loLdcommon a fresh
        /// open connection before each call.
        /// </summary>
        public DataSet EarlyPayininstruction(Ldcommon.ldclasslibrary loLdcommon,long tnLastserialno,string tcSlipbookxmlfile,string tcDpid,string tcDepository,int tnOptionselected,string tcExchangecode,DateTime tdExecutiondate,int tnEntireserialno,long tnStartserial,long tnEndserial,string tcCashsettlementfilter,string tcExcashsettlementfilter,string tcOperation,int tnReinitialize,int tnClubisin,string tcOrderby,string tcDematsettlementfilter,bool tlPrincipaltoearlypayin,DateTime tdTransactiondate)
        {
            // Declared outside the try so the catch block can pass the SQL built so far to
            // WriteToErrorLog. Several exits set it to null before returning. After an exception
            // it holds whatever text had been built when the exception occurred.
            string lcSqlstatement = string.Empty;
            // Every exit, including each early return inside this block, passes through the
            // finally block at the end of the method.
            try
            {
                // Nothing in this method opens the connection. A closed or broken connection
                // therefore fails here, before any file, setup or database work is done.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Connection is not open to the database";
                    return null;
                }

                // Rejects only a 32-bit process running on a 64-bit operating system. On a 32-bit
                // operating system the inner test is skipped and any process continues.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "32 bit Environment in 64bit mode Not Supported...";

                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        return null;
                    }
                }

                // lcExcludeclient is spliced into the second part of the first query and into the
                // main second-path query. lcFinalExcludeclient goes only into the first part of
                // the first query. Both stay empty unless the branch rules below apply. The extra
                // field filter further down is added to lcExcludeclient only.
                string lcExcludeclient = string.Empty;
                string lcFinalExcludeclient = string.Empty;

                if (loLdcommon.gcBranchid.Substring(0, 1) == "I")
                {
                    // This one branch id is exempt from the restriction. It is treated like a
                    // branch id that does not start with I.
                    if (loLdcommon.gcBranchid != "IXUCB0802003")
                    {
                        // When gnSubho is 1, the clauses list every sub-branch head office in
                        // gaSubbranchho. Otherwise the else branch restricts the clauses to the
                        // single gcBranchcode.
                        if (loLdcommon.gnSubho == 1)
                        {
                            // Both clauses open the same case expression over the parent branch
                            // code. They differ only in the looked-up fragment placed before each
                            // listed entry.
                            lcExcludeclient = "(case when nvl(h.parentBrcode,'') in (";
                            lcFinalExcludeclient = "(case when nvl(h.parentBrcode,'') in (";
                            // Each entry is wrapped between a looked-up prefix and fragment 388. A
                            // separator, fragment 424, follows an entry only when the next entry
                            // exists and is non-blank. A blank next entry appends fragment 433
                            // instead and ends the list. The last entry of a fully filled array
                            // gets neither. For example, [A, B, blank] yields A, separator, B,
                            // fragment 433, while [A, B] yields A, separator, B.
                            for (int i = 0; i <= loLdcommon.gaSubbranchho.Length - 1; i++)
                            {
                                lcExcludeclient = lcExcludeclient + StringLookup.Get(123617) + loLdcommon.gaSubbranchho[i] + StringLookup.Get(388);
                                lcFinalExcludeclient = lcFinalExcludeclient + StringLookup.Get(123652) + loLdcommon.gaSubbranchho[i] + StringLookup.Get(388);

                                // The bounds test keeps the lookahead at i + 1 inside the array,
                                // so the last element never reads past the end.
                                if (i + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    // A blank entry marks the end of the used part of the array.
                                    // Entries after the first blank are never read.
                                    if (loLdcommon.gaSubbranchho[i + 1].Trim() != string.Empty)
                                    {
                                        lcExcludeclient += StringLookup.Get(424);
                                        lcFinalExcludeclient += StringLookup.Get(424);
                                    }
                                    else
                                    {
                                        lcExcludeclient += StringLookup.Get(433);
                                        lcFinalExcludeclient += StringLookup.Get(433);
                                        break;
                                    }
                                }
                            }

                            // The narrower filter applies when any one of these seven flags is 1.
                            // It is appended to lcExcludeclient only, so the first part of the
                            // first query does not get it.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 ||
                                loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 ||
                                loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1
                                || loLdcommon.gnCurDealerfilter == 1)
                            {
                                // Declared outside the loop, but its value after the loop is not
                                // used.
                                var lnI = 0;
                                // Opens a grouped condition. Each sub-branch code in
                                // gaSubbranchcode then adds one comparison to it.
                                lcExcludeclient += " and (";
                                for (lnI = 0; lnI <= loLdcommon.gaSubbranchcode.Length - 1; lnI++)
                                {
                                    // The flags are tested in a fixed order, and only the first
                                    // flag that is set decides the column for every code. The
                                    // order is family, sub-family, dealer, current dealer, team
                                    // leader and introducer. If none of these is set, the parent
                                    // branch code is used; given the enclosing test, that case
                                    // means only the relationship flag is 1.
                                    if (loLdcommon.gnFamilyfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(h.branchcode = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(h.subbroking = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else if (loLdcommon.gnDealerfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(h.dealer = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(P.cdealer = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(h.teamleader = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                        lcExcludeclient = lcExcludeclient + "(h.introducer = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);
                                    else
                                        lcExcludeclient = lcExcludeclient + "(h.parentBrcode = '" +
                                                          loLdcommon.gaSubbranchcode[lnI] + StringLookup.Get(388);

                                    // Uses the same lookahead rule as the head-office list. A
                                    // separator goes before a non-blank next code; a blank next
                                    // code appends fragment 433 and stops the loop.
                                    if (lnI + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[lnI + 1].Trim() != string.Empty)
                                        {
                                            lcExcludeclient += StringLookup.Get(424);
                                        }
                                        else
                                        {
                                            lcExcludeclient += StringLookup.Get(433);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without sub-branch head offices, each clause holds only the user's
                            // own gcBranchcode, behind its own looked-up prefix.
                            lcExcludeclient = StringLookup.Get(123683) + loLdcommon.gcBranchcode + StringLookup.Get(388);
                            lcFinalExcludeclient = StringLookup.Get(123726) + loLdcommon.gcBranchcode + StringLookup.Get(388);
                        }
                    }
                }

                // Every serial assigned below comes from the slip book XML. A missing file stops
                // the run before any database change.
                if (File.Exists(tcSlipbookxmlfile) == false)
                {
                    loLdcommon.gcErrormessage = "File[" + tcSlipbookxmlfile + "] does not exist.";

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                // Fragment 895 is compared against the bostatus column in every slip book select
                // below. It also appears in the error messages.
                var lcDpid = StringLookup.Get(895);

                // tnLastserialno 0 means no counter reset. A positive value resets the first slip
                // book with serials left further down.
                if (tnLastserialno < 0)
                {
                    loLdcommon.gcErrormessage = "Last serialnumber cannot be negative";

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                // A counter reset needs a non-zero tnReinitialize. With 0, the call fails with the
                // looked-up message. Each of these checks closes the connection before the finally
                // block disposes it.
                if (tnLastserialno > 0 && tnReinitialize == 0)
                {
                    loLdcommon.gcErrormessage = StringLookup.Get(1007);

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    return null;
                }

                // Reads the setup row that supplies the financial-year bounds. getsetupparameters
                // reports success by leaving a message that begins with OK in gcErrormessage.
                var loDatatable = loLdcommon.getsetupparameters(1, 1);
                // Success is judged only by the first two characters of gcErrormessage, so the
                // rest of that message is ignored.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loDatatable?.Dispose();
                    loDatatable = null;
                    return null;
                }

                // Both bounds are inclusive, so an execution date equal to fromdate or upto is
                // accepted. Only the first returned row is read.
                if (tdExecutiondate < Convert.ToDateTime(loDatatable.Rows[0]["fromdate"]) ||
                    tdExecutiondate > Convert.ToDateTime(loDatatable.Rows[0]["upto"]))
                {
                    loLdcommon.gcErrormessage = "Execution should be with in financial year";

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                        loLdcommon.gcConn.Close();
                    loDatatable?.Dispose();
                    loDatatable = null;
                    return null;
                }

                // Principal to early pay-in is allowed only when the trimmed depository string is
                // CDSL. Any other value is rejected with this message, not only NSDL.
                if (tlPrincipaltoearlypayin == true)
                {
                    if (tcDepository.Trim() != "CDSL")
                    {
                        loLdcommon.gcErrormessage = "Principal to Earlypayin is not applicable for NSDL";

                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        loDatatable?.Dispose();
                        loDatatable = null;
                        return null;
                    }
                }

                // One command object is reused for every update below. Each use resets its text,
                // and from the second use on its parameters are cleared first.
                var loOracleCommand = loLdcommon.gcConn.CreateCommand();
                // With BindByName, Oracle matches parameters to the :name placeholders by name.
                // The order of the Add calls therefore does not matter, but each name must match
                // its placeholder.
                loOracleCommand.BindByName = true;
                // Each serial update starts and commits its own transaction through this variable.
                // A later failure therefore does not undo serials that were already committed.
                OracleTransaction loOracleTransaction = null;
                // Holds the slip book rows of the most recent select. lnSlipbookrow indexes into
                // this array, so the two are always set together.
                DataRow[] lr_slipbook = null;
                var lnSlipbookrow = 0;
                var loReadbos = new DataTable();
                // Loads the slip book rows from the file. Every filter below runs on this
                // in-memory copy. The code keeps it in step with ldslipbook by advancing currser
                // in both places.
                loReadbos.ReadXml(tcSlipbookxmlfile);

                // Each * in the exchange code is replaced by *|* before being compared with
                // exchngcode. For example, A*B becomes A*|*B. The bostatus column must also be F
                // or H.
                var lcBosfilter = "exchngcode ='" + tcExchangecode.Replace("*", "*|*") +
                                  "' and upper(BOSTATUS) in ('F','H')";

                // The counter reset runs only when a last serial was passed. Given the earlier
                // check, tnReinitialize is then non-zero.
                if (tnLastserialno != 0)
                {
                    // Selects the books for tcDepository whose status matches fragment 895.
                    // lcBosfilter is also appended, so the exchange-code and F/H status conditions
                    // apply too.
                    lr_slipbook = loReadbos.Select("upper(slipbookname) = '" + tcDepository + "' and upper(bostatus) = '" + lcDpid + StringLookup.Get(388) + lcBosfilter);
                    for (var lnR = 0; lnR <= lr_slipbook.Length - 1; lnR++)
                    {
                        // A book still has serials when currser plus its start serial does not
                        // exceed the column used as its upper limit. For example, with start 1000
                        // and limit 1999, currser 1000 gives 2000 and the book is skipped, while
                        // currser 999 gives 1999 and the book is used.
                        if (Convert.ToInt32(lr_slipbook[lnR]["currser"]) + Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1679)]) <= Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1712)]))
                        {
                            // The last serial must lie between the book's start serial and its
                            // upper limit, both inclusive. The lower bound is tested here.
                            if (tnLastserialno < Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1679)]))
                            {
                                loLdcommon.gcErrormessage = "Last serialno cannot be less than start serialnumber of the slipbook";

                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    loLdcommon.gcConn.Close();
                                lcSqlstatement = null;
                                loDatatable?.Dispose();
                                loDatatable = null;
                                loReadbos?.Dispose();
                                loReadbos = null;
                                loOracleTransaction?.Dispose();
                                loOracleTransaction = null;
                                loOracleCommand?.Parameters.Clear();
                                loOracleCommand?.Dispose();
                                loOracleCommand = null;
                                return null;
                            }

                            // The upper bound is tested here. A value above the limit fails with a
                            // looked-up message.
                            if (tnLastserialno > Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1712)]))
                            {
                                loLdcommon.gcErrormessage = StringLookup.Get(1834);

                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                    loLdcommon.gcConn.Close();
                                lcSqlstatement = null;
                                loDatatable?.Dispose();
                                loDatatable = null;
                                loReadbos?.Dispose();
                                loReadbos = null;
                                loOracleTransaction?.Dispose();
                                loOracleTransaction = null;
                                loOracleCommand?.Parameters.Clear();
                                loOracleCommand?.Dispose();
                                loOracleCommand = null;
                                return null;
                            }

                            loOracleCommand.CommandType = CommandType.Text;
                            // A transaction is opened and bound to the command, then committed
                            // right after the single update.
                            loOracleTransaction = loLdcommon.gcConn.BeginTransaction();
                            loOracleCommand.Transaction = loOracleTransaction;
                            // The update text is built from this literal, the looked-up where
                            // fragment 2087, and the slip book name, status and finalser
                            // conditions. Its placeholders are filled by name below.
                            loOracleCommand.CommandText = "update ldslipbook set currser = :tnuse,editby=:tcUserid,editdate=to_char(getdate(),'YYYYMMDD')||' '||substr(to_char(getdate(),'YYYY-MM-DD HH24:MI:SS'),12,8),editingterminal=:tcLoginipaddress";
                            loOracleCommand.CommandText = loOracleCommand.CommandText + StringLookup.Get(2087);
                            loOracleCommand.CommandText = loOracleCommand.CommandText + " and upper(slipbookname) = :tcSlipbookname and upper(bostatus) = :lcDpid and finalser = :lnFinalser ";

                            // currser is stored as an offset from the start serial. For example,
                            // start 1000 and last serial 1050 store 50, so the next serial handed
                            // out is 1050 itself.
                            loOracleCommand.Parameters.Add(StringLookup.Get(2389), tnLastserialno - Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1679)]));
                            loOracleCommand.Parameters.Add("tcUserid", loLdcommon.gcUserid);
                            loOracleCommand.Parameters.Add(StringLookup.Get(2421), lr_slipbook[lnR]["slipbookname"]);
                            loOracleCommand.Parameters.Add(StringLookup.Get(2459), lr_slipbook[lnR][StringLookup.Get(2478)]);
                            loOracleCommand.Parameters.Add("lnFinalser", lr_slipbook[lnR][StringLookup.Get(2520)]);
                            loOracleCommand.Parameters.Add("tcLoginipaddress", lr_slipbook[lnR][StringLookup.Get(2558)]);
                            loOracleCommand.ExecuteNonQuery();

                            loOracleTransaction.Commit();
                            lnSlipbookrow = lnR;
                            // The in-memory row gets the same offset. The serial loops below then
                            // continue from it without re-reading the file.
                            lr_slipbook[lnR]["currser"] = tnLastserialno - Convert.ToInt64(lr_slipbook[lnR][StringLookup.Get(1679)]);
                            // Only the first book with remaining serials is reset.
                            break;
                        }
                    }
                }

                // Holds the same value as tcDepository. It is spliced into both query variants of
                // the second path.
                var lcDepository = tcDepository;
                var lcEntireserialno = string.Empty;
                // tnEntireserialno 1 means no serial range. Any other value limits a.bosernum to
                // tnStartserial through tnEndserial, inclusive. For example, 10 and 20 give " and
                // (a.bosernum >= 10 and a.bosernum <= 20". This fragment opens a parenthesis it
                // does not close, and in the queries it is followed by fragment 7803.
                if (tnEntireserialno != 1)
                {
                    lcEntireserialno = " and (a.bosernum >= " + tnStartserial.ToString() + " and a.bosernum <= " + tnEndserial.ToString();
                }

                // Derived from tcOperation and used only by the clubbing re-query. The main
                // queries use tcExchangecode.
                var lcExchangecode = loLdcommon.getStockexchangecode(tcOperation);
                // The order-by value spliced into both second-path queries comes from this lookup.
                var lcOrderby = StringLookup.Get(3479);
                // Receives the query rows, is updated in place with serials, and becomes the
                // returned table.
                var loDatatable1 = new DataTable();

                // With option 1, serials are written only into the returned table. The other
                // branch also writes each serial to ldbosh.
                if (tnOptionselected == 1)
                {
                    // The first query is joined from looked-up fragments in a fixed order. Values
                    // such as gcFirmnumber, the branch clauses, the settlement filters,
                    // tcDepository and gcFinancialyear are spliced in as text rather than bound as
                    // parameters. Some fragments appear twice, once in each part of the query.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(123983);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124022);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124115);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124218);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124313);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124432);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124527);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124618);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124715);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124816);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124867);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124972);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125037);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125237);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125338);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125409);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125484);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125547);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125602);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125697);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125772);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125837);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125906);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125977);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126046);
                    // gcFirmnumber sits between a looked-up prefix and fragment 388. Most spliced
                    // values in this method are closed by that same fragment.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126113) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126186);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126295);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126396);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126507);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126614);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126723);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126828);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126951);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127024);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127107);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127226);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127347);
                    // lcFinalExcludeclient goes into this first part of the query.
                    // lcExcludeclient, which may carry the extra field filter, goes into the later
                    // part.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127479) + lcFinalExcludeclient;
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127594);
                    // The caller's cash settlement filter text is appended unchanged.
                    // tcExcashsettlementfilter is appended in the later part.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127705) + tcCashsettlementfilter;
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127806);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127877);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127948);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128031);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128106);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128197);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128276);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128347);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128422);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128501);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128544);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128599);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128710);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128781);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128987);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129094);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129171);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129252);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129321);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129382);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129483);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129542);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129587);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129626);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129719);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129808);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129897);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130002);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130083);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130172);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130265);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130358);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130449);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130512);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130595);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130676);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130757);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130846);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(130923);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131004);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131087);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131172);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131203);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131304);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124218);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131411);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131534);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131633);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124618);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124715);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124816);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131728);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131837);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125547);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(124972);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(131926);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132130);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125338);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125409);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125484);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125697);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132241);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125837);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125906);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(125977);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(126046);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132310) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132387);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132500);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132605);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132720);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132831);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(132918);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133041);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133166);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133302);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133421);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(127705);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133536);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133649);
                    // This is where lcExcludeclient is spliced in. Its counterpart in the first
                    // part is lcFinalExcludeclient.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133758) + lcExcludeclient;
                    // The caller's exclusion filter for cash settlement is appended as given,
                    // right after the branch clause.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133885) + tcExcashsettlementfilter;
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(133962);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134037);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128031);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134124);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134219);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134302);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128347);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128422);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128501);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128544);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134377);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134492);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129321);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(128710);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134587);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134797);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129094);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129171);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(129252);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134914);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(134973);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135016);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135164);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135312);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135484);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135620);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135768);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(135922);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136076);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136230);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136321);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136432);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136555);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(14110);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136638);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136755);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(14411);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(136874);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137064);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137125);
                    // tcDepository is placed between fragments 137206 and 137223, with no
                    // trimming.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137206) + tcDepository + StringLookup.Get(137223);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137266);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137309);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137372);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137451);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137568);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137693);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137814);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(137956);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138098);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138284);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138416);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138487);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138574);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138689);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138821);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(138926);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139043);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139183) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139282);
                    // gcFinancialyear is spliced in here. The earlier financial-year check tests
                    // only tdExecutiondate.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139488) + loLdcommon.gcFinancialyear + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(78174);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139579) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139650);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(77740);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139812) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(139881);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140041);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(78489);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140227);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140383);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140611);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140662);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140767);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140876);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(140939) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141028);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141125);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141174);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141263);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141439);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141466);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141593);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141720);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141839);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(141966);

                    // The adapter is kept on loLdcommon so that the finally block can dispose it.
                    // A new adapter replaces the stored reference each time a query runs.
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(loDatatable1);
                    // An empty result is an error only on this path. The second path returns an
                    // empty table instead.
                    if (loDatatable1.Rows.Count == 0)
                    {
                        loLdcommon.gcErrormessage = "Instructionwise No Record Found";

                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                            loLdcommon.gcConn.Close();
                        lcSqlstatement = null;
                        loDatatable?.Dispose();
                        loDatatable = null;
                        loReadbos?.Dispose();
                        loReadbos = null;
                        loOracleTransaction?.Dispose();
                        loOracleTransaction = null;
                        loOracleCommand?.Parameters.Clear();
                        loOracleCommand?.Dispose();
                        loOracleCommand = null;
                        loDatatable1?.Dispose();
                        loDatatable1 = null;
                        return null;
                    }

                    // lcSpinscrid starts empty. It holds the column 2558 value of the current
                    // serial run, and a change in it forces a new serial.
                    var lcSpinscrid = string.Empty;
                    // Seeds the run identity from the first row. On this path, the segment and
                    // code columns are named by lookups 142242 and 38063.
                    var lcLoginname = Convert.ToString(loDatatable1.Rows[0]["dpm_execby"]);
                    var lnFirmnumber = Convert.ToInt32(loDatatable1.Rows[0]["firmnumber"]);
                    var lcSegment = Convert.ToString(loDatatable1.Rows[0][StringLookup.Get(142242)]);
                    var lcUcccode = Convert.ToString(loDatatable1.Rows[0][StringLookup.Get(38063)]);
                    // lnRsno counts eligible rows since the last fetch. lnRetentionrecord is how
                    // many rows the current serial may cover, and lnCurrentserial is that serial's
                    // offset within its book. All three at zero mean no run is open.
                    var lnRsno = 0;
                    var lnRetentionrecord = 0;
                    var lnCurrentserial = 0;

                    // Walks the rows in query order. Each slip serial covers a run of rows. The
                    // row that fetches a serial resets lnRsno to 0, later rows count it up, and
                    // the row whose count reaches trrentention fetches the next serial. For
                    // example, with trrentention 3, start 1000 and currser 5, rows 1 to 3 get 1005
                    // and row 4 fetches 1006.
                    for (var lnI = 0; lnI <= loDatatable1.Rows.Count - 1; lnI++)
                    {
                        // Only rows whose column 80870 is 0 take a serial. Rows that already have
                        // a value keep it and do not count toward the run.
                        if (Convert.ToInt32(loDatatable1.Rows[lnI][StringLookup.Get(80870)]) == 0)
                        {
                            lnRsno++;

                            // When the run is full, clearing lnRetentionrecord forces the fetch
                            // below. With trrentention 0 or 1, every row fetches its own serial.
                            // For 0, the fetch test sees lnRetentionrecord 0 each time; for 1, the
                            // count reaches 1 on the very next row.
                            if (lnRsno == lnRetentionrecord)
                            {
                                lnRsno = 0;
                                lnCurrentserial = 0;
                                lnRetentionrecord = 0;
                            }

                            // A new serial is also taken whenever the firm, the dpm_execby login
                            // or the column 2558 value differs from the current run, so a run
                            // never spans two of them. The first eligible row always fetches,
                            // because lnRetentionrecord starts at 0.
                            if (lnRetentionrecord == 0 || Convert.ToInt32(loDatatable1.Rows[lnI]["firmnumber"]) != lnFirmnumber || lcLoginname != Convert.ToString(loDatatable1.Rows[lnI]["dpm_execby"])
                                 || lcSpinscrid != Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(2558)]))
                            {
                                lcSpinscrid = Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(2558)]);
                                lcLoginname = Convert.ToString(loDatatable1.Rows[lnI]["dpm_execby"]);
                                lnFirmnumber = Convert.ToInt32(loDatatable1.Rows[lnI]["firmnumber"]);
                                lcSegment = Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(142242)]);
                                lcUcccode = Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(38063)]);

                                // Matches the row's slip book name from column 81066, the status
                                // from fragment 895 and the current lcSpinscrid. It does not use
                                // lcBosfilter.
                                lr_slipbook = loReadbos.Select("upper(slipbookname) = '" + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(81066)]) + "' and upper(bostatus) = '" + lcDpid + StringLookup.Get(1633) + lcSpinscrid + StringLookup.Get(388));
                                // When no slip book matches, the run ends with an error naming the
                                // slip book, the status and lcSpinscrid. The finally block still
                                // disposes the connection and adapter.
                                if (lr_slipbook.Length == 0)
                                {
                                    loLdcommon.gcErrormessage = "No Instruction Count using the branch given in " + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(81066)]) + " after " + lcDpid + StringLookup.Get(47679) + lcSpinscrid + StringLookup.Get(7803);

                                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    return null;
                                }

                                // Records whether any matching book still had serials, so that a
                                // fully used set of books can be reported below.
                                var llSlipbookfound = false;
                                for (var lnI1 = 0; lnI1 <= lr_slipbook.Length - 1; lnI1++)
                                {
                                    // Uses the same remaining-serial test as the counter reset.
                                    // The first book that passes supplies the serial.
                                    if (Convert.ToInt32(lr_slipbook[lnI1]["currser"]) + Convert.ToInt64(lr_slipbook[lnI1][StringLookup.Get(1679)]) <= Convert.ToInt64(lr_slipbook[lnI1][StringLookup.Get(1712)]))
                                    {
                                        // trrentention sets how many eligible rows share this
                                        // serial before the next fetch.
                                        lnRetentionrecord = Convert.ToInt32(lr_slipbook[lnI1]["trrentention"]);
                                        // The serial handed out is currser before the increment.
                                        // currser therefore always points at the next unused
                                        // offset.
                                        lnCurrentserial = Convert.ToInt32(lr_slipbook[lnI1]["currser"]);

                                        // The in-memory counter is advanced first, and the same
                                        // value is then written to ldslipbook. This keeps later
                                        // selects on loReadbos in step with the database within
                                        // this call.
                                        lr_slipbook[lnI1]["currser"] = Convert.ToInt32(lr_slipbook[lnI1]["currser"]) + 1;
                                        loOracleCommand.CommandType = CommandType.Text;
                                        // Each fetch gets its own transaction, committed straight
                                        // after the update.
                                        loOracleTransaction = loLdcommon.gcConn.BeginTransaction();
                                        loOracleCommand.Transaction = loOracleTransaction;
                                        loOracleCommand.CommandText = "update ldslipbook set currser = :tnuse,editby=:tcUserid,editdate=to_char(getdate(),'YYYYMMDD')||' '||substr(to_char(getdate(),'YYYY-MM-DD HH24:MI:SS'),12,8),editingterminal=:tcLoginipaddress";
                                        loOracleCommand.CommandText = loOracleCommand.CommandText + StringLookup.Get(2087);
                                        loOracleCommand.CommandText = loOracleCommand.CommandText + " and upper(slipbookname) = :tcSlipbookname and upper(bostatus) = :lcDpid and finalser = :lnFinalser ";

                                        // Clears the parameters left from the previous update.
                                        // Without this, Add would append duplicates under the same
                                        // names.
                                        loOracleCommand.Parameters.Clear();
                                        loOracleCommand.Parameters.Add(StringLookup.Get(2389), lr_slipbook[lnI1]["currser"]);
                                        loOracleCommand.Parameters.Add("tcUserid", loLdcommon.gcUserid);
                                        loOracleCommand.Parameters.Add(StringLookup.Get(2421), lr_slipbook[lnI1]["slipbookname"]);
                                        loOracleCommand.Parameters.Add(StringLookup.Get(2459), lr_slipbook[lnI1][StringLookup.Get(2478)]);
                                        loOracleCommand.Parameters.Add("lnFinalser", lr_slipbook[lnI1][StringLookup.Get(2520)]);
                                        loOracleCommand.Parameters.Add("tcLoginipaddress", lr_slipbook[lnI1][StringLookup.Get(2558)]);

                                        loOracleCommand.ExecuteNonQuery();

                                        // Committing on each fetch means serials taken for earlier
                                        // rows stay consumed if a later row fails.
                                        loOracleTransaction.Commit();
                                        llSlipbookfound = true;
                                        lnSlipbookrow = lnI1;
                                        break;
                                    }
                                }

                                // Every matching book is used up. The run stops with the same
                                // message after releasing the local objects.
                                if (llSlipbookfound == false)
                                {
                                    loLdcommon.gcErrormessage = "No Instruction Count using the branch given in " + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(81066)]) + " after " + lcDpid + StringLookup.Get(47679) + lcSpinscrid + StringLookup.Get(7803);

                                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                                        loLdcommon.gcConn.Close();
                                    lcSqlstatement = null;
                                    loDatatable?.Dispose();
                                    loDatatable = null;
                                    loReadbos?.Dispose();
                                    loReadbos = null;
                                    loOracleTransaction?.Dispose();
                                    loOracleTransaction = null;
                                    loOracleCommand?.Parameters.Clear();
                                    loOracleCommand?.Dispose();
                                    loOracleCommand = null;
                                    loDatatable1?.Dispose();
                                    loDatatable1 = null;
                                    return null;
                                }
                                // Restarts the count for the newly fetched serial. The fetching
                                // row itself counts as position 0.
                                lnRsno = 0;
                            }

                            // The absolute serial is the book's start serial plus the offset. With
                            // start 1000 and offset 5, the row gets 1005. The slip number comes
                            // from column 7837 of the same book.
                            var lnRpstser = Convert.ToInt64(lr_slipbook[lnSlipbookrow][StringLookup.Get(1679)]) + lnCurrentserial;
                            var lcRpstslpno = Convert.ToString(lr_slipbook[lnSlipbookrow][StringLookup.Get(7837)]);
                            // Writes into the returned table only. Nothing goes to ldbosh on this
                            // path.
                            loDatatable1.Rows[lnI][StringLookup.Get(80870)] = lnRpstser;
                            loDatatable1.Rows[lnI][StringLookup.Get(7837)] = lcRpstslpno;
                        }
                    }
                }
                else
                {
                    // The second query is built the same way. Here tdExecutiondate is formatted
                    // with a looked-up format string before being spliced in.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(142263);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(142316);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(142448);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(142876);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(142965);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143060);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(78174);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143119);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143230);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143325) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143392);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143487);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143655);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143730);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143805);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143880);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(143955);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144030);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144105);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144180);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144255);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144330);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144405);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144466);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144541);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144683);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144706);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144761);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144774);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144793);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144856);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(144988);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145097);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145202);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145332);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145453);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145556);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145653) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    // The execution date is spliced in as formatted text, closed by fragment 388
                    // like the other values.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145754) + tdExecutiondate.ToString(StringLookup.Get(145849)) + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145872);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3500);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3583);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145887);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(8938);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3985);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(8999);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(145958);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9052);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9127);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146033);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(4265);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3652);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3924);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(4196);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146096);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(3835);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(4334);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146163);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146246);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9206);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146323);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146412);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9281);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146493);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146623);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146714);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146801);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(146888);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9394);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9600);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9623) + tcDepository + StringLookup.Get(9654);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9683);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9784);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9813);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9852);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(9984);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(10118);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(10163);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(10367);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147018);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147075);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147259);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147429);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147603);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147751);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147866);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(147989);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148108);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148248);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148518);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148553);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148612);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148705);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148802);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148857);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(148922);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(32147);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149017);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149078);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(32295);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149171);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149246);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149355);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149462);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149527);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(33581);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(33660);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149622);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149743);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149868);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(149993) + loLdcommon.gcFinancialyear + StringLookup.Get(388);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150078);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150179);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150284);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150353);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150450);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150531);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150667);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150817);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150944);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(150993);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151084);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151167);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151248);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151329);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151418);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(5207) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                    // Each * in tcExchangecode is replaced by looked-up text before being spliced
                    // in. tdExecutiondate is then formatted again with a different looked-up
                    // format.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151499) + tcExchangecode.Replace("*", StringLookup.Get(151556)) + StringLookup.Get(151599);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(30654) + tdExecutiondate.ToString(StringLookup.Get(5551)) + StringLookup.Get(22716);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(30733);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(30802);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151606);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(151675);
                    // The principal-to-early-pay-in fragment is added only on request. The earlier
                    // check ensures the depository is CDSL in that case.
                    if (tlPrincipaltoearlypayin)
                    {
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151746);
                    }
                    // An extra fragment is added when the trimmed depository equals looked-up
                    // value 1145.
                    if (tcDepository.Trim() == StringLookup.Get(1145))
                    {
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151869);
                    }
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(31559);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(31916);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(32019) + lcDepository + StringLookup.Get(388);
                    // Joins the order-by value, the optional serial range, fragment 7803 and
                    // lcExcludeclient. In lcExcludeclient, one looked-up substring is replaced by
                    // another before it is spliced in.
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(32546) + lcOrderby + StringLookup.Get(388) + lcEntireserialno + StringLookup.Get(7803) + lcExcludeclient.Replace(StringLookup.Get(152097), StringLookup.Get(152114));
                    // The caller's demat settlement filter is appended as given, right after the
                    // branch clause.
                    lcSqlstatement = lcSqlstatement + tcDematsettlementfilter;
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(7061);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(8629);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(7121);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(7080);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(7256);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(8429);
                    lcSqlstatement = lcSqlstatement + StringLookup.Get(11040);

                    // Runs the main second-path query into loDatatable1. The adapter reference on
                    // loLdcommon is replaced.
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(loDatatable1);
                    // No rows is not an error here. The loop is skipped, and the result is either
                    // an empty table or the clubbing re-query.
                    if (loDatatable1.Rows.Count != 0)
                    {
                        // Uses the same run state as the first path. Here segment and code come
                        // from dpm_acpt_clsgbal and COMMENTNO, which the clubbing rule compares.
                        var lcSpinscrid = string.Empty;
                        var lcLoginname = Convert.ToString(loDatatable1.Rows[0]["dpm_execby"]);
                        var lnFirmnumber = Convert.ToInt32(loDatatable1.Rows[0]["firmnumber"]);
                        var lcSegment = Convert.ToString(loDatatable1.Rows[0]["dpm_acpt_clsgbal"]);
                        var lcUcccode = Convert.ToString(loDatatable1.Rows[0]["COMMENTNO"]);
                        var lnRsno = 0;
                        var lnCurrentserial = 0;
                        var lnRetentionrecord = 0;

                        // Walks the rows in query order, with the same run and fetch rules as the
                        // first path plus the optional clubbing count.
                        for (var lnI = 0; lnI <= loDatatable1.Rows.Count - 1; lnI++)
                        {
                            // A row takes a serial if hldr1 is 0. When tnReinitialize is 1, every
                            // row takes one, overwriting any serial already present.
                            if (Convert.ToInt64(loDatatable1.Rows[lnI]["hldr1"]) == 0 || tnReinitialize == 1)
                            {
                                // With tnClubisin 1, the count advances only when dpm_acpt_clsgbal
                                // or COMMENTNO differs from the last row counted. Consecutive rows
                                // sharing both therefore count once, and trrentention limits
                                // groups rather than rows. For example, with trrentention 2 and
                                // pairs (A,1), (A,1), (B,2), (C,3), the first three rows share one
                                // serial and the fourth fetches the next one.
                                if (tnClubisin == 1)
                                {
                                    if (lcSegment != Convert.ToString(loDatatable1.Rows[lnI]["dpm_acpt_clsgbal"]) || lcUcccode != Convert.ToString(loDatatable1.Rows[lnI]["COMMENTNO"]))
                                    {
                                        lnRsno++;
                                        lcSegment = Convert.ToString(loDatatable1.Rows[lnI]["dpm_acpt_clsgbal"]);
                                        lcUcccode = Convert.ToString(loDatatable1.Rows[lnI]["COMMENTNO"]);
                                    }

                                }
                                else
                                {
                                    // Without clubbing, every eligible row counts toward the run.
                                    lnRsno++;
                                }

                                // When the count reaches trrentention, the run is closed and the
                                // fetch below is forced. Under clubbing, the count can stay 0
                                // across the first rows; with no run open, this only resets values
                                // that are already zero.
                                if (lnRsno == lnRetentionrecord)
                                {
                                    lnRsno = 0;
                                    lnCurrentserial = 0;
                                    lnRetentionrecord = 0;
                                }

                                // Uses the same fetch triggers as the first path: no run open, or
                                // a change of firm, login or column 2558 value. A fetch also
                                // resyncs segment and code to the current row.
                                if ((lnRetentionrecord == 0 || Convert.ToInt32(loDatatable1.Rows[lnI]["firmnumber"]) != lnFirmnumber || lcLoginname != Convert.ToString(loDatatable1.Rows[lnI]["dpm_execby"])
                                     || lcSpinscrid != Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(2558)])))
                                {

                                    lcSpinscrid = Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(2558)]);
                                    lcLoginname = Convert.ToString(loDatatable1.Rows[lnI]["dpm_execby"]);
                                    lnFirmnumber = Convert.ToInt32(loDatatable1.Rows[lnI]["firmnumber"]);
                                    lcSegment = Convert.ToString(loDatatable1.Rows[lnI]["dpm_acpt_clsgbal"]);
                                    lcUcccode = Convert.ToString(loDatatable1.Rows[lnI]["COMMENTNO"]);

                                    // Matches the slip book name from column 7621 and the status
                                    // from fragment 895. lcBosfilter is appended, so the
                                    // exchange-code and F/H status conditions also apply.
                                    lr_slipbook = loReadbos.Select("upper(slipbookname) = '" + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(7621)]) + "' and upper(bostatus) = '" + lcDpid + StringLookup.Get(388) + lcBosfilter);
                                    // The message names the slip book, the status and
                                    // tcExchangecode. The local objects are released before
                                    // returning.
                                    if (lr_slipbook.Length == 0)
                                    {
                                        loLdcommon.gcErrormessage = "No Instruction Count using the branch given in " + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(7621)]) + " after " + lcDpid + " and " + "<<" + tcExchangecode + StringLookup.Get(7803);

                                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                                            loLdcommon.gcConn.Close();
                                        lcSqlstatement = null;
                                        loDatatable?.Dispose();
                                        loDatatable = null;
                                        loReadbos?.Dispose();
                                        loReadbos = null;
                                        loOracleTransaction?.Dispose();
                                        loOracleTransaction = null;
                                        loOracleCommand?.Parameters.Clear();
                                        loOracleCommand?.Dispose();
                                        loOracleCommand = null;
                                        loDatatable1?.Dispose();
                                        loDatatable1 = null;
                                        return null;
                                    }

                                    // Records whether any matching book still had serials. It
                                    // works the same way as in the first path.
                                    var llSlipbookfound = false;
                                    for (var lnI1 = 0; lnI1 <= lr_slipbook.Length - 1; lnI1++)
                                    {
                                        // The first book with serials left supplies the serial,
                                        // exactly as in the first path.
                                        if (Convert.ToInt32(lr_slipbook[lnI1]["currser"]) + Convert.ToInt64(lr_slipbook[lnI1][StringLookup.Get(1679)]) <= Convert.ToInt64(lr_slipbook[lnI1][StringLookup.Get(1712)]))
                                        {
                                            lnRetentionrecord = Convert.ToInt32(lr_slipbook[lnI1]["trrentention"]);
                                            lnCurrentserial = Convert.ToInt32(lr_slipbook[lnI1]["currser"]);

                                            // Advances the counter in memory and in ldslipbook
                                            // together, so the next select sees the new value.
                                            lr_slipbook[lnI1]["currser"] = Convert.ToInt32(lr_slipbook[lnI1]["currser"]) + 1;
                                            loOracleCommand.CommandType = CommandType.Text;
                                            // Each slip book update gets its own transaction,
                                            // committed straight after it.
                                            loOracleTransaction = loLdcommon.gcConn.BeginTransaction();
                                            loOracleCommand.Transaction = loOracleTransaction;
                                            loOracleCommand.CommandText = "update ldslipbook set currser = :tnuse,editby=:tcUserid,editdate=to_char(getdate(),'YYYYMMDD')||' '||substr(to_char(getdate(),'YYYY-MM-DD HH24:MI:SS'),12,8),editingterminal=:tcLoginipaddress";
                                            loOracleCommand.CommandText = loOracleCommand.CommandText + StringLookup.Get(2087);

                                            loOracleCommand.CommandText = loOracleCommand.CommandText + " and upper(slipbookname) = :tcSlipbookname and upper(bostatus) = :lcDpid and finalser = :lnFinalser ";

                                            // Cleared because the command still holds the previous
                                            // update's parameters, which may come from a slip book
                                            // update or an ldbosh update.
                                            loOracleCommand.Parameters.Clear();
                                            loOracleCommand.Parameters.Add(StringLookup.Get(2389), lr_slipbook[lnI1]["currser"]);
                                            loOracleCommand.Parameters.Add("tcUserid", loLdcommon.gcUserid);
                                            loOracleCommand.Parameters.Add(StringLookup.Get(2421), lr_slipbook[lnI1]["slipbookname"]);
                                            loOracleCommand.Parameters.Add(StringLookup.Get(2459), lr_slipbook[lnI1][StringLookup.Get(2478)]);
                                            loOracleCommand.Parameters.Add("lnFinalser", lr_slipbook[lnI1][StringLookup.Get(2520)]);
                                            loOracleCommand.Parameters.Add("tcLoginipaddress", lr_slipbook[lnI1][StringLookup.Get(2558)]);

                                            loOracleCommand.ExecuteNonQuery();

                                            loOracleTransaction.Commit();
                                            llSlipbookfound = true;
                                            lnSlipbookrow = lnI1;
                                            break;
                                        }
                                    }

                                    // Every matching book is used up. The run stops after
                                    // releasing the local objects.
                                    if (llSlipbookfound == false)
                                    {
                                        loLdcommon.gcErrormessage = "No Instruction Count using the branch given in " + Convert.ToString(loDatatable1.Rows[lnI][StringLookup.Get(7621)]) + " after " + lcDpid + " and " + "<<" + tcExchangecode + StringLookup.Get(7803);

                                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                                            loLdcommon.gcConn.Close();
                                        lcSqlstatement = null;
                                        loDatatable?.Dispose();
                                        loDatatable = null;
                                        loReadbos?.Dispose();
                                        loReadbos = null;
                                        loOracleTransaction?.Dispose();
                                        loOracleTransaction = null;
                                        loOracleCommand?.Parameters.Clear();
                                        loOracleCommand?.Dispose();
                                        loOracleCommand = null;
                                        loDatatable1?.Dispose();
                                        loDatatable1 = null;
                                        return null;
                                    }
                                    // Restarts the count for the new serial. The fetching row
                                    // counts as position 0.
                                    lnRsno = 0;
                                }

                                // The serial and slip number are computed as in the first path.
                                // Here they are also saved to ldbosh for this instruction.
                                var lnRpstser = Convert.ToInt64(lr_slipbook[lnSlipbookrow][StringLookup.Get(1679)]) + lnCurrentserial;
                                var lcRpstslpno = Convert.ToString(lr_slipbook[lnSlipbookrow][StringLookup.Get(7837)]);
                                loOracleCommand.CommandType = CommandType.Text;
                                // Each row's ldbosh update is committed on its own, so rows
                                // processed before a failure keep their serials in the database.
                                loOracleTransaction = loLdcommon.gcConn.BeginTransaction();
                                loOracleCommand.Transaction = loOracleTransaction;
                                // Sets dpm_instr_slp_ser and stamps the editor and time. The
                                // target row is chosen by looked-up where fragment 8018, and the
                                // remaining placeholders are filled by name from the values below.
                                loOracleCommand.CommandText = "update ldbosh set dpm_instr_slp_ser = :lnRpstser,mkr_branch_code=:lnBranchname,scheme_code=:lnDesignation,editby=:tcUserid,editdate=to_char(getdate(),'YYYYMMDD')||' '||substr(to_char(getdate(),'YYYY-MM-DD HH24:MI:SS'),12,8),editingterminal=:tcLoginipaddress ";
                                loOracleCommand.CommandText = loOracleCommand.CommandText + StringLookup.Get(8018);
                                loOracleCommand.Parameters.Clear();
                                // The serial is bound under the looked-up name also used for the
                                // slip book counter, now holding the absolute serial instead of an
                                // offset.
                                loOracleCommand.Parameters.Add(StringLookup.Get(2389), lnRpstser);
                                loOracleCommand.Parameters.Add(StringLookup.Get(8145), lcRpstslpno);
                                loOracleCommand.Parameters.Add("tcUserid", loLdcommon.gcUserid);
                                // brmkrname and dplevel1 are converted to double. A non-numeric
                                // value throws and ends the call through the catch block.
                                loOracleCommand.Parameters.Add(StringLookup.Get(2421), Convert.ToDouble(loDatatable1.Rows[lnI]["brmkrname"]));
                                loOracleCommand.Parameters.Add(StringLookup.Get(2459), Convert.ToDouble(loDatatable1.Rows[lnI]["dplevel1"]));
                                // The editing terminal here is the session's gcLoginipaddress.
                                loOracleCommand.Parameters.Add("tcLoginipaddress", loLdcommon.gcLoginipaddress);
                                loOracleCommand.ExecuteNonQuery();
                                loOracleTransaction.Commit();
                                // The returned row mirrors the stored serial so the caller sees it
                                // without re-querying. The clubbing re-query below replaces these
                                // rows.
                                loDatatable1.Rows[lnI]["hldr1"] = lnRpstser;
                                loDatatable1.Rows[lnI][StringLookup.Get(7837)] = lcRpstslpno;
                            }
                        }
                    }

                    // With tnClubisin 1, the rows are replaced by a further query. This runs even
                    // when the main query found no rows.
                    if (tnClubisin == 1)
                    {
                        // Clear drops the rows but keeps the columns, so the re-query's rows fill
                        // the existing column set. The serials set in memory above go with the old
                        // rows.
                        loDatatable1.Clear();
                        // The query text is rebuilt from empty, so nothing from the main query
                        // carries over.
                        lcSqlstatement = string.Empty;
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(142263);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(142316);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(142448);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(142876);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(142965);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143060);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(78174);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143119);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143230);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143325) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143392);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143487);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143655);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143730);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143805);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143880);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(143955);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144030);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144105);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144180);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144255);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144330);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144466);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144405);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144541);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144683);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144706);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144761);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144774);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144793);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144856);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(144988);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145097);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145202);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145332);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145453);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145556);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145653) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                        // This query uses tdTransactiondate where the main query used
                        // tdExecutiondate. tdExecutiondate still appears further on.
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145754) + tdTransactiondate.ToString(StringLookup.Get(145849)) + StringLookup.Get(388);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145872);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152311);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(145958);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9052);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9127);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(146033);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(4265);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(11500);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(3924);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152384);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(146714);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(146801);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(3985);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(4196);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(3835);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(4334);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(146412);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9281);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(147429);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(147603);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152477);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9394);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9600);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9623) + tcDepository + StringLookup.Get(9654);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9683);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9784);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9813);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9852);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9984);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10118);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10163);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10367);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(147018);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152629);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152813);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(152957);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153082);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153216);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153346);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153496);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153646);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148518);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148553);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148612);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148705);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148802);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148857);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(148922);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(32147);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149622);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149743);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149868);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149993) + loLdcommon.gcFinancialyear + StringLookup.Get(388);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149462);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(149527);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(33581);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(33660);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150284);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150353);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150450);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150078);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150179);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150531);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150667);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150817);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150944);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(150993);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151084);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151167);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151248);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151329);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151418);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(5207) + loLdcommon.gcFirmnumber + StringLookup.Get(388);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151499) + tcExchangecode.Replace("*", StringLookup.Get(151556)) + StringLookup.Get(151599);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(30654) + tdExecutiondate.ToString(StringLookup.Get(5551)) + StringLookup.Get(22716);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(30733);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(30802);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(31612);
                        if (tcDepository.Trim() == StringLookup.Get(1145))
                        {
                            lcSqlstatement = lcSqlstatement + StringLookup.Get(151869);
                        }
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(151606);
                        // lcExchangecode, derived from tcOperation, is used only here.
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153786) + lcExchangecode + StringLookup.Get(388);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(31559);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(31916);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(32019) + lcDepository + StringLookup.Get(388);
                        // The branch clause lcExcludeclient is not appended here, unlike in the
                        // main second-path query.
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(32546) + lcOrderby + StringLookup.Get(388) + lcEntireserialno + StringLookup.Get(7803);
                        lcSqlstatement = lcSqlstatement + tcDematsettlementfilter;
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(11822);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8629);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7121);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8674);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8519);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7080);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8474);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8345);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8386);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8429);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8290);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7256);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153847);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153900);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(153967);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(154032);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(154097);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(11841);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(154237);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(154354);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(154475);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(11924);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9600);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9623) + tcDepository + StringLookup.Get(9654);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9683);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9784);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9813);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9852);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(9984);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10118);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10163);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(10367);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(12098);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7061);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7121);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8386);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(8345);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7256);
                        lcSqlstatement = lcSqlstatement + StringLookup.Get(7305);

                        // Fills the cleared table. The finally block disposes whichever adapter is
                        // stored on loLdcommon last.
                        loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                        loLdcommon.moDataadapter.Fill(loDatatable1);
                    }
                }

                // Wraps the result table in a new DataSet. loDatatable1 is not disposed below,
                // because it is handed to the caller.
                DataSet loReturnDataset1 = new DataSet();
                loReturnDataset1.Tables.Add(loDatatable1);
                // Closes the connection here. The finally block then disposes it and clears the
                // reference.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();
                lcSqlstatement = null;
                loDatatable?.Dispose();
                loDatatable = null;
                loReadbos?.Dispose();
                loReadbos = null;
                loOracleTransaction?.Dispose();
                loOracleTransaction = null;
                loOracleCommand?.Parameters.Clear();
                loOracleCommand?.Dispose();
                loOracleCommand = null;
                // The DataSet holds one table: the first query's rows, the second query's rows, or
                // the clubbing re-query's rows.
                return loReturnDataset1;

            }


            catch (Exception exc)
            {
                // Stays 0 when the stack trace has no line information.
                var lnLineno = 0;
                // Pulls a line number from the stack trace. When pattern 48872 matches past its
                // start, the digits beginning six characters after marker 48883 are parsed.
                // TryParse leaves 0 if no digits are there.
                if (Regex.IsMatch(exc.StackTrace, StringLookup.Get(48872)))
                {
                    if (Regex.Match(exc.StackTrace, StringLookup.Get(48872)).Index > 0)
                        Int32.TryParse(new string(exc.StackTrace.Substring(exc.StackTrace.IndexOf(StringLookup.Get(48883), 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnLineno);
                }

                // Builds the message from the exception text, this method's name and the parsed
                // line number. It replaces whatever gcErrormessage held before.
                loLdcommon.gcErrormessage = "Error Details: " + exc.Message + Environment.NewLine + "Method Name - " + MethodBase.GetCurrentMethod().Name + "  " + "Line Number - " + lnLineno;
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                    loLdcommon.gcConn.Close();

                // Logs the method name, stack trace, message and firm number, plus the user id
                // joined directly to the login address. lcSqlstatement is logged as it stood when
                // the exception occurred.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, exc.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSqlstatement);
                // Callers can tell a failure only from the null return and gcErrormessage.
                return null;
            }
            finally
            {
                // Runs on every exit: success, early return or exception.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                // The shared connection is disposed and set to null each time. loLdcommon cannot
                // make another database call until a new connection is assigned.
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
