/*
 * Writes a depository instruction text file from a table of instruction rows, then returns the
 * dpmast settings with one extra row that names the file. It reads dpmast through the shared
 * connection on loLdcommon and sorts the input by POSEC_NO. It totals rows and quantities for a
 * header line, then writes one detail line per row. Results are reported through
 * loLdcommon.gcErrormessage. On any exception it logs the error, closes the writer and an open
 * connection, and returns null.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Oracle.ManagedDataAccess.Client;

namespace dematInstructions
{
    /// <summary>
    /// Class for Instructions
    /// </summary>
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// The input table must carry POSEC_NO, CLIENTQTY, PO_REF_TYPE, DP_TYP, BENDPID,
        /// BEN_ACCT_NO, CLIENT_REF, POEXECTYPE, POBD_IDTYPE and BD_IDPREFIX. A missing column or
        /// unconvertible value ends in the catch block and a null result.
        /// </summary>
        public DataTable cdslInterinternaldpexport(String tcBackend, DataTable tblPoatonbfcben, DateTime tdExecutiondate, int tnDirectexport, string tcTransfercriteria, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loLdcommon)
        {
            DataTable loNsdlsettings = new DataTable();
            StreamWriter lotextstream = null;

            try {
                String lcExportfilename = string.Empty;

                // The caller receives these dpmast rows in SEG_CD order, with the export file row
                // appended after them.
                String lcSqlstatement = "Select SEG_CD, D_DEPOSITORY, DPM_TO, DPM_FROM, DPM_NAME, DPM_FOLDER, DPM_SEGMENT, DPM_USERCODE, DPM_PASSWORD, DPM_KERBEROSTICKET, DPM_PROXYTICKET,DPM_SSS_USERCODE, DPM_SSS_PASSWORD, DPM_USE_PROXY, DPM_CDSLCO, DPM_DP_TYPE, DPM_DP_ID from dpmast order by SEG_CD";

                loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlstatement, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loNsdlsettings);

                // Setting Sort changes the caller's DefaultView as well; ToTable then yields a
                // sorted copy, and only the local reference points to it.
                tblPoatonbfcben.DefaultView.Sort = "POSEC_NO";
                tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();

                double lnTotalqty = 0;
                int lnTotalrecords = 0;
                for (int lnCounter = 0; lnCounter <= tblPoatonbfcben.Rows.Count - 1; lnCounter += 1) {
                    lnTotalqty += Convert.ToDouble(tblPoatonbfcben.Rows[lnCounter]["CLIENTQTY"]);
                    lnTotalrecords += 1;
                }

                String lcLoc = string.Empty;

                // The directory call runs on the untrimmed path before the blank check, so it also
                // receives an empty or whitespace path.
                loLdcommon.Createdirectory(tcFilepath);

                if ((tcFilepath.Trim() == "")) {
                    lcLoc = Path.GetTempPath();
                }
                else {
                    lcLoc = tcFilepath.Trim();
                }

                lcExportfilename = string.Empty;
                // tcDpcode must be at least eight characters long, because Substring(2, 6) takes
                // the characters at indexes 2 through 7; a shorter code throws and the method
                // returns null.
                lcExportfilename = lcLoc + "\\HDR" + tcDpcode.Substring(2, 6) + "R01001";

                // A failed delete only records a warning; the StreamWriter below then overwrites
                // the file, or throws if it is still locked.
                try {
                    if (File.Exists(lcExportfilename)) {
                        File.Delete(lcExportfilename);
                    }
                }
                catch (Exception) {
                    loLdcommon.gcWarningmessage = "File Open/Locked/ReadOnly: " + lcExportfilename;
                }

                // These columns are added after the fill, so the dpmast rows hold null in them,
                // and the new row holds null in every dpmast column.
                loNsdlsettings.Columns.Add("EXPORT_FILE"); loNsdlsettings.Columns.Add("HEADER_MARKER");
                var loNewrow = loNsdlsettings.NewRow();
                loNewrow["EXPORT_FILE"] = lcExportfilename;
                loNewrow["HEADER_MARKER"] = "";
                loNsdlsettings.Rows.Add(loNewrow);

                lotextstream = new StreamWriter(lcExportfilename);

                // Example: three rows with CLIENTQTY 10, 2.5 and 0.125 total 12.625; times 1000
                // gives 12625, so the header is "000003" followed by "0000000000012625". PadLeft
                // never truncates, so longer values widen the line.
                String lcRecordc1 = Convert.ToString(lnTotalrecords).PadLeft(6, '0');
                String lcTotqty = Convert.ToString(Math.Round(lnTotalqty * 1000)).Trim();
                lcTotqty = lcTotqty.PadLeft(16, '0');

                // Both branches end the header line; the non-zero branch appends
                // Environment.NewLine explicitly instead of using WriteLine.
                if (tnDirectexport == 0) {
                    lotextstream.WriteLine(lcRecordc1 + lcTotqty);
                }
                else {
                    lotextstream.Write(lcRecordc1 + lcTotqty + Environment.NewLine);
                }

                for (int lnCounter = 0; lnCounter <= tblPoatonbfcben.Rows.Count - 1; lnCounter += 1) {
                    String lcRecordc2 = "C2";
                    // This default of 13 spaces is always replaced below by the year prefix plus
                    // the serial suffix.
                    String lcExecordunitsc2 = " ".PadLeft(13, ' ');

                    string str1 = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["PO_REF_TYPE"]).Trim();
                    string str2 = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["DP_TYP"]).Trim();

                    if ((str1 == "ISIN"))
                    {
                        if ((str2 == "NSDL") || (str2 == "SOLAR") || (str2 == "ICICI-DIRECT"))
                        {
                            lcRecordc2 = "C4";
                        }
                        else if ((str2 == "CDSL"))
                        { lcRecordc2 = "C2"; }
                    }

                    String lcIntype = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["DP_TYP"]);

                    if (((lcIntype == "NSDL"))) {
                        lcRecordc2 = "C1";
                    }
                    else if (((lcIntype == "CDSL"))) {
                        lcRecordc2 = "C2";
                    }
                    else if (((lcIntype == "SOLAR"))) {
                        lcRecordc2 = "C1";
                    }
                    else if (((lcIntype == "ICICI-DIRECT"))) {
                        lcRecordc2 = "C1";
                    }
                    else {
                        lcRecordc2 = "C2";
                    }

                    var lcInty = string.Empty;
                    // For numbers of six or more digits, the last three digits are taken. For
                    // example, 1234567 gives "567".
                    if (System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"]).ToString().Trim().Length >= 6)
                    {
                        lcInty = System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"]).ToString().Trim();
                        lcInty = lcInty.Substring(lcInty.Length - 3);
                        // gcFinancialyear must have at least nine characters, since the characters
                        // at indexes 2-3 and 7-8 are used, followed by the three-character suffix.
                        lcExecordunitsc2 = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcInty;
                    }
                    else
                    {
                        // Shorter numbers are zero-padded to three digits, so a POSEC_NO of 42
                        // gives "042".
                        lcInty = System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"]).ToString().Trim();
                        lcInty = lcInty.PadLeft(3, '0');
                        lcExecordunitsc2 = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcInty;
                    }

                    // The record code written to the file is settled by this chain. MARKET_DEPOSIT
                    // and PLEDGE give C1 when DP_TYP is NSDL, SOLAR or ICICI-DIRECT, and C7
                    // otherwise. PLEDGE_TO_PLEDGE and every other type end as C9. The comparisons
                    // are case-sensitive, and PO_REF_TYPE is not trimmed here.
                    string str3 = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["PO_REF_TYPE"]);

                    if ((str3 == "MARKET_DEPOSIT"))
                    {
                        if ((str2 == "NSDL") || (str2 == "SOLAR") || (str2 == "ICICI-DIRECT"))
                        {
                            lcRecordc2 = "C1";
                        }
                        else if ((str2 == "CDSL"))
                        {
                            lcRecordc2 = "C7";
                        }
                        else
                        {
                            lcRecordc2 = "C7";
                        }

                        lcIntype = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"]));
                    }
                    else if ((str3 == "PLEDGE"))
                    {
                        str3 = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["PO_REF_TYPE"]);

                        if ((str3 == "PLEDGE"))
                        {
                            if ((str2 == "NSDL") || (str2 == "SOLAR") || (str2 == "ICICI-DIRECT"))
                            {
                                lcRecordc2 = "C1";
                            }
                            else if ((str2 == "CDSL"))
                            {
                                lcRecordc2 = "C7";
                            }
                            else
                            {
                                lcRecordc2 = "C7";
                            }
                        }
                        else
                        {
                            lcRecordc2 = "C9";
                        }

                        lcIntype = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"]));
                    }
                    else if ((str3 == "PLEDGE_TO_PLEDGE"))
                    {
                        str3 = System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["PO_REF_TYPE"]);

                        if ((str3 == "PLEDGE"))
                        {
                            if ((str2 == "NSDL") || (str2 == "SOLAR") || (str2 == "ICICI-DIRECT"))
                            {
                                lcRecordc2 = "C1";
                            }
                            else if ((str2 == "CDSL"))
                            {
                                lcRecordc2 = "C7";
                            }
                            else
                            {
                                lcRecordc2 = "C7";
                            }
                        }
                        else
                        {
                            lcRecordc2 = "C9";
                        }
                    }
                    else
                    {
                        lcRecordc2 = "C9";
                    }

                    lcIntype = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"])).Trim();

                    string lotempexecuteunits = string.Empty;
                    // Each quantity is scaled by 1000 and rounded (to even on exact midpoints), so
                    // 2.5 becomes "2500". It is zero-padded to 15 characters when the line is
                    // written.
                    lotempexecuteunits = Convert.ToString(Math.Round(System.Convert.ToDouble(tblPoatonbfcben.Rows[lnCounter]["CLIENTQTY"]) * 1000));

                    // BENDPID must convert to Int64, and it is left-aligned in a 16-character
                    // space-padded field.
                    String lcBendpid = System.Convert.ToString(System.Convert.ToInt64(tblPoatonbfcben.Rows[lnCounter]["BENDPID"])).PadRight(16, ' ');
                    // A POSEC_NO of 42 becomes "0000042"; numbers longer than seven digits are not
                    // cut.
                    String lcClientserial = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[lnCounter]["POSEC_NO"])).PadLeft(7, '0');

                    if (tnDirectexport == 0) {
                        // Field order is date, account, client reference, exec type, quantity, the
                        // literal "1", ID type, ID prefix, record code, year and serial code,
                        // BENDPID and serial. Trimmed fields vary in width with the data, and
                        // POEXECTYPE keeps its own spaces.
                        lotextstream.WriteLine(tdExecutiondate.ToString("ddMMyyyy") + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["BEN_ACCT_NO"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["CLIENT_REF"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["POEXECTYPE"]) + lotempexecuteunits.PadLeft(15, '0') + "1" + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["POBD_IDTYPE"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["BD_IDPREFIX"]).Trim() + lcRecordc2 + lcExecordunitsc2 + lcBendpid + lcClientserial);
                    }
                    else {
                        lotextstream.Write(tdExecutiondate.ToString("ddMMyyyy") + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["BEN_ACCT_NO"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["CLIENT_REF"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["POEXECTYPE"]) + lotempexecuteunits.PadLeft(15, '0') + "1" + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["POBD_IDTYPE"]).Trim() + System.Convert.ToString(tblPoatonbfcben.Rows[lnCounter]["BD_IDPREFIX"]).Trim() + lcRecordc2 + lcExecordunitsc2 + lcBendpid + lcClientserial + Environment.NewLine);
                    }
                }

                // Closing flushes the buffered lines to disk before the success message and the
                // settings are returned.
                if ((lotextstream != null)) {
                    lotextstream.Close();
                }

                // Callers read this message, together with a non-null result, as success.
                loLdcommon.gcErrormessage = "GENERATED SUCCESSFULLY.....";
                return loNsdlsettings;
            }
            catch (Exception loEx) {
                Exception loEx1 = loEx;

                var lnlinenumber = 0;
                // Takes the digits after the first ":line " in the stack trace; the number stays 0
                // when there is no match or the match sits at index 0.
                if (System.Text.RegularExpressions.Regex.IsMatch(loEx.StackTrace, @":line \d+")) {
                    var lnresult = System.Text.RegularExpressions.Regex.Match(loEx.StackTrace, @":line \d+").Index;
                    if ((lnresult > 0)) {
                        Int32.TryParse(new string(loEx.StackTrace.Substring(loEx.StackTrace.IndexOf(@":line ", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnlinenumber);
                    }
                }

                // GetCurrentMethod names this method, even when the exception was thrown inside a
                // called method.
                loLdcommon.gcErrormessage = "Error Message: " + loEx1.Message + Environment.NewLine + ("Method: " + (System.Reflection.MethodBase.GetCurrentMethod()).Name + "; Line Number: " + lnlinenumber);

                // The text sent to the log includes the method name and the line number built
                // above.
                loLdcommon.WriteToErrorLog("Depository Instruction File Generator", loEx1.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");

                if (lotextstream != null) {
                    lotextstream.Close();
                }

                // The connection is shared through loLdcommon, so closing it here also affects
                // later users of gcConn.
                if ((loLdcommon.gcConn.State == System.Data.ConnectionState.Open)) {
                    loLdcommon.gcConn.Close();
                }

                // A null return is the only failure signal besides gcErrormessage; any partial
                // file is left on disk.
                return null;
            }
        }// generates export file
    }
}
