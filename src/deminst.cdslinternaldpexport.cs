/*
 * Writes a fixed-width export file of transfer instructions and returns a table that names the
 * file. The input rows are sorted by CDSL_CPIDNOACCTNO, counted and their PODTIN_QTY summed. The
 * file then gets a header built from the count, the scaled total and part of tcDpcode, followed by
 * one record per row. The returned table is filled by a query and gets one extra row with the file
 * name. On any exception the error is logged through loLdcommon, the writer and shared connection
 * are closed, and null is returned.
 */
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;
using BLL;
using System.Diagnostics;
using Chilkat;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Linq;


namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        public DataTable cdslinternaldpexport(string tcBackend,DataTable tblPoatonbfcben, DateTime tdExecutiondate, int tnDirectexport, string tcTransfercriteria, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loLdcommon)
        {

            DataTable dt = new DataTable();
            System.IO.StreamWriter loFilewrite = null;

            try
            {

                string tcBenfcbank = string.Empty;
                string tcBenfwoffice = string.Empty;

                // The query's result must have "filename" and "error" columns, because the row
                // added below writes to both.
                var sqlstr = sqldef.gfGetSqlSqlEntityInstructionstatus(Convert.ToInt32(loLdcommon.IN_end_trnf));

                loLdcommon.moDataadapter = new OracleDataAdapter(sqlstr, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(dt);

                // The sort is set on the caller's table's default view, and ToTable takes a sorted
                // copy, so records are written in account order.
                tblPoatonbfcben.DefaultView.Sort = "CDSL_CPIDNOACCTNO";
                tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();


                double tnTotalQty = 0.000;
                int tncount = 0;

                for (int i = 0; i <= tblPoatonbfcben.Rows.Count - 1; i++)
                {
                    tncount = tncount + 1;
                    tnTotalQty = tnTotalQty + Convert.ToDouble(tblPoatonbfcben.Rows[i]["PODTIN_QTY"]);
                }

                string filepath = string.Empty;
                loLdcommon.Createdirectory(tcFilepath);

                // A blank or whitespace-only path falls back to the system temp folder.
                if (tcFilepath.Trim() == "")
                {
                    filepath = System.IO.Path.GetTempPath();
                }
                else
                {
                    filepath = tcFilepath.Trim();
                }

                string filename = string.Empty;
                // Substring(2, 6) needs tcDpcode to be at least 8 characters long, or it throws.
                // The file is named "AT", plus those six characters, plus ".bat".
                filename = filepath + @"\" + "AT" + tcDpcode.Substring(2,6) + @".bat";

                try
                {
                    // If deleting the old file fails, only a warning is set and the export goes
                    // on, since the StreamWriter below overwrites the file anyway.
                    if (System.IO.File.Exists(filename))
                    {
                        System.IO.File.Delete(filename);
                    }

                }
                catch (Exception ex)
                {
                    loLdcommon.gcWarningmessage = "File is already exist" + filename + "";
                }

                //To create a file   


                DataRow dr = dt.NewRow();
                dr["filename"] = filename;
                dr["error"] = ""; ;
                dt.Rows.Add(dr);


                loFilewrite = new System.IO.StreamWriter(filename);

                // The record count is zero-padded to six digits, so 42 becomes "000042".
                string tctncount = (Convert.ToString(tncount)).PadLeft(6, '0');
                // The quantity is scaled to thousandths and left-padded to 16 characters. For
                // example, a total of 12.5 becomes "12500" and then "0000000000012500". The scaled
                // value is rounded, so floating-point error in the sum leaves no fraction.
                string tctotquntity = Convert.ToString(Math.Round(tnTotalQty * 1000)).Trim();
                tctotquntity = tctotquntity.PadLeft(16, '0');
                // When tnDirectexport is 0, WriteLine adds Environment.NewLine after each record.
                // Any other value ends each record with a bare carriage return.
                if (tnDirectexport == 0)
                {
                    loFilewrite.WriteLine(tctncount + tctotquntity + "|DREM|" + tcDpcode.Substring(2, 6));
                }
                else
                {
                    loFilewrite.Write(tctncount + tctotquntity + "|DREM|" + tcDpcode.Substring(2, 6) + "\r");
                }



                for (int i = 0; i <= tblPoatonbfcben.Rows.Count - 1; i++)
                {

                    string quantity = string.Empty;

                    // Each row's quantity is scaled the same way but padded to 15 digits, so 3.25
                    // becomes "000000000003250".
                    quantity = Convert.ToString(Math.Round(Convert.ToDouble(tblPoatonbfcben.Rows[i]["PODTIN_QTY"]) * 1000));
                    quantity = quantity.PadLeft(15, '0');

                    // Convert.ToInt32 rounds a fractional charge to the nearest integer, with ties
                    // going to even. The result is then space-padded on the right to 16
                    // characters.
                    string svccharge1 = (Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i]["PODTIN_SVCCHARGE1"]))).PadRight(16, ' ');

                    if (tnDirectexport == 0)
                    {
                        // Fields are concatenated with no separators: the date as ddMMyyyy,
                        // trimmed fields, an untrimmed PODTIN_ACCNO, the quantity, the literal
                        // "208" and the charge. The office and bank values are empty, so they add
                        // 6 and 7 spaces. A PODTIN_TRANTYPEFLG of "011" adds 4 trailing spaces for
                        // link ids 082, 156 and 521, and 5 spaces for any other link id.
                        loFilewrite.WriteLine(tdExecutiondate.ToString("ddMMyyyy") + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_traccountid"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_ISIN"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_EXECUTIONREF"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["CDSL_ACTYPE"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_ACCNO"]) + quantity + "208" + svccharge1 + tcBenfwoffice.PadLeft(6, ' ') + tcBenfcbank.PadLeft(7, ' ') + (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_TRANTYPEFLG"]) == "011" ? (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "082" ? "".PadLeft(4, ' ') : (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "156" ? "".PadLeft(4, ' ') : (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "521" ? "".PadLeft(4, ' ') : "".PadLeft(5, ' ')))) : ""));
                    }
                    else
                    {
                        // This writes the same record as the branch above, ending it with "\r".
                        loFilewrite.Write(tdExecutiondate.ToString("ddMMyyyy") + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_traccountid"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_ISIN"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_EXECUTIONREF"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["CDSL_ACTYPE"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_ACCNO"]) + quantity + "208" + svccharge1 + tcBenfwoffice.PadLeft(6, ' ') + tcBenfcbank.PadLeft(7, ' ') + (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_TRANTYPEFLG"]) == "011" ? (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "082" ? "".PadLeft(4, ' ') : (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "156" ? "".PadLeft(4, ' ') : (Convert.ToString(tblPoatonbfcben.Rows[i]["PODTIN_LINKID"]) == "521" ? "".PadLeft(4, ' ') : "".PadLeft(5, ' ')))) : "") + "\r");
                    }

                }

                if (loFilewrite != null)
                {
                    // Closing the writer flushes the buffered records to disk before the table is
                    // returned.
                    loFilewrite.Close();
                }

                loLdcommon.gcErrormessage = "";

                return dt;

            }
            catch (Exception ex)
            {
                int lnline = 0;
                // lnline stays 0 when the stack trace has no ":line" marker.
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, @":line\s+?(\d+)"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, @":line\s+?(\d+)").Index > 0)
                    {
                        // The line number is the digits after the first ":line" marker in the
                        // stack trace.
                        Int32.TryParse(new string(ex.StackTrace.Substring(ex.StackTrace.IndexOf(":line", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnline);
                    }
                }

                // The message names the method and the line number, so gcErrormessage carries the
                // details that a null return cannot.
                loLdcommon.gcErrormessage = "error: " + ex.Message + Environment.NewLine +
                "function:" + System.Reflection.MethodBase.GetCurrentMethod().Name +
                   "-" + "Line No:" + lnline.ToString();

                loLdcommon.WriteToErrorLog("MOD_DEMATINSTRUCTIONS", ex.StackTrace, loLdcommon.gcErrormessage,
                                           loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");

                if (loFilewrite!= null)
                {
                    loFilewrite.Close();
                }

                // On failure the shared connection is closed, so the caller must reopen it before
                // further queries.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                return null;
            }
        }

    }
}
