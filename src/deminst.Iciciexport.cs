/*
 * Writes a fixed-width instruction file from the rows of tblPoatonbfcben: one header line, one
 * detail line per row and one trailer line, in one of two layouts chosen by tnEdpmversion. It
 * first reads the slipbook row, raises its series number by one, saves it in a committed
 * transaction and uses it as the zero-padded file number that starts the header and each detail
 * line and is padded again to begin the trailer. Rows are sorted by client reference so that
 * sub-record counters run per client. On success it returns a table holding the database sysdate
 * and the file name and sets gcErrormessage to "OK"; on any exception it logs, closes the writer
 * and connection and returns null.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using BLL;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using App.Support;

namespace dematInstructions
{
   public partial class deminst : BllDisposable
    {
       public DataTable Iciciexport(string tcBackend, DataTable tblPoatonbfcben, DateTime tdExecutiondate, int tnDirectexport, string tcTransfercriteria, string tcFilepath, string tcDpcode, int tnEdpmversion, Ldcommon.ldclasslibrary loLdcommon, LdAddon.ldclasslibrary loLdAddon, int tnPrefixformat, string tcReasoncode, string tcOtherreason, int tnPhysicaltransfer)
       {
           DataTable tblResult = new DataTable();

           StreamWriter filetowrite = null;
           try
           {
               DataTable tblSlipbook = new DataTable();
               string lcnextfilenumber = string.Empty;
               // Day, month and four-digit year with no separators; the same string goes into the
               // header and every detail line.
               string lddate = tdExecutiondate.ToString("ddMMyyyy");
               tblSlipbook = loLdAddon.getslipbook(1, 1, "", "DM", "", loLdcommon);
               // getslipbook reports through gcErrormessage, so any message not starting with "OK"
               // aborts with the connection closed and a null result.
               if ((loLdcommon.gcErrormessage.Substring(0, 2) != "OK"))
               {
                   if ((loLdcommon.gcConn.State == ConnectionState.Open))
                   {
                       loLdcommon.gcConn.Close();
                   }
                   return null;
               }

               if ((tblSlipbook.Rows.Count == 0))
               {
                   loLdcommon.gcErrormessage = "E T no values found in slipbook table";
                   if ((loLdcommon.gcConn.State == ConnectionState.Open))
                   {
                       loLdcommon.gcConn.Close();
                   }
                   return null;
               }

               // The increment is made in memory first; both the database update and the file
               // number use the new value, e.g. 41 becomes 42, written as "00000042" for version 1
               // and "0000042" otherwise.
               tblSlipbook.Rows[0]["iseriesno"] = (Convert.ToDouble(tblSlipbook.Rows[0]["iseriesno"]) + 1);

               long tnNextfilenumber = Convert.ToInt32(tblSlipbook.Rows[0]["iseriesno"]);

               lcnextfilenumber = tnNextfilenumber.ToString().Trim();
               lcnextfilenumber = (tnEdpmversion == 1 ? lcnextfilenumber.PadLeft(8, '0') : lcnextfilenumber.PadLeft(7, '0'));

     
               OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
               loCommand.CommandType = CommandType.Text;
               OracleTransaction objTransaction = null;
               // The new series number is committed right away, before the file is written, so it
               // stays used even if a later step throws.
               objTransaction = loLdcommon.gcConn.BeginTransaction();
               loCommand.Transaction = objTransaction;
               loCommand.BindByName = true;
               loCommand.CommandText = @"update slipbook set iseriesno=:iseriesno ";
               loCommand.CommandText = loCommand.CommandText + @"where iStacur=1";
               loCommand.CommandText = loCommand.CommandText + @"and bcnty2+bdesc2=:bcnty2";
               loCommand.Parameters.Add(":iseriesno", Convert.ToInt32(tblSlipbook.Rows[0]["iseriesno"]));
               loCommand.Parameters.Add(":firmnumber", loLdcommon.gcFirmnumber);
               loCommand.Parameters.Add(":bcnty2", tblSlipbook.Rows[0]["bcnty2"]);
               loCommand.Parameters.Add(StringLookup.Get(2459), tblSlipbook.Rows[0][StringLookup.Get(2478)]);
               loCommand.Parameters.Add(StringLookup.Get(2501), tblSlipbook.Rows[0][StringLookup.Get(2520)]);
               loCommand.Parameters.Add(StringLookup.Get(2539), tblSlipbook.Rows[0][StringLookup.Get(2558)]);
               loCommand.ExecuteNonQuery();
               objTransaction.Commit();

               // A one-digit code such as "5" becomes "05"; version 1 detail lines pad it again to
               // six characters.
               string lcReasoncode = tcReasoncode.PadLeft(2, '0');
               
               string otherreason = tcOtherreason.PadRight(22, ' ');

               // Seven spaces, used as filler in detail and trailer lines.
               string lcFillerseries_9to13 = " ".PadLeft(7, ' ');

               string lcSqlcommand = "";

               lcSqlcommand = "select sysdate from dual";
               loLdcommon.moDataadapter = new OracleDataAdapter(lcSqlcommand, loLdcommon.gcConn);
               // The sysdate row comes first; the filename and messageout columns are added
               // afterwards, so the file name sits in a second row of the returned table.
               loLdcommon.moDataadapter.Fill(tblResult);

               // Sorting keeps each client's rows adjacent, which the sub-record counter in the
               // loop depends on.
               tblPoatonbfcben.DefaultView.Sort = "ccltref";
               tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();

               double vQty = 0;
               int lnSrl = 0;
               int xSubrecord = 1;
               int tmpcltref = -1;
               string mPath = string.Empty;
               loLdcommon.Createdirectory(tcFilepath);

               // An empty path sends the file to the system temp directory.
               if ((tcFilepath.Trim() == ""))
               {
                   mPath = System.IO.Path.GetTempPath();
               }
               else
               {
                   mPath = tcFilepath.Trim();
               }

               string vDumpFile = string.Empty;
               // The random file name makes a clash with an existing file unlikely; if one exists
               // it is deleted, and a failed delete only sets a warning.
               vDumpFile = mPath + "\\" + tcDpcode.Trim() + "x" + Path.GetRandomFileName() + ".txt";
               try
               {
                   if (System.IO.File.Exists(vDumpFile))
                   {
                       System.IO.File.Delete(vDumpFile);
                   }
               }
               catch (System.Exception)
               {
                   loLdcommon.gcWarningmessage = "Cannot Delete Temporary File: " + vDumpFile;
               }

               // The row count goes into the header, padded to six digits for version 1 and five
               // otherwise, e.g. 12 rows gives "000012".
               int vMaxrow = tblPoatonbfcben.Rows.Count;

               int subrec = 1;

               tblResult.Columns.Add("filename"); tblResult.Columns.Add("messageout");
               DataRow dr = tblResult.NewRow();
               dr["filename"] = vDumpFile;
               dr["messageout"] = "";
               tblResult.Rows.Add(dr);

               filetowrite = new StreamWriter(vDumpFile);

               if ((tnEdpmversion == 1))
               {
                   filetowrite.WriteLine(lcnextfilenumber + "01" + tcDpcode.Trim() + "01" + "90101" + vMaxrow.ToString().PadLeft(6, '0') + lddate + "".PadLeft(10));
               }
               else
               {
                   filetowrite.WriteLine(lcnextfilenumber + "01" + tcDpcode.Trim() + "01" + "9010" + vMaxrow.ToString().PadLeft(5, '0') + lddate + "".PadLeft(10));
               }


               for (int tVar = 0; tVar <= tblPoatonbfcben.Rows.Count - 1; tVar++)
               {

                   string vQtyprim = string.Empty;
                   // Quantities are written as whole thousandths, e.g. 12.5 becomes 12500, padded
                   // to 18 digits for version 1 or 15 otherwise.
                   vQtyprim = (Math.Round(Convert.ToDouble(tblPoatonbfcben.Rows[tVar]["qty"]) * 1000).ToString().Trim());
                   vQtyprim = (tnEdpmversion == 1 ? vQtyprim.PadLeft(18, '0') : vQtyprim.PadLeft(15, '0'));

                   // The running total stays unscaled here and is scaled once for the trailer.
                   vQty = vQty + Convert.ToDouble(tblPoatonbfcben.Rows[tVar]["qty"]);

                   // On a new client reference the sub-record counter restarts (except for the
                   // first row) and subrec is set to the number of rows for that client; for
                   // references 7, 7, 9 the counters are 1, 2, 1 and subrec is 2, 2, 1.
                   if ((tmpcltref != System.Convert.ToInt32(tblPoatonbfcben.Rows[tVar]["CCLTREF"])))
                   {
                       if ((tmpcltref != -1))
                       {
                           xSubrecord = 1;
                       }
                       tmpcltref = System.Convert.ToInt32(tblPoatonbfcben.Rows[tVar]["CCLTREF"]);
                       subrec = tblPoatonbfcben.Select("CCLTREF =" + tmpcltref).Length;
                   }

                   if ((tnEdpmversion == 1))
                   {
                       // Version 1 layout: the prefix flag gives "1" or a space, the
                       // physical-transfer flag gives "U" or "3", and lnSrl stays 0 here, so it
                       // writes "00"; this line also carries the ISIN, padded client reference,
                       // subrec and reason code.
                       filetowrite.WriteLine(lcnextfilenumber + "06" + xSubrecord.ToString().PadLeft(6, '0') + StringLookup.Get(83256) + Convert.ToString(tblPoatonbfcben.Rows[tVar]["isin"]) + tmpcltref.ToString().PadLeft(8, '0') + (tnPrefixformat == 1 ? "1" : " ") + (tnPhysicaltransfer == 1 ? "U" : "3") + Convert.ToString(tblPoatonbfcben.Rows[tVar]["drnnumber"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[tVar]["bcltdpclid"]) + vQtyprim + "U" + "".PadRight(8, ' ') + "" + lnSrl.ToString().PadLeft(2, '0') + lcFillerseries_9to13 + subrec.ToString().PadLeft(6, '0') + "" + lddate + lcReasoncode.PadLeft(6, ' ') + Convert.ToString(tblPoatonbfcben.Rows[tVar]["DRNREMARKS"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[tVar]["ccltcnt"]).Trim() + "" + lcFillerseries_9to13 + "".PadLeft(8, ' ') + "".PadLeft(17) + Convert.ToString(tblPoatonbfcben.Rows[tVar]["CCLTREF"]).Trim().PadRight(35, ' ') + "".PadLeft(50, '0') + "".PadLeft(50, ' ') + tcOtherreason.PadRight(35, ' ') + "" + "".PadLeft(24, ' '));
                   }
                   else
                   {
                       // The other layout leaves out the ISIN, the padded client reference, subrec
                       // and the reason code, and pads with spaces in their place.
                       filetowrite.WriteLine(lcnextfilenumber + "06" + xSubrecord.ToString().PadLeft(6, '0') + StringLookup.Get(83256) + "".PadLeft(7, ' ') + Convert.ToString(tblPoatonbfcben.Rows[tVar][StringLookup.Get(68676)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[tVar]["bcltdpclid"]) + vQtyprim + "".PadRight(10, ' ') + lnSrl.ToString().PadLeft(2, '0') + lcFillerseries_9to13 + lddate + "".PadLeft(6, ' ') + Convert.ToString(tblPoatonbfcben.Rows[tVar]["DRNREMARKS"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[tVar]["ccltcnt"]).Trim() + "" + lcFillerseries_9to13 + "".PadLeft(8, ' ') + "".PadLeft(9) + Convert.ToString(tblPoatonbfcben.Rows[tVar]["CCLTREF"]).Trim().PadRight(35, ' ') + "".PadLeft(35, ' ') + "".PadLeft(73, ' '));
                   }

                   xSubrecord = xSubrecord + 1;
               }


               if ((filetowrite != null))
               {
                   // The total is scaled once, e.g. quantities 12.5 and 3.25 give 15750, and
                   // appears twice in the trailer.
                   vQty = Math.Round(vQty * 1000);
                   if ((tnEdpmversion == 1))
                   {
                       filetowrite.WriteLine(tnNextfilenumber.ToString().Trim().PadLeft(8, '0') + lcFillerseries_9to13 + "".PadLeft(51, '0') + vQty.ToString().Trim().PadLeft(18, '0') + "".PadLeft(180, '0') + "".PadLeft(180, '0') + "".PadLeft(30, ' ') + vQty.ToString().Trim().PadLeft(18, '0'));
                   }
                   else
                   {
                       filetowrite.WriteLine(tnNextfilenumber.ToString().Trim().PadLeft(7, '0') + lcFillerseries_9to13 + "".PadLeft(45, '0') + vQty.ToString().Trim().PadLeft(15, '0') + "".PadLeft(270, '0') + "".PadLeft(270, '0') + "".PadLeft(30, ' ') + vQty.ToString().Trim().PadLeft(15, '0'));
                   }
                   // Closing flushes the buffered lines to disk; the trailer must be written
                   // before this.
                   filetowrite.Close();
               }

               loLdcommon.gcErrormessage = "OK";
               return tblResult;

           }

           catch (System.Exception loErr)
           {

               int lnLinenumber = 0;
               // The line number is read from the digits after ":line" in the stack trace and
               // stays 0 when the trace carries none.
               if (System.Text.RegularExpressions.Regex.IsMatch(loErr.StackTrace, @":line"))
               {
                   // The two lines of code handdle the error that happens and determines the Line Number of the error in the code and displays that as well.
                   if ((System.Text.RegularExpressions.Regex.Match(loErr.StackTrace, @":line").Index > 0))
                   {
                       Int32.TryParse(new string(loErr.StackTrace.Substring(loErr.StackTrace.IndexOf(":line", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnLinenumber);
                   }
               }
               // The message starts with "E T", matching the error prefix used earlier when the
               // slipbook is empty.
               loLdcommon.gcErrormessage = "E T " + loErr.Message + Environment.NewLine + "Method=" + System.Reflection.MethodBase.GetCurrentMethod().Name + ":linenumber=" + lnLinenumber.ToString();
               // The error is logged under code "DM-02" with the firm number and user id.
               loLdcommon.WriteToErrorLog("DM-02", loErr.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");

               // Closing the writer releases the file handle; lines already written stay in the
               // file.
               if ((filetowrite != null))
               {
                   filetowrite.Close();
               }
               if ((loLdcommon.gcConn.State == ConnectionState.Open))
               {
                   loLdcommon.gcConn.Close();
               }
               
           }

           // Reached only after the catch block, so every failure returns null with gcErrormessage
           // set.
           return null;

       }
    }
}
