/*
 * Writes a fixed-width text file of transfer instructions and returns a small table naming that
 * file, or null on any failure. The file has one header line, then one record per row of the given
 * table. Rows are first sorted by share quantity, sending DP id and customer id, so records come
 * out in that order. The header's file number comes from the dpmaster query and its count from the
 * row total. Each record's codes depend on the row's dptype and instatus columns, and errors are
 * reported through the shared ldclasslibrary object.
 */
using System;
using System.Reflection;
using System.Linq;

namespace dematInstructions {
    public partial class deminst : BLL.BllDisposable {
        
/// <summary>
/// tcDpcode needs at least eight characters, because characters 2 through 7 go into both the file
/// name and the header. tnDirectexport picks the line terminator, tnPrefixformat picks the record
/// layout, and tnPhysicaltransfer matters only in the prefixed layout. Any exception, including one
/// from a short tcDpcode or a null tcFilepath, lands in the catch block and gives a null result.
/// </summary>
public System.Data.DataTable cdslexport(string tcBackend, System.Data.DataTable tblPoatonbfcben, System.DateTime tdExecutiondate, int tnDirectexport, string tcTransfercriteria, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loLdcommon, int tnPrefixformat, string tcTransferreasoncode, string tcTransferreason, int tnPhysicaltransfer) {
            // The max file number query fills this table first. An aggregate with no GROUP BY
            // yields exactly one row, so the filename row added below becomes the second row.
            System.Data.DataTable ltblExportfile = new System.Data.DataTable();

            // Declared outside the try so that the catch block can close a half-written file.
            System.IO.StreamWriter sw = null;
            
            try {
                string lcRenumberedno = string.Empty;
                string lctransferreasoncode = string.Empty;
                string lcstr = "Select Max(mdematinst_fileno) As mdematinst_fileno From mdematinst_BO";
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcstr, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ltblExportfile);

                // Sorting the DefaultView and copying it with ToTable replaces the parameter
                // reference with a new sorted table. The caller's table keeps its rows, but its
                // DefaultView.Sort is changed.
                tblPoatonbfcben.DefaultView.Sort = "poatonbfc_shareqty asc, poatonbfc_senddpid,poatonbfc_custid";
                tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();

                double lnTotalshares = 0;
                int lnTotalrows = 0;

                // Only lnTotalrows feeds the output: it is the row count, zero-padded to six
                // digits for the header.
                for (int i = 0; i <= tblPoatonbfcben.Rows.Count - 1; i++) {
                    lnTotalshares = lnTotalshares + Convert.ToDouble(tblPoatonbfcben.Rows[i]["poatonbfc_shareqty"]);
                    lnTotalrows = lnTotalrows + 1;
                }
                
                System.Data.DataTable ltblfilenumber = new System.Data.DataTable();
                lcstr = "select NVL(max(senderfileno),0) as filenumber from  dpmaster where companyno = '9999' and dptype = 'NSDL'";

                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcstr, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(ltblfilenumber);
                // Holds the highest sender file number, or 0 when there is none, padded to five
                // digits: 42 becomes "00042". The value is used as read and is not incremented
                // here.
                string lcFilenumber = Convert.ToString(Convert.ToInt32(ltblfilenumber.Rows[0]["filenumber"])).PadLeft(5, '0');
                string lcFoldername = string.Empty;

                // Createdirectory gets the raw path before the empty check. An empty or blank path
                // falls back to the system temp folder.
                loLdcommon.Createdirectory(tcFilepath);
                if (tcFilepath.Trim() == "") {
                    lcFoldername = System.IO.Path.GetTempPath();
                } else {
                    lcFoldername = tcFilepath.Trim();
                }

                string lcFilename = string.Empty;
                // The name has no extension. Folder "D:\out", DP code "XY123456" and file number
                // 42 give "D:\out\CDSL_123456_" followed by the yyyyMMdd date, "_" and "00042".
                lcFilename = lcFoldername + @"\CDSL_" + tcDpcode.Substring(2, 6) + "_" + tdExecutiondate.ToString("yyyyMMdd") + @"_" + lcFilenumber;

                // A failed delete only sets a warning. The StreamWriter below opens the same path
                // and overwrites it, so a file that is still locked raises an exception in the
                // outer catch.
                try {
                    if (System.IO.File.Exists(lcFilename)) {
                        System.IO.File.Delete(lcFilename);
                    }
                } catch (Exception ex) {
                    loLdcommon.gcWarningmessage = "Warning : Import file not overwritten as it is locked by a process " + lcFilename;
                }
                ltblExportfile.Columns.Add("filename"); ltblExportfile.Columns.Add("extnsn");
                System.Data.DataRow dr = ltblExportfile.NewRow();
                dr["filename"] = lcFilename;
                dr["extnsn"] = "Ok";
                ltblExportfile.Rows.Add(dr);
                sw = new System.IO.StreamWriter(lcFilename);
                // The header count comes from the row total: 7 rows give "000007".
                string lcRunno = Convert.ToString(lnTotalrows).PadLeft(6, '0');

                // When tnDirectexport is 0, WriteLine ends the line with the writer's NewLine,
                // which is Environment.NewLine by default. Otherwise CRLF is written explicitly.
                // The header is the six DP code characters, "CTR", the row count, the file number
                // and the execution date.
                if (tnDirectexport == 0) {
                    sw.WriteLine(tcDpcode.Substring(2, 6) + "CTR" + lcRunno + lcFilenumber + tdExecutiondate.ToString("yyyyMMdd"));
                }
                else {
                    sw.Write(tcDpcode.Substring(2, 6) + "CTR" + lcRunno + lcFilenumber + tdExecutiondate.ToString("yyyyMMdd") + "\r\n");
                }
                int i2;
                for (i2 = 0; i2 <= tblPoatonbfcben.Rows.Count - 1; i2++) {
                    // Each row starts from category "54", an empty lcRenumberedno and a 13-blank
                    // instruction type, which stays in place when dptype is neither CDSL nor NSDL.
                    string ccategory = "54";
                    string lcInstructiontype = "".PadLeft(13, ' ');
                    lcRenumberedno = string.Empty;
                    switch (System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_dptype"]).Trim()) {
                        case "CDSL":
                            // A trimmed instatus of 17, 43 or 66 gives I4001; any other value
                            // gives I4006.
                            if (System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"]).Trim() == "17" || System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"]).Trim() == "43" || System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"]).Trim() == "66") {
                                lcInstructiontype = "I4001";
                            } else {
                                lcInstructiontype = "I4006";
                            }
                
                            // Trims the shared financial year in place. The Substring(2,2) and
                            // Substring(7,2) calls below need at least nine characters after
                            // trimming.
                            loLdcommon.gcFinancialyear = loLdcommon.gcFinancialyear.Trim();

                            string lcInstructionid = System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"]);
                            // Compares the raw text of intno, so this branch is taken only when
                            // the column holds exactly "12" or "13".
                            switch (lcInstructionid) {
                                case "12":
                                case "13":
                                    if (System.Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"]).ToString().Trim().Length >= 6) {
                                        lcInstructionid = System.Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"]).ToString().Trim().Substring(4, 3);
                                        lcRenumberedno = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcInstructionid;
                                    } else {
                                        // Pads the id to three digits, so 12 gives "012". That id
                                        // is appended to characters 2-3 and 7-8 of the financial
                                        // year to form lcRenumberedno.
                                        lcInstructionid = System.Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"]).ToString().Trim();
                                        lcInstructionid = lcInstructionid.PadLeft(3, '0');
                                        lcRenumberedno = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcInstructionid;
                                    }

                                    // The year and id follow in lcRenumberedno, which is written after it.
                                    lctransferreasoncode = ccategory;

                                    break;
                                default:
                                    // Other ids become the reason code through an integer round
                                    // trip, which drops leading zeros: "07" gives "7".
                                    lctransferreasoncode = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"])).Trim();
                                    break;
                            }
                            break;
                        case "NSDL":


                            // Here instatus is compared untrimmed. The values 09, 43, 66 and 18
                            // give I6001, 17 gives I6003, and any other value keeps the 13 blanks.
                            switch (Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"])) {
                                case "09":
                                case "43":
                                case "66":
                                case "18":
                                    lcInstructiontype = "I6001";
                                    break;
                                case "17":
                                    lcInstructiontype = "I6003";

                                    break;
                            }
                            // Every branch sets "64", so NSDL rows always get category 64.
                            switch (Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"])) {
                                case "09":
                                case "43":
                                case "66":
                                case "18":
                                    ccategory = "64";
                                    break;
                                case "17":
                                    ccategory = "64";
                                    break;
                                default:
                                    ccategory = "64";
                                    break;
                            }
                            lctransferreasoncode = System.Convert.ToString(System.Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_intno"])).Trim();

                            break;
                    }
                    string lshares = string.Empty;
                    // Status "11" exports the next instruction quantity. Other statuses export the
                    // share quantity, multiplied by face value when tsharesindep is "2". The
                    // format gives 13 integer digits and 3 decimals: 150 becomes
                    // "0000000000150.000".
                    switch (System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_instatus"]).Trim()) {
                        case "11":
                            lshares = String.Format("{0:0000000000000.000}", Convert.ToDouble(tblPoatonbfcben.Rows[i2]["poatonbfc_nextintqty"]));
                            
                            break;
                        default:
                            if (Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_tsharesindep"]) != "2") {
                                lshares = String.Format("{0:0000000000000.000}", Convert.ToDouble(tblPoatonbfcben.Rows[i2]["poatonbfc_shareqty"]));
                            } else {
                                lshares = String.Format("{0:0000000000000.000}", Convert.ToDouble(tblPoatonbfcben.Rows[i2]["poatonbfc_shareqty"]) * Convert.ToDouble(tblPoatonbfcben.Rows[i2]["poatonbfc_faceval"]));
                            }
                            break;
                    }
                    string lctransactionno = string.Empty;
                    // With no prefix, the order number is padded right to 16 characters, but it is
                    // trimmed again when written, so only its digits appear. With the prefix,
                    // refdpid is followed by the order number zero-padded to 12 digits: 345 gives
                    // "000000000345".
                    if (tnPrefixformat == 0) {
                        lctransactionno = Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_orderno"])).PadRight(16, ' ');
                    } else {
                        lctransactionno = Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_refdpid"]) + Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i2]["poatonbfc_orderno"])).PadLeft(12, '0');

                    }
                    // The prefixed layout writes neither lcInstructiontype nor lcRenumberedno. It
                    // takes the reason code from tcTransferreasoncode and repeats lshares three
                    // times.
                    if (tnPrefixformat == 0) {
                        if (tnDirectexport == 0) {
                            // The reason code and the renumbered number are joined and trimmed
                            // together, so an empty lcRenumberedno adds nothing. Each record ends
                            // with "XX".
                            sw.WriteLine( "10" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_exportutyacct"]).Trim() + "11" + tdExecutiondate.ToString("yyyyMMdd") + ccategory + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_senddpid"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_custid"]) + "16" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_cltacctno"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_isinno"]) + lshares + lctransactionno.Trim() + lcInstructiontype + (lctransferreasoncode + lcRenumberedno).Trim() + "XX");
                        }
                        else {
                            sw.Write( "10" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_exportutyacct"]).Trim() + "11" + tdExecutiondate.ToString("yyyyMMdd") + ccategory + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_senddpid"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_custid"]) + "16" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_cltacctno"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_isinno"]) + lshares + lctransactionno.Trim() + lcInstructiontype + (lctransferreasoncode + lcRenumberedno).Trim() + "XX" + "\r\n");
                        }
                    } else {

                        // The prefixed format ends each record with trailing blanks and the same
                        // line terminator as the header. The user id is cut to at most 12
                        // characters.
                        sw.Write( "10" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_exportutyacct"]).Trim() + "11" + tdExecutiondate.ToString("yyyyMMdd") + ccategory + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_senddpid"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_custid"]) + "16" + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_cltacctno"]) + System.Convert.ToString(tblPoatonbfcben.Rows[i2]["poatonbfc_isinno"]) + lshares + lctransactionno.Trim() + "  " + "".PadLeft(38, ' ') + "0092" + tcTransferreasoncode + "".PadLeft(58, ' ') + lshares + "004006" + "XX     " + (tnPhysicaltransfer == 1 ? "17" : "  ") + "0000000" + lshares + (loLdcommon.gcUserid.Trim().Length >=  12 ? loLdcommon.gcUserid.Trim().Substring(0,12) : loLdcommon.gcUserid.Trim()) + "                    " + (tnDirectexport == 0 ? Environment.NewLine : "\r\n"));
                    }
                }
                // Closing flushes buffered output to disk before the result is returned.
                if (sw != null) {
                    sw.Close();
                }
                // On success gcErrormessage is left empty, so callers can test it alongside the
                // returned table.
                loLdcommon.gcErrormessage = "";
                return ltblExportfile;
            }
            catch (Exception ex) {
                int errLineno = 0;
                // Line numbers appear in the stack trace only when line information is available;
                // otherwise errLineno stays 0. The Index check requires the match to start after
                // the first character.
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, "line [0-9]")) {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, "line [0-9]").Index > 0) {
                        // Only the digits right after the first "line " are taken.
                        Int32.TryParse(new string(ex.StackTrace.Substring(ex.StackTrace.IndexOf("line ", 0) + 5).TakeWhile(char.IsDigit).ToArray()), out errLineno);
                    }
                }
                // The message combines the exception text, the method name and the parsed line
                // number, and the same text goes to the error log below.
                loLdcommon.gcErrormessage = "Export : Demat Instructions : " + ex.Message + Environment.NewLine + "Method :" + MethodBase.GetCurrentMethod().Name + "(); at line " + errLineno.ToString();
                loLdcommon.WriteToErrorLog("Demat.Exe", ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                if (sw != null) {
                    sw.Close();
                }
                // Closes the shared connection only when it is open. Fill opens and closes the
                // connection itself when it starts out closed.
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) {
                    loLdcommon.gcConn.Close();
                }
                // Null tells the caller that the export failed. Any partly written file is left on
                // disk.
                return null;
            }
        }
    }
}
