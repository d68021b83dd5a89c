/*
 * Exports delivery rows from an XML file into fixed-width instruction files, one file per run of
 * consecutive rows that share the same filler_5, filler_6, filler_7 and filler_8 values. The
 * layout of those files is chosen by tcDpCode and the format flags. A database query fills the
 * table that is returned, and a CFILENAME row is added to it for every file opened, so the caller
 * learns which files were written. Each layout collects a group's formatted lines in lstDel and
 * writes any header, the details and any trailer when the group key changes, and once more after
 * the loop for the last group. Some layouts advance slip book counters in the database, committing
 * one transaction per slip row, and derive transaction numbers or slip references from them. On
 * failure the method returns null and leaves the reason in loLdcommon.gcErrormessage; on every
 * exit the writer, the caller's data adapter and its connection are disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Oracle.ManagedDataAccess.Client;

using App.Support;
using BLL;

namespace dematInstructions
{
    public partial class deminst : BllDisposable
    {
        /// <summary>
        /// Returns the filled table with one CFILENAME row per file written, or null on failure.
        /// tcDpCode picks the layout. The five listed codes use the first layout. A code containing
        /// "CDSL" with tnSpeedeformat 1 uses the second. Further listed codes, or "CDSL" with
        /// tnDirectexport 1, use the third. The code from StringLookup.Get(185237) uses the fourth.
        /// Every other code uses the .DAT or BS.txt layouts, chosen by tnTransnet. tdExecutiondate
        /// is written into file names and lines, and loLdcommon supplies the connection, session
        /// firm, user and financial year.
        /// </summary>
        public DataTable ExportDeliveryPosition(Ldcommon.ldclasslibrary loLdcommon, LdAddon.ldclasslibrary loLdAddon, string tcFilepath, string tcDelPosXmlFile, string tcDpCode, int tnSpeedeformat, int tnDirectexport, DateTime tdExecutiondate, int tnNsdledpm, string tcDepository, int tnTransnet)
        {
            // Shared by every layout and replaced at each group change after the previous file is
            // closed, so at most one output file is open at a time. It stays null when the XML has
            // no rows, and the end-of-branch checks rely on that.
            StreamWriter swstreamwriter = null;

            // Together with lnBatchcount these hold the key of the current group, which is
            // compared with each row to detect a change. They start empty so that the first row's
            // check opens the first file.
            string lcFirmnumber, lcTransactiontype, lcTransactioncode;
            // Fourth group key, from filler_8. Its 0 start value, together with the empty strings,
            // marks that no group has started yet.
            int lnBatchcount;
            string lcSql;
            // ddt is the table returned to the caller. ldtXmlTable holds the delivery rows read
            // from the XML file, in file order.
            DataTable ddt, ldtXmlTable;
            double lnCountTotDelivery;
            string lcFilePath;
            // Exchange parameter and slip book rows are loaded once and then narrowed per firm
            // with DataTable.Select.
            DataTable ldtExchparm, ldtSlipbook;
            int lnCount;
            string lcTempDelivId, lcTempDelivIdBenfOrg, lcProcesstime, lcFilename, lcQty, lcRefnumber, lcHolder, lcOrgdp;
            long lnTransactionnumber;
            // lnTransactioncode is the numeric code written into detail lines. Each layout maps it
            // from the transaction type, and for some types also from the transaction code.
            int lnTransactioncode, lnSerial, lnTotalDelivery, lnNegativTotal, lnTotalCredit, lnTotalDebit, lnSerialNumber, lnTempHolder;
            string lcSlipbookNumbe;
            int lnCheck;
            string lcPadDpIdAccTypeISIN, lcPadDpId;
            int lnSlipCurrent;
            double lnTotalQty;
            // Set while a header still has to be written for the current file. The second and
            // third layouts use it to write the header just before a group's buffered lines.
            bool llHeaderPending;
            int lnLineNumber, lnBalanceType;
            string lcSlipReference;
            int lncheckInc;
            string lcCurrentDate;
            int lncheckinc1;
            double lnBatchcountlines;
            int lnSlipNumber;
            // Buffer of the current group's formatted lines. Headers need the count of these
            // lines, so nothing is written to a file until its group is complete.
            List<string> lstDel;
            string lcLineForOneDelivery, lcPadDpIdFrom;
            try
            {
                lcFirmnumber = string.Empty;
                lcTransactiontype = string.Empty;
                lcTransactioncode = string.Empty;
                lnBatchcount = 0;
                // Runs the query held at StringLookup.Get(154609). The DataRow indexer throws for
                // an unknown column, so the query result must have a CFILENAME column for the rows
                // added later.
                lcSql = StringLookup.Get(154609);
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                ddt = new DataTable();
                // DbDataAdapter.Fill opens a closed connection and returns it to its prior state
                // afterwards.
                loLdcommon.moDataadapter.Fill(ddt);

                ldtXmlTable = new DataTable();
                // An empty DataTable infers no schema, so the file must carry its own inline
                // schema with the filler_ columns read below.
                ldtXmlTable.ReadXml(tcDelPosXmlFile);
                lnCountTotDelivery = ldtXmlTable.Rows.Count;
                // A blank or whitespace-only path falls back to the user's temp folder, and a
                // given path is trimmed. Every file name below appends a backslash and its name to
                // this folder.
                if (string.IsNullOrWhiteSpace(tcFilepath))
                {
                    lcFilePath = Path.GetTempPath();
                }
                else
                {
                    lcFilePath = tcFilepath.Trim();
                }

                // Createdirectory returning false ends the export with a message before any
                // exchange or slip data is loaded.
                if (!loLdcommon.Createdirectory(lcFilePath))
                {
                    loLdcommon.gcErrormessage = "Export Path Not Exist Please Specify Diffterent Path";
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    return null;
                }
                //exchange parameter table
                ldtExchparm = new DataTable();
                // Called before any row is read, so the empty lcFirmnumber and lcTransactioncode
                // are passed. The rows are narrowed to each group's firm later with Select.
                ldtExchparm = loLdAddon.getExchangeparameter(1, 0, "", "", "00005", "", lcFirmnumber, lcTransactioncode, loLdcommon);
                // The callee reports its status in gcErrormessage. Any value not starting with
                // "00" is treated as failure and left in place as the message.
                if ((loLdcommon.gcErrormessage.Substring(0, 2) != "00"))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    return null;
                }

                //slip book table
                ldtSlipbook = new DataTable();
                // These slip book rows supply the stored counters from which the second, third and
                // fourth layouts derive transaction numbers and slip references.
                ldtSlipbook = loLdAddon.getslipbook(1, 0, "1", "", "", loLdcommon);
                // Same status check as for the exchange parameters.
                if ((loLdcommon.gcErrormessage.Substring(0, 2) != "00"))
                {
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    return null;
                }

                // Every working variable gets a known start value before the layouts run. The
                // group keys and counters must start empty or zero for the first-row checks to
                // open the first file.
                lnCount = 0;
                lcTempDelivId = string.Empty;
                lcTempDelivIdBenfOrg = string.Empty;
                lcProcesstime = string.Empty;
                lcFilename = string.Empty;
                lcQty = string.Empty;
                lcRefnumber = string.Empty;
                lcHolder = string.Empty;
                lcOrgdp = string.Empty;
                lnTransactionnumber = 0;
                lnTransactioncode = 0;
                lnSerial = 0;
                lnTotalDelivery = 0;
                lnNegativTotal = 0;
                lnTotalCredit = 0;
                lnTotalDebit = 0;
                lnSerialNumber = 0;
                lnTempHolder = 0;
                lcSlipbookNumbe = string.Empty;
                // lnCheck stays 4. It is compared with lncheckInc in the .DAT layout, whose header
                // loop only ever runs with lncheckInc equal to 4.
                lnCheck = 4;
                lcPadDpIdAccTypeISIN = string.Empty;
                lcPadDpId = string.Empty;
                lnSlipCurrent = 0;
                lnTotalQty = 0;
                llHeaderPending = false;
                // Line numbers inside a group start at 1. The second and third layouts reset this
                // to 1 at each group change and test it after the loop to see whether any detail
                // was added.
                lnLineNumber = 1;
                lnBalanceType = 0;
                lcSlipReference = string.Empty;
                lncheckInc = 0;
                lcCurrentDate = string.Empty;
                lncheckinc1 = 0;
                lnBatchcountlines = 0;
                lnSlipNumber = 0;
                lstDel = new List<string>();
                lcLineForOneDelivery = string.Empty;
                lcPadDpIdFrom = string.Empty;

                // First layout. Only these five DP codes use it, whatever the format flags are.
                // Every file it writes has one header line followed by one line per row.
                if (tcDpCode == "IN303555" || tcDpCode == ("IN333555") || tcDpCode == ("IN306555") || tcDpCode == ("IN224555") || tcDpCode == ("IN338555"))
                {
                    lcProcesstime = tdExecutiondate.ToString("yyyyMMdd");

                    // Rows are handled in table order, so a group is a run of consecutive rows
                    // with equal keys. Rows of one key separated by rows of another key produce
                    // separate files.
                    for (int k = 0; k <= ldtXmlTable.Rows.Count - 1; k++)
                    {
                        // True only before the first group starts. The first row's keys become the
                        // current group and its file is opened, so the change test below finds no
                        // change for that row.
                        if (string.IsNullOrWhiteSpace(lcFirmnumber) && string.IsNullOrWhiteSpace(lcTransactioncode))
                        {
                            if (lnBatchcount.Equals(0))
                            {
                                if (string.IsNullOrWhiteSpace(lcTransactiontype))
                                {
                                    lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[k]["filler_5"]).Trim();
                                    lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[k]["filler_6"]).Trim();
                                    lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[k]["filler_7"]).Trim();
                                    // Convert.ToInt32 throws on a non-numeric filler_8, which ends
                                    // the export through the catch with a null result.
                                    lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[k]["filler_8"]);

                                    // The name joins firm number, transaction type and transaction
                                    // code with lookup separators, then adds the six characters of
                                    // tcDpCode after its first two. For example "IN303555"
                                    // contributes "303555". The batch count is not part of the
                                    // name.
                                    lcFilename = lcFilePath + "\\" + lcFirmnumber + StringLookup.Get(83127) + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(183644) + tcDpCode.Substring(2, 6) + StringLookup.Get(85052);
                                    // Each opened file is recorded in the returned table before
                                    // its writer is created.
                                    DataRow ldr3 = ddt.NewRow();
                                    ldr3["CFILENAME"] = lcFilename;
                                    ddt.Rows.Add(ldr3);
                                    // StreamWriter(path) creates the file, or overwrites an
                                    // existing file of the same name, and writes UTF-8.
                                    swstreamwriter = new StreamWriter(lcFilename);
                                }
                            }
                        }
                        // A group change is any difference in one of the four keys between the
                        // current group and this row. The finished group is written out before
                        // this row goes into a fresh buffer.
                        if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[k]["filler_5"]).Trim())) ||
                                (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[k]["filler_6"]).Trim())) ||
                                (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[k]["filler_7"]).Trim())) ||
                                (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[k]["filler_8"]))))
                        {
                            // Header fields: the DP code digits, then the trimmed user id padded
                            // to 6 for direct export or the literal "DEPPC " otherwise, then the
                            // number of buffered lines left-padded to 5. For example, 37 lines
                            // give "00037".
                            if (tnDirectexport == 1)
                            { swstreamwriter.WriteLine(StringLookup.Get(179849) + tcDpCode.Substring(2, 6) + loLdcommon.gcUserid.Trim().PadLeft(6, ' ') + lstDel.Count.ToString().PadLeft(5, '0')); }
                            else
                            { swstreamwriter.WriteLine(StringLookup.Get(179849) + tcDpCode.Substring(2, 6) + "DEPPC " + lstDel.Count.ToString().PadLeft(5, '0')); }
                            // Details follow the header in the order the rows were read.
                            foreach (string item in lstDel)
                            {
                                swstreamwriter.WriteLine(item);
                            }
                            // Close flushes and releases the file before the writer variable is
                            // replaced.
                            swstreamwriter.Close();
                            // A fresh list, so the next header counts only the next group's lines.
                            lstDel = new List<string>();
                            // The current row's keys become the new group, and its file is opened
                            // before the row itself is formatted below.
                            lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[k]["filler_5"]).Trim();
                            lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[k]["filler_6"]).Trim();
                            lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[k]["filler_7"]).Trim();
                            lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[k]["filler_8"]);

                            lcFilename = lcFilePath + "\\" + lcFirmnumber + StringLookup.Get(83127) + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(183644) + tcDpCode.Substring(2, 6) + StringLookup.Get(85052);
                            DataRow ldr4 = ddt.NewRow();
                            ldr4["CFILENAME"] = lcFilename;
                            ddt.Rows.Add(ldr4);
                            swstreamwriter = new StreamWriter(lcFilename);
                        }

                        DataRow[] ldrExch = null;
                        // Selects exchange parameter rows for the session's firm, this group's
                        // firm number and the session financial year. Only the first match is
                        // used; with no match, lcPadDpIdFrom and lcHolder fall back to blanks.
                        ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");

                        // For code "C" the delivery id is built from the financial year and the
                        // batch count. Other codes use the batch count as it is.
                        if (lcTransactioncode == ("C"))
                        {
                            // Batch counts of six or more digits keep only their last three. With
                            // a gcFinancialyear such as "20232024": batch 123456 gives "23" + "24"
                            // + "456" = "2324456"; batch 12 gives "2324012"; batch 1234 gives
                            // "23241234", because PadLeft never shortens a value.
                            if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                            {
                                // The last three digits are parsed and then padded again, so "007"
                                // becomes 7 and then "007" once more.
                                lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                            }
                            else
                            {
                                lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                            }
                            // For code "C" the prefix starts with the value at
                            // StringLookup.Get(83883) and gets a suffix chosen by transaction
                            // type. Types not listed take the same suffix as the first listed
                            // type.
                            lcTempDelivIdBenfOrg = StringLookup.Get(83883);
                            if (lcTransactiontype == StringLookup.Get(83981))
                                lcTempDelivIdBenfOrg += StringLookup.Get(179849);
                            else if (lcTransactiontype == StringLookup.Get(183736))
                                lcTempDelivIdBenfOrg += StringLookup.Get(83207);
                            else if (lcTransactiontype == StringLookup.Get(83897))
                                lcTempDelivIdBenfOrg += StringLookup.Get(179849);
                            else if (lcTransactiontype == StringLookup.Get(83859))
                                lcTempDelivIdBenfOrg += StringLookup.Get(183741);
                            else if (lcTransactiontype == StringLookup.Get(83864))
                                lcTempDelivIdBenfOrg += StringLookup.Get(183746);
                            else if (lcTransactiontype == StringLookup.Get(83869))
                                lcTempDelivIdBenfOrg += StringLookup.Get(183751);
                            else
                                lcTempDelivIdBenfOrg += StringLookup.Get(179849);
                        }
                        else
                        {
                            // Other codes use the plain batch count as the id. The prefix is "A"
                            // for three types, a looked-up value for four other types, and
                            // StringLookup.Get(183756) for the rest.
                            lcTempDelivId = Convert.ToString(lnBatchcount);
                            if (lcTransactiontype == StringLookup.Get(83981) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83892))
                                lcTempDelivIdBenfOrg = "A";
                            else if (lcTransactiontype == StringLookup.Get(83986))
                                lcTempDelivIdBenfOrg = StringLookup.Get(177370);
                            else if (lcTransactiontype == StringLookup.Get(83859))
                                lcTempDelivIdBenfOrg = StringLookup.Get(83920);
                            else if (lcTransactiontype == StringLookup.Get(83869))
                                lcTempDelivIdBenfOrg = StringLookup.Get(83930);
                            else if (lcTransactiontype == StringLookup.Get(83864))
                                lcTempDelivIdBenfOrg = StringLookup.Get(83925);
                            else
                                lcTempDelivIdBenfOrg = StringLookup.Get(183756);
                        }

                        // The exchange row's column at StringLookup.Get(183759) is padded to 8.
                        // With no exchange row both this field and the holder are blank, which
                        // keeps the line width fixed.
                        lcPadDpIdFrom = ldrExch != null && ldrExch.Length > 0 ? Convert.ToString(ldrExch[0][StringLookup.Get(183759)]).PadRight(8, ' ') : "".PadRight(8, ' ');
                        lcHolder = ldrExch != null && ldrExch.Length > 0 ? Convert.ToString(ldrExch[0][StringLookup.Get(183782)]) : "";
                        // The quantity text is zero-padded on the left to 13. Longer text is kept
                        // whole and makes the line wider.
                        lcQty = Convert.ToString(ldtXmlTable.Rows[k]["filler_12"]);
                        lcQty = lcQty.PadLeft(13, '0');
                        // The reference from filler_13 is trimmed and space-padded on the right to
                        // 16.
                        lcRefnumber = Convert.ToString(ldtXmlTable.Rows[k]["filler_13"]).Trim().PadRight(16, ' ');

                        // Both modes buffer one line per row; direct export appends the origin
                        // field.
                        if (tnDirectexport == 0)
                        {
                            // Fields in order: a fixed lead, a marker chosen by whether the code
                            // is "C", the prefix and id, an extra field for code "A" only, the DP
                            // code digits, the padded DP id and holder, filler_0, the quantity,
                            // and the reference.
                            lcLineForOneDelivery = StringLookup.Get(183847) +
                                    (lcTransactioncode == "C" ? StringLookup.Get(183858) : StringLookup.Get(155497)) +
                                    lcTempDelivIdBenfOrg + lcTempDelivId +
                                    (lcTransactioncode != "A" ? "" : (lcTransactiontype == StringLookup.Get(83859) || lcTransactiontype == StringLookup.Get(83869) || lcTransactiontype == StringLookup.Get(83864) ? StringLookup.Get(69468) : StringLookup.Get(183863))) +
                                    tcDpCode.Substring(2, 6) + lcPadDpIdFrom + lcHolder.PadLeft(16, ' ') +
                                    Convert.ToString(ldtXmlTable.Rows[k]["filler_0"]).Trim() + StringLookup.Get(183893) + lcQty + StringLookup.Get(183914) + lcRefnumber;

                            lstDel.Add(lcLineForOneDelivery);
                        }
                        else
                        {
                            lcOrgdp = StringLookup.Get(183923);

                            lcLineForOneDelivery = StringLookup.Get(183847) +
                                    (lcTransactioncode == "C" ? StringLookup.Get(183858) : StringLookup.Get(155497)) +
                                    lcTempDelivIdBenfOrg + lcTempDelivId +
                                    (lcTransactioncode != "A" ? "" : (lcTransactiontype == StringLookup.Get(83859) || lcTransactiontype == StringLookup.Get(83869) || lcTransactiontype == StringLookup.Get(83864) ? StringLookup.Get(69468) : StringLookup.Get(183863))) +
                                    tcDpCode.Substring(2, 6) + lcPadDpIdFrom + lcHolder.PadLeft(16, ' ') +
                                    Convert.ToString(ldtXmlTable.Rows[k]["filler_0"]).Trim() + StringLookup.Get(183893) + lcQty + StringLookup.Get(183914) + lcRefnumber + lcOrgdp;

                            lstDel.Add(lcLineForOneDelivery);
                        }
                    }

                    // Closes the last group after the loop, with the same header as the
                    // group-change block. With no rows no file was opened.
                    if (swstreamwriter != null)
                    {
                        // Same header format as at each group change, here counting the last
                        // group's buffered lines.
                        if (tnDirectexport == 1)
                        { swstreamwriter.WriteLine(StringLookup.Get(179849) + tcDpCode.Substring(2, 6) + loLdcommon.gcUserid.Trim().PadLeft(6, ' ') + lstDel.Count.ToString().PadLeft(5, '0')); }
                        else
                        { swstreamwriter.WriteLine(StringLookup.Get(179849) + tcDpCode.Substring(2, 6) + "DEPPC " + lstDel.Count.ToString().PadLeft(5, '0')); }

                        foreach (string item in lstDel)
                        {
                            swstreamwriter.WriteLine(item);
                        }
                        // Final flush for this layout. The cleanup after the branches closes and
                        // disposes the writer again.
                        swstreamwriter.Close();
                    }
                }
                else
                {
                    // Second layout. Each file has a separator line, a header, the details, a
                    // trailer with the group's total quantity, and a closing separator.
                    if (tcDpCode.Contains("CDSL") && tnSpeedeformat == 1)
                    {
                        lnLineNumber = 1;
                        // lnTransactionnumber is set from the slip book on the first row only and
                        // is shared by every file of this run.
                        for (int bh = 0; bh <= ldtXmlTable.Rows.Count - 1; bh++)
                        {
                            // Opens the first group's file. lnCountTotDelivery counts the details
                            // of the current file and starts at 0 here.
                            if (string.IsNullOrWhiteSpace(lcFirmnumber) && string.IsNullOrWhiteSpace(lcTransactioncode))
                            {
                                if (lnBatchcount.Equals(0) && string.IsNullOrWhiteSpace(lcTransactiontype))
                                {
                                    lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[bh]["filler_5"]).Trim();
                                    lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[bh]["filler_6"]).Trim();
                                    lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[bh]["filler_7"]).Trim();
                                    lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[bh]["filler_8"]);
                                    lnCountTotDelivery = 0;
                                    // Name: transaction type, transaction code, ten characters of
                                    // a new Guid starting at index 4, and the extension from
                                    // StringLookup.Get(85818). The Guid's default form has a
                                    // hyphen at index 8, so the piece contains one. Files with the
                                    // same type and code still get distinct names.
                                    lcFilename = lcFilePath + "\\" + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(83127) + Guid.NewGuid().ToString().Substring(4, 10) + StringLookup.Get(85818);
                                    DataRow ldr = ddt.NewRow();
                                    ldr["CFILENAME"] = lcFilename;
                                    ddt.Rows.Add(ldr);
                                    swstreamwriter = new StreamWriter(lcFilename);
                                }
                            }
                            // On a change the finished group is written out before the keys move
                            // on. lcFirmnumber still holds the finished group's firm, so the
                            // exchange row selected below belongs to that group.
                            if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[bh]["filler_5"]).Trim())) || (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[bh]["filler_6"]).Trim())) || (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[bh]["filler_7"]).Trim())) || (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[bh]["filler_8"]))))
                            {
                                DataRow[] ldrExch = null;
                                ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                                // Always set by the time a change is seen, because every processed
                                // row raises the flag. lnLineNumber restarts at 1 for the next
                                // group.
                                if (llHeaderPending)
                                {
                                    lnLineNumber = 1;
                                    swstreamwriter.WriteLine(StringLookup.Get(155428));
                                    // Header: the transaction number zero-padded to 7, a lookup
                                    // field, the exchange row's column at
                                    // StringLookup.Get(183944), and the group's detail count
                                    // padded to 5. ldrExch[0] throws when the firm has no exchange
                                    // row, and the catch then returns null.
                                    swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(155433) + Convert.ToString(ldrExch[0][StringLookup.Get(183944)]).Trim() + lnCountTotDelivery.ToString().PadLeft(5, '0') + StringLookup.Get(83334));
                                    llHeaderPending = false;
                                }
                                foreach (string item in lstDel)
                                {
                                    swstreamwriter.WriteLine(item);
                                }
                                // The trailer repeats lnTotalQty twice, each left-padded to 12. A
                                // total of 1500 gives "000000001500".
                                swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(183959) + lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(184127) + lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490));
                                swstreamwriter.WriteLine(StringLookup.Get(155428));
                                swstreamwriter.Close();
                                // Buffer, detail count and total start over for the next group.
                                // lnTransactionnumber is not changed, so every file carries the
                                // same number.
                                lstDel = new List<string>();
                                lnCountTotDelivery = 0;
                                lnTotalQty = 0;
                                lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[bh]["filler_5"]).Trim();
                                lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[bh]["filler_6"]).Trim();
                                lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[bh]["filler_7"]).Trim();
                                lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[bh]["filler_8"]);
                                lcFilename = lcFilePath + "\\" + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(83127) + Guid.NewGuid().ToString().Substring(4, 10) + StringLookup.Get(85818);
                                DataRow ldr2 = ddt.NewRow();
                                ldr2["CFILENAME"] = lcFilename;
                                ddt.Rows.Add(ldr2);
                                swstreamwriter = new StreamWriter(lcFilename);
                            }

                            // Only the first row looks up the slip book, using a filter built from
                            // the firm and transaction number 1. If no slip row matches, the
                            // export ends with an error message built from the firm and that
                            // number.
                            DataRow[] ldrSlip = null;
                            if (bh == 0)
                            {
                                lnTransactionnumber = 1;
                                ldrSlip = ldtSlipbook.Select(StringLookup.Get(184419) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "'");
                                if (ldrSlip.Length == 0)
                                {
                                    loLdcommon.gcErrormessage = StringLookup.Get(184561) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "";
                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                                    return null;
                                }
                            }
                            // Same delivery id rule as in the first layout.
                            if (lcTransactioncode == "C")
                            {
                                if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                {
                                    lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                }
                                else
                                {
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                }
                            }
                            else
                            { lcTempDelivId = lnBatchcount.ToString(); }

                            // Maps the transaction type, and for some types the code, to the
                            // numeric code, which is written padded to 2. A type matching none of
                            // the cases leaves 0, written as "00". The type at
                            // StringLookup.Get(183736) gives 14 only for code "A" with one of two
                            // DP codes, and 4 otherwise.
                            lnTransactioncode = 0;
                            if (lcTransactiontype == StringLookup.Get(83986))
                                lnTransactioncode = 22;
                            else if (lcTransactiontype == StringLookup.Get(184691))
                                lnTransactioncode = 2;
                            else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(83897) || lcTransactiontype == StringLookup.Get(184701))
                                lnTransactioncode = lcTransactioncode == ("A") ? 3 : 5;
                            else if (lcTransactiontype == StringLookup.Get(184706))
                                lnTransactioncode = 4;
                            else if (lcTransactiontype == StringLookup.Get(83892) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83981))
                                lnTransactioncode = lcTransactioncode == ("A") ? 13 : 5;
                            else if (lcTransactiontype == StringLookup.Get(183736))
                                lnTransactioncode = (tcDpCode == StringLookup.Get(184711) || tcDpCode == StringLookup.Get(184728)) && lcTransactioncode == ("A") ? 14 : 4;
                            else if (lcTransactiontype == StringLookup.Get(83859))
                                lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                            else if (lcTransactiontype == StringLookup.Get(83864))
                                lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                            else if (lcTransactiontype == StringLookup.Get(83869))
                                lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;

                            // lcProcesstime uses the execution date and lcCurrentDate uses today's
                            // date, both as yyyyMMdd.
                            lcProcesstime = tdExecutiondate.ToString("yyyyMMdd");
                            lcCurrentDate = DateTime.Now.ToString("yyyyMMdd");
                            lnSerial = 0;
                            lnTotalDelivery = 0;
                            lnNegativTotal = 0;
                            lnTotalCredit = 0;
                            lnTotalDebit = 0;
                            using OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
                            OracleTransaction loTransaction = null;
                            lnTempHolder = 0;
                            lcSlipbookNumbe = "";
                            lnSerial++;
                            lnCheck = 4;
                            lcPadDpIdAccTypeISIN = "".PadLeft(8, ' ');
                            lcPadDpId = "".PadLeft(8, ' ');
                            // Only the first row advances the slip counters: each matching slip
                            // row's counter is raised by one and written back.
                            if (bh == 0)
                            {
                                for (int bs = 0; bs <= ldrSlip.Length - 1; bs++)
                                {
                                    // The counter column at StringLookup.Get(1668) is raised in
                                    // the in-memory row first. Both the value sent below and the
                                    // value read afterwards are therefore the new one.
                                    ldrSlip[bs][StringLookup.Get(1668)] = Convert.ToInt32(ldrSlip[bs][StringLookup.Get(1668)]) + 1;
                                    loCommand.CommandType = CommandType.Text;
                                    loCommand.Parameters.Clear();
                                    // Each slip row is updated in its own transaction, so rows
                                    // already committed stay committed if a later one fails.
                                    loTransaction = loLdcommon.gcConn.BeginTransaction();
                                    loCommand.Transaction = loTransaction;
                                    // The update statement is assembled from three lookup
                                    // fragments.
                                    loCommand.CommandText = StringLookup.Get(1929);
                                    loCommand.CommandText += StringLookup.Get(2087);
                                    loCommand.CommandText += StringLookup.Get(2241);
                                    // ODP.NET binds parameters by position unless BindByName is
                                    // set, so these six Add calls must stay in placeholder order:
                                    // the new counter, the session firm, then four columns of the
                                    // slip row.
                                    loCommand.Parameters.Add(StringLookup.Get(2389), ldrSlip[bs][StringLookup.Get(1668)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2402), loLdcommon.gcFirmnumber);
                                    loCommand.Parameters.Add(StringLookup.Get(2421), ldrSlip[bs][StringLookup.Get(2440)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2459), ldrSlip[bs][StringLookup.Get(2478)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2501), ldrSlip[bs][StringLookup.Get(2520)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2539), ldrSlip[bs][StringLookup.Get(2558)]);
                                    // A failed update is rolled back and the exception is
                                    // rethrown, so the catch below ends the export with null. The
                                    // transaction is disposed either way.
                                    try { loCommand.ExecuteNonQuery(); loTransaction.Commit(); }
                                    catch { loTransaction.Rollback(); throw; }
                                    finally { loTransaction.Dispose(); }
                                    if (bh == 0)
                                    {
                                        // The transaction number is the slip row's base at
                                        // StringLookup.Get(1679) plus the new counter. Base 1000
                                        // with counter 4 becomes counter 5 and number 1005, and
                                        // the increment below makes it 1006. With several slip
                                        // rows, the last one sets the number.
                                        lnTransactionnumber = Convert.ToInt64(ldrSlip[bs][StringLookup.Get(1679)]) + Convert.ToInt32(ldrSlip[bs][StringLookup.Get(1668)]);
                                    }
                                    lnSlipCurrent = Convert.ToInt32(ldrSlip[bs][StringLookup.Get(1668)]);
                                }
                            }
                            llHeaderPending = false;
                            if (bh == 0)
                            {
                                // Applied once, after the slip loop, so the number used is one
                                // past base plus new counter.
                                lnTransactionnumber++;
                            }
                            lnSlipCurrent++;
                            // Convert.ToInt32 throws on a quantity with a decimal part or other
                            // non-digits. This total feeds the trailer.
                            lnTotalQty += Convert.ToInt32(ldtXmlTable.Rows[bh]["filler_12"]);
                            // Raised for every row, so the next group change writes a header for
                            // this file.
                            llHeaderPending = true;
                            // Detail fields: the transaction number padded to 7, the line number
                            // padded to 5, filler_0 space-padded to 12, the quantity zero-padded
                            // to 12, the code padded to 2, the delivery id, the execution date in
                            // the lookup format, and filler_13 right-padded with zeros to 20.
                            lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(155497) + lnLineNumber.ToString().PadLeft(5, '0') + StringLookup.Get(184745) +
                                    Convert.ToString(ldtXmlTable.Rows[bh]["filler_0"]).Trim().PadRight(12, ' ') +
                                    Convert.ToString(ldtXmlTable.Rows[bh]["filler_12"]).Trim().PadLeft(12, '0') + StringLookup.Get(155490) +
                                    Convert.ToString(lnTransactioncode).Trim().PadLeft(2, '0') + lcTempDelivId.Trim() +
                                    tdExecutiondate.ToString(StringLookup.Get(82466)) + StringLookup.Get(184768) +
                                    Convert.ToString(ldtXmlTable.Rows[bh]["filler_13"]).Trim().PadRight(20, '0') + StringLookup.Get(184819);
                            lstDel.Add(lcLineForOneDelivery);
                            // The line number and the detail count keep rising within the group.
                            // The detail count becomes the header count.
                            lnLineNumber++;
                            lnCountTotDelivery++;
                        }
                        // After the loop the last group's trailer goes into the buffer so that it
                        // follows the details. lnLineNumber is still 1 only when no row was
                        // processed.
                        if (lnLineNumber != 1)
                        {
                            lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(183959) + lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(184127) + lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490);
                            lstDel.Add(lcLineForOneDelivery);
                        }
                        // With no rows no file was opened.
                        if (swstreamwriter != null)
                        {
                            // Last file: separator, a header with the last group's detail count
                            // (the trailer in the buffer is not counted), the buffered details and
                            // trailer, then the closing separator.
                            swstreamwriter.WriteLine(StringLookup.Get(155428));
                            DataRow[] ldrExchTotal = null;
                            // Selected again for the last group's firm. An empty match makes
                            // ldrExchTotal[0] throw in the same way.
                            ldrExchTotal = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                            swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(155433) + Convert.ToString(ldrExchTotal[0][StringLookup.Get(183944)]).Trim() + lnCountTotDelivery.ToString().PadLeft(5, '0') + StringLookup.Get(83334));
                            foreach (string item in lstDel)
                            {
                                swstreamwriter.WriteLine(item);
                            }
                            swstreamwriter.WriteLine(StringLookup.Get(155428));
                            swstreamwriter.Close();
                        }
                    }
                    else if (tcDpCode == "IN303248" || (tcDpCode == "IN303892") || (tcDpCode == "IN304060") || (tcDpCode == "IN261034") || (tcDpCode == "IN218181") || (tcDpCode == StringLookup.Get(184965)) || (tcDpCode == StringLookup.Get(184982)) || tcDpCode.Contains("CDSL") && tnDirectexport == 1)
                    {
                        // Third layout. Headers are written at a group change or after the loop. A
                        // trailer with the total quantity is built only after the loop, for the
                        // last group.
                        for (int bu = 0; bu <= ldtXmlTable.Rows.Count - 1; bu++)
                        {
                            // The nested checks have the same effect as the combined test in the
                            // other layouts: they hold only before the first group starts.
                            if (string.IsNullOrWhiteSpace(lcFirmnumber))
                            {
                                if (string.IsNullOrWhiteSpace(lcTransactioncode))
                                {
                                    if (lnBatchcount.Equals(0))
                                    {
                                        if (string.IsNullOrWhiteSpace(lcTransactiontype))
                                        {
                                            lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[bu]["filler_5"]).Trim();
                                            lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[bu]["filler_6"]).Trim();
                                            lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[bu]["filler_7"]).Trim();
                                            lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[bu]["filler_8"]);
                                            // Name: transaction type, transaction code, ten Guid
                                            // characters from index 3 (including the hyphen at
                                            // index 8), and the extension from
                                            // StringLookup.Get(155396).
                                            lcFilename = lcFilePath + "\\" + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(83127) + Guid.NewGuid().ToString().Substring(3, 10) + StringLookup.Get(155396);
                                            DataRow ldr5 = ddt.NewRow();
                                            ldr5["CFILENAME"] = lcFilename;
                                            ddt.Rows.Add(ldr5);
                                            swstreamwriter = new StreamWriter(lcFilename);
                                            // Unlike the other layouts, the header flag is raised
                                            // as soon as a file opens (here and at each group
                                            // change), so a header is written even before any
                                            // detail exists.
                                            llHeaderPending = true;
                                            // The number in this file's header comes from
                                            // lnTransactionnumber, which the slip book replaces on
                                            // the first row.
                                            lnTransactionnumber = 1;
                                        }
                                    }
                                }
                            }
                            if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[bu]["filler_5"]).Trim())) || (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[bu]["filler_6"]).Trim())) || (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[bu]["filler_7"]).Trim())) || (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[bu]["filler_8"]))))
                            {
                                // For tnNsdledpm 1 the header uses an 8-digit transaction number
                                // and a 6-digit count, otherwise 7 and 5 digits. The count is the
                                // finished group's buffered details, since no trailer is added to
                                // them here.
                                if (llHeaderPending)
                                {
                                    lnLineNumber = 1;
                                    if (tnNsdledpm == 1)
                                    { swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(8, '0') + StringLookup.Get(83190) + tcDpCode.ToUpper() + StringLookup.Get(83207) + lstDel.Count.ToString().PadLeft(6, '0') + tdExecutiondate.ToString(StringLookup.Get(82466)) + StringLookup.Get(183923)); }
                                    else
                                    { swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(83190) + tcDpCode.ToUpper() + StringLookup.Get(83212) + lstDel.Count.ToString().PadLeft(5, '0') + tdExecutiondate.ToString(StringLookup.Get(82466)) + StringLookup.Get(183923)); }
                                    llHeaderPending = false;
                                }
                                // Only the details follow the header here. This layout's trailer
                                // is built once, after the loop, for the last group.
                                foreach (string item in lstDel)
                                {
                                    swstreamwriter.WriteLine(item);
                                }
                                swstreamwriter.Close();
                                lstDel = new List<string>();
                                // The new group starts with a header pending and a zero total.
                                // lnLineNumber was already reset to 1 above.
                                lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[bu]["filler_5"]).Trim();
                                lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[bu]["filler_6"]).Trim();
                                lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[bu]["filler_7"]).Trim();
                                lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[bu]["filler_8"]);
                                lcFilename = lcFilePath + "\\" + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(83127) + Guid.NewGuid().ToString().Substring(3, 10) + StringLookup.Get(155396);
                                DataRow ldr6 = ddt.NewRow();
                                ldr6["CFILENAME"] = lcFilename;
                                ddt.Rows.Add(ldr6);
                                swstreamwriter = new StreamWriter(lcFilename);
                                llHeaderPending = true;
                                lnTotalQty = 0;
                            }

                            DataRow[] ldrExch = null;
                            // Exchange row for the current group's firm. The detail lines below
                            // read ldrExch[0] directly, so a firm with no exchange row ends the
                            // export through the catch.
                            ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                            // Counts every row in the whole XML table that has this group's four
                            // keys, not just the current run. The eDPM detail line carries this
                            // count padded to 6.
                            lnCountTotDelivery = ldtXmlTable.Select(StringLookup.Get(184999) + lcFirmnumber + StringLookup.Get(185022) + lcTransactiontype + StringLookup.Get(185065) + lcTransactioncode + StringLookup.Get(185102) + lnBatchcount.ToString() + "'").Length;
                            DataRow[] ldrSlip = null;
                            // As in the previous layout, only the first row checks the slip book
                            // and advances it.
                            if (bu == 0)
                            {
                                lnTransactionnumber = 1;
                                ldrSlip = ldtSlipbook.Select(StringLookup.Get(184419) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "'");
                                if (ldrSlip.Length == 0)
                                {
                                    loLdcommon.gcErrormessage = StringLookup.Get(184561) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "";
                                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                                    return null;
                                }
                            }
                            // Same delivery id rule as in the first layout.
                            if (lcTransactioncode == "C")
                            {
                                if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                {
                                    lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                }
                                else
                                {
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                }
                            }
                            else
                            { lcTempDelivId = lnBatchcount.ToString(); }

                            // This layout has its own type-to-code mapping. Most types map to one
                            // fixed value whatever the code is, and unmatched types leave 0.
                            lnTransactioncode = 0;
                            if (lcTransactiontype == StringLookup.Get(83986))
                                lnTransactioncode = 22;
                            else if (lcTransactiontype == StringLookup.Get(184691))
                                lnTransactioncode = 2;
                            else if (lcTransactiontype == StringLookup.Get(184696))
                                lnTransactioncode = 3;
                            else if (lcTransactiontype == StringLookup.Get(83897))
                                lnTransactioncode = 5;
                            else if (lcTransactiontype == StringLookup.Get(184701))
                                lnTransactioncode = 3;
                            else if (lcTransactiontype == StringLookup.Get(184706))
                                lnTransactioncode = 4;
                            else if (lcTransactiontype == StringLookup.Get(83892))
                                lnTransactioncode = 5;
                            else if (lcTransactiontype == StringLookup.Get(183736))
                                lnTransactioncode = 14;
                            else if (lcTransactiontype == StringLookup.Get(83976))
                                lnTransactioncode = 13;
                            else if (lcTransactiontype == StringLookup.Get(83981))
                                lnTransactioncode = 13;
                            else if (lcTransactiontype == StringLookup.Get(83859))
                                lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                            else if (lcTransactiontype == StringLookup.Get(83864))
                                lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                            else if (lcTransactiontype == StringLookup.Get(83869))
                                lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;

                            lnSerial = 0;
                            lnTotalDelivery = 0;
                            lnTotalDebit = 0;
                            // Set to 1 on every row. In each trailer below, only the slot tested
                            // for balance type 1 (or for 2 or 1) carries lnTotalQty; the others
                            // are zero-filled.
                            lnBalanceType = 1;
                            if (bu == 0)
                            {
                                // Same counter advance as in the previous layout, but with a fresh
                                // command per slip row, disposed at the end of each pass.
                                for (int ca = 0; ca <= ldrSlip.Length - 1; ca++)
                                {
                                    using OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
                                    OracleTransaction loTransaction = null;
                                    ldrSlip[ca][StringLookup.Get(1668)] = Convert.ToInt32(ldrSlip[ca][StringLookup.Get(1668)]) + 1;
                                    loCommand.CommandType = CommandType.Text;
                                    loTransaction = loLdcommon.gcConn.BeginTransaction();
                                    loCommand.Transaction = loTransaction;
                                    loCommand.CommandText = StringLookup.Get(1929);
                                    loCommand.CommandText = loCommand.CommandText + StringLookup.Get(2087);
                                    loCommand.CommandText = loCommand.CommandText + StringLookup.Get(2241);
                                    loCommand.Parameters.Add(StringLookup.Get(2389), ldrSlip[ca][StringLookup.Get(1668)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2402), loLdcommon.gcFirmnumber);
                                    loCommand.Parameters.Add(StringLookup.Get(2421), ldrSlip[ca][StringLookup.Get(2440)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2459), ldrSlip[ca][StringLookup.Get(2478)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2501), ldrSlip[ca][StringLookup.Get(2520)]);
                                    loCommand.Parameters.Add(StringLookup.Get(2539), ldrSlip[ca][StringLookup.Get(2558)]);
                                    try { loCommand.ExecuteNonQuery(); loTransaction.Commit(); }
                                    catch { loTransaction.Rollback(); throw; }
                                    finally { loTransaction.Dispose(); }
                                    if (bu == 0)
                                    {
                                        // Base plus the advanced counter, as in the previous
                                        // layout; the increment below adds one more.
                                        lnTransactionnumber = Convert.ToInt64(ldrSlip[ca][StringLookup.Get(1679)]) + Convert.ToInt32(ldrSlip[ca][StringLookup.Get(1668)]);
                                    }
                                    lnSlipCurrent = Convert.ToInt32(ldrSlip[ca][StringLookup.Get(1668)]);
                                }
                            }
                            if (bu == 0)
                            {
                                lnTransactionnumber++;
                            }
                            // The total reads the quantity from the column named at
                            // StringLookup.Get(185133), while the detail line prints filler_12.
                            lnTotalQty += Convert.ToInt32(ldtXmlTable.Rows[bu][StringLookup.Get(185133)]);
                            if (tnNsdledpm == 1)
                            {
                                // eDPM detail: the transaction number padded to 8 and the line
                                // number padded to 6. If the column at StringLookup.Get(185163) is
                                // blank, a fixed value is used; otherwise that column plus the
                                // column at StringLookup.Get(80870) zero-padded to 8. Then come
                                // the exchange firm number, filler_0, the quantity padded to 15, a
                                // marker based on the same blank test, the code, the delivery id,
                                // the group row count, the execution date and fixed-width filler.
                                lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(8, '0') + StringLookup.Get(83251) + lnLineNumber.ToString().PadLeft(6, '0') + StringLookup.Get(185154) +
                                        (string.IsNullOrWhiteSpace(Convert.ToString(ldtXmlTable.Rows[bu][StringLookup.Get(185163)]).Trim()) ? StringLookup.Get(185178) : Convert.ToString(ldtXmlTable.Rows[bu][StringLookup.Get(185163)]).Trim() + Convert.ToString(ldtXmlTable.Rows[bu][StringLookup.Get(80870)]).Trim().PadLeft(8, '0') + StringLookup.Get(180278)) +
                                        Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') +
                                        Convert.ToString(ldtXmlTable.Rows[bu]["filler_0"]).Trim().PadRight(12, '0') +
                                        Convert.ToString(ldtXmlTable.Rows[bu]["filler_12"]).Trim().PadLeft(15, '0') + StringLookup.Get(155490) +
                                        (string.IsNullOrWhiteSpace(Convert.ToString(ldtXmlTable.Rows[bu][StringLookup.Get(185163)]).Trim()) ? StringLookup.Get(183923) : StringLookup.Get(185216)) +
                                        Convert.ToString(lnTransactioncode).Trim().PadLeft(2, '0') + lcTempDelivId.Trim() + lnCountTotDelivery.ToString().PadLeft(6, '0') + "" +
                                        tdExecutiondate.ToString(StringLookup.Get(82466)) + "".PadRight(49, ' ') +
                                        Convert.ToString(ldtXmlTable.Rows[bu][StringLookup.Get(80870)]).Trim().PadRight(35, ' ') +
                                        StringLookup.Get(83297).PadRight(136, '0') + "".PadRight(24, ' ') + "".PadRight(400, ' ');
                                lstDel.Add(lcLineForOneDelivery);
                            }
                            else
                            {
                                // Standard detail: a 7-digit transaction number and a 5-digit line
                                // number, seven spaces, and the exchange column at
                                // StringLookup.Get(29284) padded to 7. Then filler_0, the quantity
                                // padded to 12, the code, the execution date, and filler_13 padded
                                // with zeros to 20. The 108-character tail is spaces for the DP
                                // code at StringLookup.Get(184982) and zeros otherwise.
                                lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(83251) + lnLineNumber.ToString().PadLeft(5, '0') + StringLookup.Get(185154) + "".PadRight(7, ' ') +
                                        Convert.ToString(ldrExch[0][StringLookup.Get(29284)]).Trim().PadLeft(7, '0') +
                                        Convert.ToString(ldtXmlTable.Rows[bu]["filler_0"]).Trim().PadRight(12, '0') +
                                        Convert.ToString(ldtXmlTable.Rows[bu]["filler_12"]).Trim().PadLeft(12, '0') + StringLookup.Get(155490) + "".PadRight(10, ' ') +
                                        Convert.ToString(lnTransactioncode).Trim().PadLeft(2, '0') + tdExecutiondate.ToString(StringLookup.Get(82466)) + "".PadRight(41, ' ') +
                                        Convert.ToString(ldtXmlTable.Rows[bu]["filler_13"]).Trim().PadRight(20, '0') +
                                        (tcDpCode == StringLookup.Get(184982) ? "".PadRight(108, ' ') : "".PadRight(108, '0'));
                                lstDel.Add(lcLineForOneDelivery);
                            }
                            // lnLineNumber rises per detail and is reset only at a group change.
                            lnLineNumber++;
                        }
                        // True once any row was processed, because lnLineNumber is at least 2
                        // after a row. With no rows the trailer, the header and all writes are
                        // skipped.
                        if (lnLineNumber != 1)
                        {
                            // Trailer for the DP code at StringLookup.Get(184982): fixed
                            // 15-character zero fields, the total in whichever balance-type slot
                            // matches (1 or 2, 3, 5, 4), and the total again at the end.
                            if (tcDpCode == StringLookup.Get(184982))
                            {
                                lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(83339) +
                                        "".PadRight(15, '0') + "".PadRight(15, '0') + "".PadRight(15, '0') + "".PadRight(15, '0') + "".PadRight(15, '0') + "".PadRight(15, '0') +
                                        (lnBalanceType == 2 || lnBalanceType == 1 ? lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        (lnBalanceType == 3 ? lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        "".PadRight(60, '0') +
                                        (lnBalanceType == 5 ? lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        (lnBalanceType == 4 ? lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        "".PadRight(90, '0') + "".PadRight(7, ' ') + lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490);
                                lstDel.Add(lcLineForOneDelivery);
                            }
                            else if (tnNsdledpm == 1)
                            {
                                // eDPM trailer: an 8-digit transaction number and zero-filled
                                // fields. The slot for the matching balance type holds the total
                                // padded to 15 plus a lookup suffix, and the total appears again
                                // at the end.
                                lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(8, '0') + StringLookup.Get(83339) +
                                        StringLookup.Get(83297).PadRight(18, '0') + StringLookup.Get(83297).PadRight(18, '0') + StringLookup.Get(83297).PadRight(15, '0') +
                                        (lnBalanceType == 2 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(18, '0')) +
                                        StringLookup.Get(83297).PadRight(18, '0') +
                                        (lnBalanceType == 1 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(18, '0')) +
                                        (lnBalanceType == 3 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(18, '0')) +
                                        StringLookup.Get(83297).PadRight(90, '0') +
                                        (lnBalanceType == 5 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(18, '0')) +
                                        (lnBalanceType == 4 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(18, '0')) +
                                        StringLookup.Get(83297).PadRight(36, '0') + StringLookup.Get(83297).PadRight(90, '0') + StringLookup.Get(83297).PadRight(54, '0') + StringLookup.Get(83297).PadRight(30, ' ') +
                                        lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490);
                                lstDel.Add(lcLineForOneDelivery);
                            }
                            else
                            {
                                // Standard trailer: a 7-digit number and zero-filled fields. The
                                // balance type 1 slot, always the one chosen, holds the total
                                // padded to 15 plus a lookup suffix, and the total padded to 12
                                // closes the line.
                                lcLineForOneDelivery = lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(83339) +
                                        StringLookup.Get(83297).PadRight(15, '0') + StringLookup.Get(83297).PadRight(15, '0') + StringLookup.Get(83297).PadRight(15, '0') +
                                        (lnBalanceType == 2 ? lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        StringLookup.Get(83297).PadRight(15, '0') +
                                        (lnBalanceType == 1 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        (lnBalanceType == 3 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        StringLookup.Get(83297).PadRight(75, '0') +
                                        (lnBalanceType == 5 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        (lnBalanceType == 4 ? lnTotalQty.ToString().PadLeft(15, '0') + StringLookup.Get(155490) : "".PadRight(15, '0')) +
                                        StringLookup.Get(83297).PadRight(120, '0') + StringLookup.Get(83297).PadRight(270, '0') + StringLookup.Get(83297).PadRight(30, ' ') +
                                        lnTotalQty.ToString().PadLeft(12, '0') + StringLookup.Get(155490);
                                lstDel.Add(lcLineForOneDelivery);
                            }
                        }
                        // The last group's header is written here, after its trailer was built. It
                        // must come first in the file and needs the final count.
                        if (llHeaderPending)
                        {
                            // lstDel holds the details plus the one trailer, so the count minus
                            // one is the detail count. For example, 12 details plus the trailer
                            // make 13 entries and a header count of 12.
                            int lnLines = lstDel.Count() - 1;
                            if (tnNsdledpm == 1)
                            { swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(8, '0') + StringLookup.Get(83190) + tcDpCode.ToUpper() + StringLookup.Get(83207) + lnLines.ToString().PadLeft(6, '0') + tdExecutiondate.ToString(StringLookup.Get(82466)) + StringLookup.Get(183923)); }
                            else
                            { swstreamwriter.WriteLine(lnTransactionnumber.ToString().PadLeft(7, '0') + StringLookup.Get(83190) + tcDpCode.ToUpper() + StringLookup.Get(83212) + lnLines.ToString().PadLeft(5, '0') + tdExecutiondate.ToString(StringLookup.Get(82466)) + StringLookup.Get(183923)); }
                            llHeaderPending = false;
                        }
                        // Details, then the trailer, follow the header. With no rows lstDel is
                        // empty and the writer is never touched.
                        foreach (string item in lstDel)
                        {
                            swstreamwriter.WriteLine(item);
                        }
                        if (swstreamwriter != null)
                            swstreamwriter.Close();
                    }
                    else if (tcDpCode == StringLookup.Get(185237))
                    {
                        for (int ce = 0; ce <= ldtXmlTable.Rows.Count - 1; ce++)
                        {
                            // Opens the first group's file, as in the other layouts.
                            if (string.IsNullOrWhiteSpace(lcFirmnumber))
                            {
                                if (string.IsNullOrWhiteSpace(lcTransactioncode))
                                {
                                    if (lnBatchcount.Equals(0) && string.IsNullOrWhiteSpace(lcTransactiontype))
                                    {
                                        lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[ce]["filler_5"]).Trim();
                                        lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[ce]["filler_6"]).Trim();
                                        lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[ce]["filler_7"]).Trim();
                                        lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[ce]["filler_8"]);
                                        // Name: firm number, transaction type and transaction code
                                        // with separators, a lookup piece, and the execution date
                                        // in the format at StringLookup.Get(155383).
                                        lcFilename = lcFilePath + "\\" + lcFirmnumber + StringLookup.Get(83127) + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(185254) + tdExecutiondate.ToString(StringLookup.Get(155383)) + StringLookup.Get(155396);
                                        DataRow ldr7 = ddt.NewRow();
                                        ldr7["CFILENAME"] = lcFilename;
                                        ddt.Rows.Add(ldr7);
                                        swstreamwriter = new StreamWriter(lcFilename);
                                    }
                                }
                            }
                            // On a group change the finished group's lines are written and the
                            // next file is opened. No count is needed, since these files have no
                            // header.
                            if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[ce]["filler_5"]).Trim())) || (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[ce]["filler_6"]).Trim())) || (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[ce]["filler_7"]).Trim())) || (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[ce]["filler_8"]))))
                            {
                                foreach (string item in lstDel)
                                {
                                    swstreamwriter.WriteLine(item);
                                }
                                swstreamwriter.Close();
                                lstDel = new List<string>();
                                lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[ce]["filler_5"]).Trim();
                                lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[ce]["filler_6"]).Trim();
                                lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[ce]["filler_7"]).Trim();
                                lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[ce]["filler_8"]);
                                lcFilename = lcFilePath + "\\" + lcFirmnumber + StringLookup.Get(83127) + lcTransactiontype + StringLookup.Get(83127) + lcTransactioncode + StringLookup.Get(185254) + tdExecutiondate.ToString(StringLookup.Get(155383)) + StringLookup.Get(155396);
                                DataRow ldr8 = ddt.NewRow();
                                ldr8["CFILENAME"] = lcFilename;
                                ddt.Rows.Add(ldr8);
                                swstreamwriter = new StreamWriter(lcFilename);
                            }

                            DataRow[] ldrExch = null;
                            ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                            // Used only to build the slip filter for number 1. It is replaced
                            // further down by a value derived from the slip row.
                            lnTransactionnumber = 1;
                            DataRow[] ldrSlip = null;
                            // Looked up on every row, not only the first. DataTable.Select returns
                            // the table's own rows, so the counter written into them below is seen
                            // by the next row's lookup.
                            ldrSlip = ldtSlipbook.Select(StringLookup.Get(184419) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "'");
                            if (ldrSlip.Length == 0)
                            {
                                loLdcommon.gcErrormessage = StringLookup.Get(184561) + lcFirmnumber + StringLookup.Get(184442) + lnTransactionnumber.ToString() + "";
                                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                                return null;
                            }
                            // Only code "C" sets lcTempDelivId here. For other codes it keeps its
                            // previous value: empty at the start, or the id of an earlier "C"
                            // group.
                            if (lcTransactioncode == "C")
                            {
                                if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                {
                                    lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                }
                                else
                                {
                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                }
                            }

                            // This layout's mapping differs again. For example, the type at
                            // StringLookup.Get(83986) gives 1 and the type at
                            // StringLookup.Get(183736) gives 7; unmatched types leave 0.
                            lnTransactioncode = 0;
                            if (lcTransactiontype == StringLookup.Get(83986))
                                lnTransactioncode = 1;
                            else if (lcTransactiontype == StringLookup.Get(184691))
                                lnTransactioncode = 2;
                            else if (lcTransactiontype == StringLookup.Get(83859))
                                lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                            else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(184701))
                                lnTransactioncode = 3;
                            else if (lcTransactiontype == StringLookup.Get(83897))
                                lnTransactioncode = 5;
                            else if (lcTransactiontype == StringLookup.Get(83976))
                                lnTransactioncode = 3;
                            else if (lcTransactiontype == StringLookup.Get(184706))
                                lnTransactioncode = 4;
                            else if (lcTransactiontype == StringLookup.Get(83892))
                                lnTransactioncode = 5;
                            else if (lcTransactiontype == StringLookup.Get(183736))
                                lnTransactioncode = 7;
                            else if (lcTransactiontype == StringLookup.Get(83869))
                                lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;
                            else if (lcTransactiontype == StringLookup.Get(83864))
                                lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;

                            lnSerial = 0;
                            lnTotalDelivery = 0;
                            lnNegativTotal = 0;
                            lnSerial++;
                            lcPadDpIdAccTypeISIN = "".PadLeft(8, ' ');
                            lcPadDpId = "".PadLeft(8, ' ');
                            // The index check runs after the slip lookup and before anything
                            // changes for this row. Rows 0 to 99 are exported, and a 101st row
                            // aborts with the message at StringLookup.Get(185261). Counter updates
                            // already committed for earlier rows remain, and the current group's
                            // buffered lines are not written.
                            if (ce > 99)
                            {
                                loLdcommon.gcErrormessage = StringLookup.Get(185261);
                                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                                return null;
                            }
                            // The stored counter is advanced for every row, so each line carries
                            // its own slip reference: base plus the advanced counter.
                            lnTransactionnumber = Convert.ToInt32(ldrSlip[0][StringLookup.Get(1679)]) + Convert.ToInt32(ldrSlip[0][StringLookup.Get(1668)]) + 1;
                            // Trace: base 5000 and counter 7 give transaction number 5008 and new
                            // counter 8. Once 8 is stored, the next row gives 5009.
                            lnSlipNumber = Convert.ToInt32(ldrSlip[0][StringLookup.Get(1668)]) + 1;
                            lnBalanceType = 1;
                            llHeaderPending = true;
                            // Code "A" keeps only the last four characters of the trimmed exchange
                            // column at StringLookup.Get(183759); that value must be at least four
                            // characters long or Substring throws. Other codes use the whole
                            // value. The number is zero-padded to 5, so 5008 becomes "05008",
                            // while 123456 stays "123456".
                            if (lcTransactioncode == "A")
                            {
                                string lcLocation = Convert.ToString(ldrExch[0][StringLookup.Get(183759)]).Trim();
                                lcSlipReference = StringLookup.Get(185401) + lcLocation.Substring(lcLocation.Length - 4) + lnTransactionnumber.ToString().PadLeft(5, '0');
                            }
                            else
                            {
                                lcSlipReference = StringLookup.Get(185401) + Convert.ToString(ldrExch[0][StringLookup.Get(183759)]).Trim() + lnTransactionnumber.ToString().PadLeft(5, '0');
                            }
                            // Uses the firm number of the exchange parameter row matched for this
                            // group.
                            lcLineForOneDelivery = Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') +
                                    Convert.ToString(ldtXmlTable.Rows[ce]["filler_0"]).Trim().PadRight(12, ' ') +
                                    Convert.ToString(ldtXmlTable.Rows[ce]["filler_12"]).Trim().PadLeft(12, ' ') + StringLookup.Get(155490) +
                                    Convert.ToString(lnTransactioncode).Trim() + lcTempDelivId.Trim() +
                                    tdExecutiondate.ToString(StringLookup.Get(185404)) + lcSlipReference + "";
                            // Line fields: the exchange firm number zero-padded to 8, filler_0
                            // space-padded to 12, the quantity space-padded to 12, the unpadded
                            // code, the delivery id, the execution date in the format at
                            // StringLookup.Get(185404), and the slip reference.
                            lstDel.Add(lcLineForOneDelivery);
                            // Writes back the advanced counter, one committed transaction per
                            // slip row.
                            for (int ck = 0; ck <= ldrSlip.Length - 1; ck++)
                            {
                                // Every slip row gets the counter computed from the first slip
                                // row. The same update as in the other layouts is sent, with its
                                // parameters in placeholder order.
                                ldrSlip[ck][StringLookup.Get(1668)] = lnSlipNumber;
                                using OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
                                OracleTransaction loTransaction = null;
                                loCommand.CommandType = CommandType.Text;
                                loTransaction = loLdcommon.gcConn.BeginTransaction();
                                loCommand.Transaction = loTransaction;
                                loCommand.CommandText = StringLookup.Get(1929);
                                loCommand.CommandText = loCommand.CommandText + StringLookup.Get(2087);
                                loCommand.CommandText = loCommand.CommandText + StringLookup.Get(2241);
                                loCommand.Parameters.Add(StringLookup.Get(2389), ldrSlip[ck][StringLookup.Get(1668)]);
                                loCommand.Parameters.Add(StringLookup.Get(2402), loLdcommon.gcFirmnumber);
                                loCommand.Parameters.Add(StringLookup.Get(2421), ldrSlip[ck][StringLookup.Get(2440)]);
                                loCommand.Parameters.Add(StringLookup.Get(2459), ldrSlip[ck][StringLookup.Get(2478)]);
                                loCommand.Parameters.Add(StringLookup.Get(2501), ldrSlip[ck][StringLookup.Get(2520)]);
                                loCommand.Parameters.Add(StringLookup.Get(2539), ldrSlip[ck][StringLookup.Get(2558)]);
                                // Committed per slip row before the next XML row is read. A
                                // failure rolls back only this update and ends the export through
                                // the catch.
                                try { loCommand.ExecuteNonQuery(); loTransaction.Commit(); }
                                catch { loTransaction.Rollback(); throw; }
                                finally { loTransaction.Dispose(); }
                            }
                        }
                        // The key-change block writes each finished group; the last group's lines
                        // are written here.
                        if (swstreamwriter != null)
                        {
                            foreach (string item in lstDel)
                            {
                                swstreamwriter.WriteLine(item);
                            }
                            swstreamwriter.Close();
                        }
                    }
                    else
                    {
                        // Fifth layout, for every other DP code. tnTransnet 0 writes .DAT files
                        // with one header per group; any other value writes BS.txt files split
                        // into chunks of at most 400 details.
                        lcProcesstime = tdExecutiondate.ToString("yyyyMMdd");
                        lcCurrentDate = DateTime.Now.ToString("yyyyMMdd");
                        lnSerial = 0;
                        lnTotalDelivery = 0;
                        lnNegativTotal = 0;
                        lnTotalCredit = 0;
                        lnTotalDebit = 0;
                        lnCountTotDelivery = 0;
                        lnTempHolder = 0;
                        lcSlipbookNumbe = string.Empty;
                        lnCheck = 4;
                        // Blank DP id fields. In the detail line the first becomes "00000000"
                        // after Trim and zero padding, and the second becomes eight spaces.
                        // lnTempHolder 0 prints "00", and the empty slip book number prints eight
                        // spaces.
                        lcPadDpIdAccTypeISIN = "".PadRight(8, ' ');
                        lcPadDpId = "".PadRight(8, ' ');
                        // Holds the exchange rows of the group whose file name or header is being
                        // built. It stays null when the XML has no rows.
                        DataRow[] ldrExch = null;

                        if (tnTransnet == 0)
                        {
                            // Part number in the .DAT file name, starting at 01 and raised by one
                            // per group.
                            int lnParts = 1;
                            for (int i = 0; i <= ldtXmlTable.Rows.Count - 1; i++)
                            {
                                // Counts the rows of the current group, including the row that
                                // causes a change, so it is nonzero whenever a group is written
                                // out.
                                lnSerial++;
                                // Holds only before the first group. The first row's keys,
                                // exchange rows, file name, delivery id and code are set up here
                                // once for the whole group, not per row.
                                if (string.IsNullOrWhiteSpace(lcFirmnumber))
                                {
                                    if (string.IsNullOrWhiteSpace(lcTransactioncode))
                                    {
                                        if (lnBatchcount.Equals(0))
                                        {
                                            if (string.IsNullOrWhiteSpace(lcTransactiontype))
                                            {
                                                lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim();
                                                lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim();
                                                lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim();
                                                lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]);

                                                // ldrExch[0] below throws when the firm has no
                                                // exchange row, which ends the export through the
                                                // catch.
                                                ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");

                                                // Name: the exchange firm number zero-padded to 8,
                                                // the execution date in the format at
                                                // StringLookup.Get(83770), the part number padded to
                                                // 2, and ".DAT". Firm "1234" in part 1 gives
                                                // "00001234", then the date, then "01.DAT".
                                                lcFilename = lcFilePath + "\\" + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnParts.ToString().PadLeft(2, '0') + ".DAT";

                                                // The delivery id and transaction code are computed
                                                // once per group and reused by each of its details.
                                                if (lcTransactioncode == "C")
                                                {
                                                    if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                                    {
                                                        lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                                        lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                                    }
                                                    else
                                                    {
                                                        lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                                    }
                                                }
                                                else
                                                { lcTempDelivId = lnBatchcount.ToString(); }

                                                // Same mapping as in the second layout, except that
                                                // the type at StringLookup.Get(183736) gives 14 for
                                                // code "A" with no DP code condition.
                                                lnTransactioncode = 0;
                                                if (lcTransactiontype == StringLookup.Get(83986))
                                                    lnTransactioncode = 22;
                                                else if (lcTransactiontype == StringLookup.Get(184691))
                                                    lnTransactioncode = 2;
                                                else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(83897) || lcTransactiontype == StringLookup.Get(184701))
                                                    lnTransactioncode = lcTransactioncode == ("A") ? 3 : 5;
                                                else if (lcTransactiontype == StringLookup.Get(184706))
                                                    lnTransactioncode = 4;
                                                else if (lcTransactiontype == StringLookup.Get(83859))
                                                    lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                                                else if (lcTransactiontype == StringLookup.Get(83864))
                                                    lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                                                else if (lcTransactiontype == StringLookup.Get(83869))
                                                    lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;
                                                else if (lcTransactiontype == StringLookup.Get(83892) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83981))
                                                    lnTransactioncode = lcTransactioncode == ("A") ? 13 : 5;
                                                else if (lcTransactiontype == StringLookup.Get(183736))
                                                    lnTransactioncode = lcTransactioncode == ("A") ? 14 : 4;

                                                DataRow ldr = ddt.NewRow();
                                                ldr["CFILENAME"] = lcFilename;
                                                ddt.Rows.Add(ldr);
                                                swstreamwriter = new StreamWriter(lcFilename);
                                            }
                                        }
                                    }
                                }
                                // A change writes out the finished group under its own firm, then
                                // rebuilds the file name, id and code for the new group.
                                if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim())) || (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim())) || (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim())) || (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]))))
                                {
                                    // Selected before the keys move on, so the header uses the
                                    // finished group's firm.
                                    ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                                    lncheckInc = 4;
                                    // Starts and ends at 4, so the body runs exactly once. Because
                                    // lnCheck is 4, the header is always written when the group
                                    // has rows.
                                    for (; lncheckInc <= 4; lncheckInc++)
                                    {
                                        lnCountTotDelivery = lnSerial;
                                        if (lnCountTotDelivery != 0 && lnCheck == lncheckInc)
                                        {
                                            // Header: a lookup lead, the exchange firm number
                                            // padded to 8, and the detail count padded to 8 twice
                                            // (the second time because lncheckInc is 4). Then come
                                            // four fields holding the value at
                                            // StringLookup.Get(185425), since lncheckInc is none
                                            // of 1, 5, 2 or 3, and finally today's date. 57
                                            // details give "00000057" in both count fields.
                                            swstreamwriter.WriteLine(StringLookup.Get(179849) + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + lstDel.Count.ToString().PadLeft(8, '0') +
                                                    (lncheckInc != 4 ? StringLookup.Get(185425) : lstDel.Count.ToString().PadLeft(8, '0')) +
                                                    (lncheckInc == 1 ? lnTotalDelivery.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                                    (lncheckInc == 5 ? lnNegativTotal.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                                    (lncheckInc == 2 ? lnTotalCredit.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                                    (lncheckInc == 3 ? lnTotalDebit.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) + lcCurrentDate);
                                            foreach (string item in lstDel)
                                            {
                                                swstreamwriter.WriteLine(item);
                                            }
                                            swstreamwriter.Close();
                                        }
                                    }
                                    // Counters restart for the new group. lnSerial ends at 1,
                                    // counting the row that triggered the change.
                                    lnSerial = 0;
                                    lnCountTotDelivery = 0;
                                    lnSerialNumber = 0;
                                    lstDel = new List<string>();
                                    lnSerial++;

                                    lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim();
                                    lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim();
                                    lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim();
                                    lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]);
                                    // Next part number, so the second group's file ends in
                                    // "02.DAT".
                                    lnParts = lnParts + 1;
                                    // Now selected for the new group's firm, whose number names
                                    // the new file.
                                    ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");

                                    lcFilename = lcFilePath + "\\" + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnParts.ToString().PadLeft(2, '0') + ".DAT";

                                    if (lcTransactioncode == "C")
                                    {
                                        if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                        {
                                            lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                            lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                        }
                                        else
                                        {
                                            lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                        }
                                    }
                                    else
                                    { lcTempDelivId = lnBatchcount.ToString(); }

                                    lnTransactioncode = 0;
                                    if (lcTransactiontype == StringLookup.Get(83986))
                                        lnTransactioncode = 22;
                                    else if (lcTransactiontype == StringLookup.Get(184691))
                                        lnTransactioncode = 2;
                                    else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(83897) || lcTransactiontype == StringLookup.Get(184701))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 3 : 5;
                                    else if (lcTransactiontype == StringLookup.Get(184706))
                                        lnTransactioncode = 4;
                                    else if (lcTransactiontype == StringLookup.Get(83859))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                                    else if (lcTransactiontype == StringLookup.Get(83864))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                                    else if (lcTransactiontype == StringLookup.Get(83869))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;
                                    else if (lcTransactiontype == StringLookup.Get(83892) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83981))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 13 : 5;
                                    else if (lcTransactiontype == StringLookup.Get(183736))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 14 : 4;

                                    DataRow ldr2 = ddt.NewRow();
                                    ldr2["CFILENAME"] = lcFilename;
                                    ddt.Rows.Add(ldr2);
                                    swstreamwriter = new StreamWriter(lcFilename);
                                }

                                // lnSerialNumber restarts at each group change and, as in the txt
                                // layout, at 1 after 99 so it fits its 2-digit field.
                                lnSerialNumber++;
                                // Detail: a lookup lead, filler_13 zero-padded to 12, the serial
                                // padded to 2, the delivery id, the code padded to 2, the slip
                                // book number or 8 spaces, and the holder. Then the two DP id
                                // fields, filler_0 and the quantity (each zero-padded to 12), a
                                // lookup field, and the execution date as yyyyMMdd.
                                lcLineForOneDelivery = StringLookup.Get(83207) + Convert.ToString(ldtXmlTable.Rows[i]["filler_13"]).Trim().PadLeft(12, '0') + Convert.ToString(lnSerialNumber).Trim().PadLeft(2, '0') + "" + lcTempDelivId.Trim() + Convert.ToString(lnTransactioncode).Trim().PadLeft(2, '0') +
                                        (!string.IsNullOrWhiteSpace(lcSlipbookNumbe) ? lcSlipbookNumbe.Trim().PadLeft(8, ' ') : "".PadLeft(8, ' ')) +
                                        Convert.ToString(lnTempHolder).Trim().PadLeft(2, '0') + lcPadDpIdAccTypeISIN.Trim().PadLeft(8, '0') + lcPadDpId.Trim().PadLeft(8, ' ') +
                                        Convert.ToString(ldtXmlTable.Rows[i]["filler_0"]).Trim().PadLeft(12, '0') + Convert.ToString(ldtXmlTable.Rows[i]["filler_12"]).Trim().PadLeft(12, '0') + StringLookup.Get(155490) + lcProcesstime.Trim() + "";
                                lstDel.Add(lcLineForOneDelivery);
                                // Trace: details 1 to 99 get serials 01 to 99, and the 100th
                                // detail gets 01 again.
                                if (lnSerialNumber == 99)
                                {
                                    lnSerialNumber = 0;
                                }
                            }

                            // The last group is written the same way after the loop. With no rows
                            // lnSerial is 0, so nothing is written and the null ldrExch is never
                            // read.
                            lncheckInc = 4;
                            for (; lncheckInc <= 4; lncheckInc++)
                            {
                                lnCountTotDelivery = lnSerial;
                                if (lnCountTotDelivery != 0 && lnCheck == lncheckInc)
                                {
                                    swstreamwriter.WriteLine(StringLookup.Get(179849) + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + lstDel.Count.ToString().PadLeft(8, '0') +
                                            (lncheckInc != 4 ? StringLookup.Get(185425) : lstDel.Count.ToString().PadLeft(8, '0')) +
                                            (lncheckInc == 1 ? lnTotalDelivery.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                            (lncheckInc == 5 ? lnNegativTotal.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                            (lncheckInc == 2 ? lnTotalCredit.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) +
                                            (lncheckInc == 3 ? lnTotalDebit.ToString().PadLeft(8, '0') : StringLookup.Get(185425)) + lcCurrentDate);
                                    foreach (string item in lstDel)
                                    {
                                        swstreamwriter.WriteLine(item);
                                    }
                                    swstreamwriter.Close();
                                    lstDel = new List<string>();
                                }
                            }
                        }
                        else
                        {
                            // lnChunkLines counts the lines of the current chunk. lnFileCount
                            // numbers the BS.txt files across the whole export. lnBatches is the
                            // chunk count of the last group.
                            double lnChunkLines;
                            lnChunkLines = 0;
                            int lnFileCount = 0;
                            lnSerial = 0;
                            lnCountTotDelivery = 0;
                            double lnBatches;
                            for (int i = 0; i <= ldtXmlTable.Rows.Count - 1; i++)
                            {
                                // Counts the rows seen in the group. The change block takes back
                                // the current row's increment.
                                lnSerial++;
                                if (string.IsNullOrWhiteSpace(lcFirmnumber) && string.IsNullOrWhiteSpace(lcTransactioncode))
                                {
                                    if (lnBatchcount.Equals(0))
                                    {
                                        if (string.IsNullOrWhiteSpace(lcTransactiontype))
                                        {
                                            lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim();
                                            lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim();
                                            lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim();
                                            lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]);

                                            // The first group's exchange rows name its first file.
                                            // ldrExch[0] throws when the firm has none.
                                            ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                                            lnFileCount++;
                                            // Name: the exchange column at
                                            // StringLookup.Get(29284), the execution date in the
                                            // format at StringLookup.Get(83770), the file counter
                                            // padded to 2, and "BS.txt". The first file ends in
                                            // "01BS.txt".
                                            lcFilename = lcFilePath + "\\" + Convert.ToString(ldrExch[0][StringLookup.Get(29284)]).Trim() + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnFileCount.ToString().Trim().PadLeft(2, '0') + "BS.txt";

                                            if (lcTransactioncode == ("C"))
                                            {
                                                if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                                {
                                                    lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                                }
                                                else
                                                {
                                                    lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                                }
                                            }
                                            else
                                            { lcTempDelivId = lnBatchcount.ToString(); }

                                            lnTransactioncode = 0;
                                            if (lcTransactiontype == StringLookup.Get(83986))
                                                lnTransactioncode = 22;
                                            else if (lcTransactiontype == StringLookup.Get(184691))
                                                lnTransactioncode = 2;
                                            else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(83897) || lcTransactiontype == StringLookup.Get(184701))
                                                lnTransactioncode = lcTransactioncode == ("A") ? 3 : 5;
                                            else if (lcTransactiontype == StringLookup.Get(184706))
                                                lnTransactioncode = 4;
                                            else if (lcTransactiontype == StringLookup.Get(83859))
                                                lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                                            else if (lcTransactiontype == StringLookup.Get(83864))
                                                lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                                            else if (lcTransactiontype == StringLookup.Get(83869))
                                                lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;
                                            else if (lcTransactiontype == StringLookup.Get(83892) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83981))
                                                lnTransactioncode = lcTransactioncode == ("A") ? 13 : 5;
                                            else if (lcTransactiontype == StringLookup.Get(183736))
                                                lnTransactioncode = lcTransactioncode == ("A") ? 14 : 4;

                                            DataRow ldr2 = ddt.NewRow();
                                            ldr2["CFILENAME"] = lcFilename;
                                            ddt.Rows.Add(ldr2);
                                            // The first chunk of the first group is written into
                                            // this file when the group ends.
                                            swstreamwriter = new StreamWriter(lcFilename);
                                        }
                                    }
                                }
                                if ((!lcFirmnumber.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim())) || (!lcTransactiontype.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim())) || (!lcTransactioncode.Equals(Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim())) || (!lnBatchcount.Equals(Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]))))
                                {
                                    // Selected while lcFirmnumber still holds the finished group's
                                    // firm, so the chunk headers and extra chunk files below use
                                    // that firm.
                                    ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                                    // The finished group's details are all in lstDel; the keys,
                                    // delivery id and code below are the next group's.
                                    lcFirmnumber = Convert.ToString(ldtXmlTable.Rows[i]["filler_5"]).Trim();
                                    lcTransactiontype = Convert.ToString(ldtXmlTable.Rows[i]["filler_6"]).Trim();
                                    lcTransactioncode = Convert.ToString(ldtXmlTable.Rows[i]["filler_7"]).Trim();
                                    lnBatchcount = Convert.ToInt32(ldtXmlTable.Rows[i]["filler_8"]);

                                    if (lcTransactioncode == ("C"))
                                    {
                                        if (Convert.ToString(lnBatchcount).Trim().Length >= 6)
                                        {
                                            lnCount = Convert.ToInt32(Convert.ToString(lnBatchcount).Substring(Convert.ToString(lnBatchcount).Length - 3));
                                            lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnCount.ToString().PadLeft(3, '0');
                                        }
                                        else
                                        {
                                            lcTempDelivId = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(loLdcommon.gcFinancialyear.Length - 2, 2) + lnBatchcount.ToString().PadLeft(3, '0');
                                        }
                                    }
                                    else
                                    { lcTempDelivId = lnBatchcount.ToString(); }

                                    lnTransactioncode = 0;
                                    if (lcTransactiontype == StringLookup.Get(83986))
                                        lnTransactioncode = 22;
                                    else if (lcTransactiontype == StringLookup.Get(184691))
                                        lnTransactioncode = 2;
                                    else if (lcTransactiontype == StringLookup.Get(184696) || lcTransactiontype == StringLookup.Get(83897) || lcTransactiontype == StringLookup.Get(184701))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 3 : 5;
                                    else if (lcTransactiontype == StringLookup.Get(184706))
                                        lnTransactioncode = 4;
                                    else if (lcTransactiontype == StringLookup.Get(83859))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 18 : 23;
                                    else if (lcTransactiontype == StringLookup.Get(83864))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 19 : 24;
                                    else if (lcTransactiontype == StringLookup.Get(83869))
                                        lnTransactioncode = lcTransactioncode == ("C") ? 20 : 25;
                                    else if (lcTransactiontype == StringLookup.Get(83892) || lcTransactiontype == StringLookup.Get(83976) || lcTransactiontype == StringLookup.Get(83981))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 13 : 5;
                                    else if (lcTransactiontype == StringLookup.Get(183736))
                                        lnTransactioncode = lcTransactioncode == ("A") ? 14 : 4;

                                    // Takes back the increment for the current row, which belongs
                                    // to the next group. The count is that of the finished group's
                                    // buffered details, as rows with no positive quantity were
                                    // dropped.
                                    lnSerial--;
                                    // lncheckInc only counts passes here. The loop is driven by
                                    // lncheckinc1, the number of details already written.
                                    lncheckInc = 6;
                                    lncheckinc1 = 0;
                                    lnCountTotDelivery = lstDel.Count;
                                    // Runs once per chunk of at most 400 details, until every
                                    // detail of the finished group is written.
                                    for (; lncheckinc1 < lnCountTotDelivery; lncheckInc++)
                                    {
                                        if (lnCountTotDelivery != 0)
                                        {
                                            // From the second chunk on, each chunk opens a new
                                            // numbered file; the first chunk goes into the file
                                            // opened when the group started. Trace: 950 details
                                            // give chunks of 400, 400 and 150. If the group's file
                                            // is 01, they go to 01, 02 and 03, and the next
                                            // group's file is 04.
                                            if ((lncheckinc1 < lnCountTotDelivery) && (lncheckinc1 > 0))
                                            {
                                                lnFileCount++;
                                                lcFilename = lcFilePath + "\\" + (ldrExch != null ? Convert.ToString(ldrExch[0][StringLookup.Get(29284)]).Trim() : "") + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnFileCount.ToString().Trim().PadLeft(2, '0') + "BS.txt";
                                                DataRow ldr4 = ddt.NewRow();
                                                ldr4["CFILENAME"] = lcFilename;
                                                ddt.Rows.Add(ldr4);
                                                swstreamwriter = new StreamWriter(lcFilename);
                                            }
                                            else if (lncheckinc1 == lnCountTotDelivery)
                                            {
                                                break;
                                            }
                                            // The chunk size is 400 while at least 400 details
                                            // remain, otherwise the remainder.
                                            if ((lncheckinc1 + 400) <= lnCountTotDelivery)
                                            {
                                                lnBatchcountlines = 400;
                                            }
                                            else
                                            {
                                                lnBatchcountlines = lnCountTotDelivery - lncheckinc1;
                                            }
                                            // Chunk header: a lookup lead, the exchange firm
                                            // number padded to 8, the chunk size padded to 8
                                            // twice, a lookup field, and today's date. The
                                            // 150-line chunk gives "00000150" twice.
                                            swstreamwriter.WriteLine(StringLookup.Get(179849) + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + lnBatchcountlines.ToString().PadLeft(8, '0') + lnBatchcountlines.ToString().PadLeft(8, '0') + StringLookup.Get(179854) + lcCurrentDate);
                                            lnChunkLines = 0;
                                            // Writes from the first unwritten detail and stops
                                            // after 400 lines. lncheckinc1 advances so that the
                                            // next pass resumes there.
                                            for (int j = lncheckinc1; j <= lstDel.Count - 1; j++)
                                            {
                                                lnChunkLines++;
                                                lncheckinc1++;
                                                swstreamwriter.WriteLine(lstDel[j]);
                                                if (lnChunkLines == 400)
                                                {
                                                    lnChunkLines = 0;
                                                    break;
                                                }
                                            }
                                            if ((lncheckinc1 + 400) <= lnCountTotDelivery)
                                            {
                                                lnBatchcountlines = 400;
                                            }
                                            else
                                            {
                                                lnBatchcountlines = lnCountTotDelivery - lncheckinc1;
                                            }
                                            // Each chunk's file is closed before the next one is
                                            // opened.
                                            swstreamwriter.Close();
                                        }
                                    }
                                    // Also closes the file of a group that had no detail to write.
                                    swstreamwriter.Close();

                                    // Counters restart for the new group, with lnSerial at 1 for
                                    // the current row.
                                    lnSerial = 0;
                                    lnCountTotDelivery = 0;
                                    lnSerialNumber = 0;
                                    lstDel = new List<string>();
                                    lnSerial++;

                                    ldrExch = ldtExchparm.Select("ccontrol_code='" + loLdcommon.gcFirmnumber + "' and FIRM_NUMBER='" + lcFirmnumber + "' and CFINYEAR='" + loLdcommon.gcFinancialyear + "'");
                                    // The counter continues from the last chunk file, so file
                                    // numbers keep rising across groups.
                                    lnFileCount++;
                                    lcFilename = lcFilePath + "\\" + Convert.ToString(ldrExch[0][StringLookup.Get(29284)]).Trim() + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnFileCount.ToString().Trim().PadLeft(2, '0') + "BS.txt";
                                    DataRow ldr5 = ddt.NewRow();
                                    ldr5["CFILENAME"] = lcFilename;
                                    ddt.Rows.Add(ldr5);
                                    // The new group's first chunk will be written into this file.
                                    swstreamwriter = new StreamWriter(lcFilename);
                                }

                                // Serial numbers restart at 1 after 99 (below) so they fit the
                                // 2-digit field. The 400 check is never reached once that wrap is
                                // in place.
                                if (lnSerialNumber == 400)
                                {
                                    lnSerialNumber = 0;
                                }
                                if (Convert.ToDouble(ldtXmlTable.Rows[i]["filler_12"]) > 0)
                                {
                                    lnSerialNumber++;
                                    // Same detail layout as the .DAT files, with the serial rising
                                    // only for rows that produce a line.
                                    lcLineForOneDelivery = StringLookup.Get(83207) +
                                                           Convert.ToString(ldtXmlTable.Rows[i]["filler_13"]).Trim().PadLeft(12, '0') +
                                                           Convert.ToString(lnSerialNumber).Trim().PadLeft(2, '0') +
                                                           "" +
                                                           lcTempDelivId.Trim() +
                                                           Convert.ToString(lnTransactioncode).Trim().PadLeft(2, '0') +
                                                           (!string.IsNullOrWhiteSpace(lcSlipbookNumbe) ? lcSlipbookNumbe.Trim().PadLeft(8, ' ') : "".PadLeft(8, ' ')) +
                                                           Convert.ToString(lnTempHolder).Trim().PadLeft(2, '0') +
                                                           lcPadDpIdAccTypeISIN.Trim().PadLeft(8, '0') +
                                                           lcPadDpId.Trim().PadLeft(8, ' ') +
                                                           Convert.ToString(ldtXmlTable.Rows[i]["filler_0"]).Trim().PadLeft(12, '0') +
                                                           Convert.ToString(ldtXmlTable.Rows[i]["filler_12"]).Trim().PadLeft(12, '0') +
                                                           StringLookup.Get(155490) +
                                                           lcProcesstime.Trim();
                                    lstDel.Add(lcLineForOneDelivery);
                                    if (lnSerialNumber == 99)
                                    {
                                        lnSerialNumber = 0;
                                    }
                                }
                            }

                            // The last group is chunked after the loop. lncheckinc1 restarts at 0,
                            // so its first chunk goes into the file that is already open.
                            lncheckInc = 0;
                            lncheckinc1 = 0;
                            lnCountTotDelivery = lstDel.Count;
                            // lnBatches rounds count/400 up. 950 gives 2.375, rounded to 2 with a
                            // positive remainder, so 3. 1000 gives 2.5, which Math.Round takes to
                            // the even 2, so 3. 1400 gives 3.5, rounded to 4 with a negative
                            // remainder, so 4. 800 gives exactly 2. The loop allows lnBatches + 1
                            // passes, and the pass after the last chunk stops at the break.
                            for (lnBatches = lnCountTotDelivery / 400d - Math.Round(lnCountTotDelivery / 400d) > 0 ? Math.Round(lnCountTotDelivery / 400d) + 1 : Math.Round(lnCountTotDelivery / 400d); lncheckInc <= lnBatches; lncheckInc++)
                            {
                                lnCountTotDelivery = lstDel.Count;
                                // With no details (no rows, or only non-positive quantities)
                                // nothing is written. The open file, if there is one, is left
                                // empty and is closed by the cleanup below.
                                if (lnCountTotDelivery != 0)
                                {
                                    if ((lncheckinc1 < lnCountTotDelivery) && (lncheckinc1 > 0))
                                    {
                                        lnFileCount++;
                                        // ldrExch belongs to the last group; it was selected when
                                        // that group's file was opened.
                                        lcFilename = lcFilePath + "\\" + Convert.ToString(ldrExch[0][StringLookup.Get(29284)]).Trim() + tdExecutiondate.ToString(StringLookup.Get(83770)) + lnFileCount.ToString().Trim().PadLeft(2, '0') + "BS.txt";
                                        DataRow ldr6 = ddt.NewRow();
                                        ldr6["CFILENAME"] = lcFilename;
                                        ddt.Rows.Add(ldr6);
                                        swstreamwriter = new StreamWriter(lcFilename);
                                    }
                                    else if (lncheckinc1 == lnCountTotDelivery)
                                    {
                                        break;
                                    }
                                    if ((lncheckinc1 + 400) <= lnCountTotDelivery)
                                    {
                                        lnBatchcountlines = 400;
                                    }
                                    else
                                    {
                                        lnBatchcountlines = lnCountTotDelivery - lncheckinc1;
                                    }
                                    // Same chunk header as in the group-change block.
                                    swstreamwriter.WriteLine(StringLookup.Get(179849) + Convert.ToString(ldrExch[0]["firm_number"]).Trim().PadLeft(8, '0') + lnBatchcountlines.ToString().PadLeft(8, '0') + lnBatchcountlines.ToString().PadLeft(8, '0') + StringLookup.Get(179854) + lcCurrentDate);
                                    lnChunkLines = 0;
                                    for (int j = lncheckinc1; j <= lstDel.Count - 1; j++)
                                    {
                                        lnChunkLines++;
                                        lncheckinc1++;
                                        swstreamwriter.WriteLine(lstDel[j]);
                                        if (lnChunkLines == 400)
                                        {
                                            lnChunkLines = 0;
                                            break;
                                        }
                                    }
                                    if ((lncheckinc1 + 400) <= lnCountTotDelivery)
                                    {
                                        lnBatchcountlines = 400;
                                    }
                                    else
                                    {
                                        lnBatchcountlines = lnCountTotDelivery - lncheckinc1;
                                    }

                                    swstreamwriter.Close();
                                }
                            }
                        }
                    }
                }
                // Closes the last writer of whichever layout ran. Closing an already closed
                // StreamWriter has no further effect.
                if (swstreamwriter != null)
                { swstreamwriter.Close(); }
                swstreamwriter?.Dispose();
                swstreamwriter = null;
                // The loaded tables are released here; only ddt goes back to the caller.
                ldtXmlTable?.Dispose();
                ldtXmlTable = null;
                ldtExchparm?.Dispose();
                ldtExchparm = null;
                ldtSlipbook?.Dispose();
                ldtSlipbook = null;

                // The returned rows are the query's rows followed by one CFILENAME row per file
                // opened, in the order the files were created.
                return ddt;
            }
            catch (Exception ex)
            {
                // lnLineNumber is reused to hold a line number recovered from the stack trace, and
                // stays 0 when none is found.
                lnLineNumber = 0;
                // The lookup pattern must match the trace at an index above 0 before any digits
                // are read.
                if (Regex.IsMatch(ex.StackTrace, StringLookup.Get(48872)))
                {
                    if (Regex.Match(ex.StackTrace, StringLookup.Get(48872)).Index > 0)
                    {
                        // Takes the digits that start six characters after the matched marker.
                        Int32.TryParse(new string(ex.StackTrace.Substring(ex.StackTrace.IndexOf(StringLookup.Get(48883), 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnLineNumber);
                    }
                }
                // The message carries the exception text, this method's name and the recovered
                // line number. Callers read it after a null return.
                loLdcommon.gcErrormessage = "GATEWAY DLL - " + ex.Message + Environment.NewLine + " Exception From " + MethodBase.GetCurrentMethod().Name + " Exception Occurs At Line Number " + lnLineNumber.ToString();
                // The failure is logged with the stack trace, the session firm and the user before
                // cleanup.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                // Close flushes whatever the writer still buffers into the partly written file.
                if (swstreamwriter != null)
                { swstreamwriter.Close(); }
                // Files written before the failure stay on disk, but ddt with their names is not
                // returned; the caller only gets null.
                return null;
            }
            finally
            {
                // Runs on every exit path, including the early returns. A writer left open by an
                // early return is disposed, and the caller's adapter and connection are disposed
                // and set to null here.
                swstreamwriter?.Dispose();
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                // After this method returns, successfully or not, loLdcommon.gcConn is null, so
                // any later use of it needs a new connection.
                loLdcommon.gcConn.Dispose();
                loLdcommon.gcConn = null;
            }
        }
    }
}
