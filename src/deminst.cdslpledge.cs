/*
 * Writes a pledge instruction text file for the rows of tblPoatonbfcben and returns a table
 * holding the written file's path, or null on any failure with loLdcommon.gcErrormessage set. It
 * checks the input, reads exchange parameters for the first row's company, and reads the running
 * number irno from Dolastno with a row lock. It then writes one header line and one detail line
 * per row, sorted by dpcodecltcode, into a file named from the company, the current date and that
 * number. Finally it records file statistics through loLdcommon and sets the success message.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.IO;
using System.Reflection;
using Ldcommon;
using Oracle.ManagedDataAccess.Client;
using System.Linq;
using BLL;
using LdAddon;
using App.Support;

namespace dematInstructions
{
    public partial class deminst : BllDisposable
    {
        /// <summary>
        /// Failure paths close loLdcommon.gcConn before returning null, while the success path
        /// leaves it open; callers must test for null rather than an empty table.
        /// </summary>
        public DataTable cdslpledge(string tcBackend, DataTable  tblPoatonbfcben, DateTime  tdExecutiondate, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loLdcommon,int tnDirectexport,LdAddon.ldclasslibrary loLdAddon )  
        {

            DataTable dtInstltrpath = new DataTable();
            StreamWriter loSw = null;
            DataTable ltblExchangeparam;
            String lcSQLComm, lcNsdlrefno;
            string lcPath;
            Int32 lnCount;
            String lcSeqnoSql, lcPathctl;
            DataRow loTr;
            String lcWcidno;
            Int32 lnInstcount, lnInstsno;
            try
            {
                if (tblPoatonbfcben.Rows.Count==0)
                {
                    loLdcommon.gcErrormessage = StringLookup.Getmessage(85920);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                    }
                ltblExchangeparam = new DataTable();

                // Only the first row's company name is used, with single quotes doubled so the
                // name cannot end the SQL literal early.
                lcSQLComm = " From gencamaster Where companyname='" + Convert.ToString(tblPoatonbfcben.Rows[0]["Companyname"]).Replace("'", "''") + StringLookup.Getmessage(86116) + loLdcommon.gcFinancialyear + "' ";
                ltblExchangeparam = loLdAddon.getExchangeparameter(1, 1, lcSQLComm, "", tcBackend, StringLookup.Getmessage(7803), Convert.ToString(tblPoatonbfcben.Rows[0]["Companyname"]), "", loLdcommon);

                // A message starting with "00" signals success from getExchangeparameter; anything
                // else is treated as failure.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "00")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                    }
                // FOR UPDATE WAIT 10 locks the Dolastno row, waiting at most ten seconds for
                // another session to release it. The returned table takes its columns from this
                // select.
                lcSQLComm = "Select irno  from Dolastno where modno='02'  for update wait 10";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSQLComm, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(dtInstltrpath);

                // ToTable makes a sorted copy, so detail lines are written in dpcodecltcode order
                // rather than input order.
                tblPoatonbfcben.DefaultView.Sort = "dpcodecltcode";  
                tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();

                lnCount = 0;

                // A blank or whitespace-only path falls back to the system temp folder.
                if (tcFilepath.Trim() == "")
                {
                    lcPath = Path.GetTempPath();
                }
                else
                {
                    lcPath = tcFilepath.Trim();
                }

                try
                {
                    Directory.CreateDirectory(lcPath);       //Creates directory before saving a file
                }
                catch (Exception ex)
                {
                    loLdcommon.gcErrormessage = StringLookup.Getmessage(86191) + lcPath + StringLookup.Getmessage(86218);
                    loLdcommon.WriteToErrorLog(StringLookup.Getmessage(86249), ex.StackTrace, loLdcommon.gcErrormessage, "", "", lcSQLComm);
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                // The loop leaves lnCount equal to the row count, e.g. 3 rows give 3.
                int ctr = 0;
                while (ctr <= tblPoatonbfcben.Rows.Count - 1)
                {
                    lnCount = lnCount + 1;
                    ctr++;
                }

                lcSeqnoSql = string.Empty;
                DataTable loDataTable = new DataTable();

                // Reads the same locked row again to get the running number used in the file name
                // and header.
                lcSeqnoSql = "select irno from dolastno where modno='02' for update wait 10";
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSeqnoSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loDataTable);
                lnInstcount = lnCount;
                lnInstsno = Convert.ToInt32(loDataTable.Rows[0]["irno"]);

                // The number is padded to five digits, e.g. irno 42 gives "00042"; values already
                // longer than five digits are left unchanged.
                lcNsdlrefno = lnInstsno.ToString().Trim().PadLeft(5, '0');
                lcPathctl = lcPath + @"\CTL"+ Convert.ToString(tblPoatonbfcben.Rows[0]["Companyname"]).Trim() + StringLookup.Getmessage(83767) + DateTime.Now.ToString(StringLookup.Getmessage(83770)) + StringLookup.Getmessage(83767) + lcNsdlrefno;
                try
                {
                    if (System.IO.File.Exists(lcPathctl))       //Deletes a file left from an earlier export
                    {
                        System.IO.File.Delete(lcPathctl);
                    }
                   
                }

                catch (System.Exception)
                {
                    // A failed delete only sets a warning, because the StreamWriter below
                    // overwrites an existing file anyway.
                    loLdcommon.gcWarningmessage = "Unable to Delete a file " + lcPathctl + StringLookup.Getmessage(7803);
                }
                   loSw = new StreamWriter(lcPathctl);

                // The path is stored as the single added row of the returned table.
                loTr = dtInstltrpath.NewRow();
                loTr[StringLookup.Getmessage(82360)] = lcPathctl;
                dtInstltrpath.Rows.Add(loTr);

               
                // The instruction count is padded to six digits, e.g. 3 rows give "000003".
                lcWcidno = lnInstcount.ToString().Trim().PadLeft(6, '0');
                // tnDirectexport picks the line ending: 0 uses WriteLine and the platform newline,
                // any other value writes a bare "\n".
                if (tnDirectexport == 0)
                {
                    // Substring(2, 6) takes characters 3 to 8 of the company name; a name shorter
                    // than eight characters throws and ends in the outer handler.
                    loSw.WriteLine(Convert.ToString(tblPoatonbfcben.Rows[0]["Companyname"]).Trim().Substring(2, 6) + "IN" + lcWcidno + lcNsdlrefno + DateTime.Now.ToString(StringLookup.Getmessage(83770)));
                }
                else
                {
                    loSw.Write(Convert.ToString(tblPoatonbfcben.Rows[0]["Companyname"]).Trim().Substring(2, 6) + "IN" + lcWcidno + lcNsdlrefno + DateTime.Now.ToString(StringLookup.Getmessage(83770)) + "\n");
                }

                Int32 lnTotalcount1 = tblPoatonbfcben.Rows.Count;
                Int32 lnBackendcount1 = 0;

                int lnPoatonbftblrow = 0;
                while (lnPoatonbftblrow <= tblPoatonbfcben.Rows.Count - 1)   //Poatonbfcben
                {
                    Convert.ToString(ltblExchangeparam.Rows[0]["ltpath"]).PadRight(8, ' ');
                    // The quantity is formatted with three decimals, e.g. 12.5 gives "12.500".
                    string lctransqty = String.Format("{0:0.000}", Convert.ToDouble(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Transqty"])).Trim();

                    if (tnDirectexport == 0)
                    {
                        // Each detail line joins the row's Destid, DP code, client code, pledge
                        // type, ISIN and quantity with fixed literals, the execution date, today's
                        // date in yyyyMMdd and a fixed trailing block.
                        loSw.WriteLine("RW" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Destid"]) + "DP" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(81477)]).Trim() + "BO" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Clientcode"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Pledgetype"]).Trim() + StringLookup.Getmessage(86583) + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(85065)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(85080)]).Trim() + "Seb" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Isincode"]) + StringLookup.Getmessage(84288) + lctransqty + "0.0" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(86672)]) + StringLookup.Getmessage(86699) + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(81477)]).Trim() + StringLookup.Getmessage(86764) + tdExecutiondate.ToString(StringLookup.Getmessage(83770)) + "    " + DateTime.Now.ToString("yyyyMMdd") + "00000000000000        01");
                    }
                    else
                    {
                        loSw.Write("RW" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Destid"]) + "DP" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(81477)]).Trim() + "BO" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Clientcode"]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Pledgetype"]).Trim() + StringLookup.Getmessage(86583) + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(85065)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(85080)]).Trim() + "Seb" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow]["Isincode"]) + StringLookup.Getmessage(84288) + lctransqty + "0.0" + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(86672)]) + StringLookup.Getmessage(86699) + Convert.ToString(tblPoatonbfcben.Rows[lnPoatonbftblrow][StringLookup.Getmessage(81477)]).Trim() + StringLookup.Getmessage(86764) + tdExecutiondate.ToString(StringLookup.Getmessage(83770)) + "    " + DateTime.Now.ToString("yyyyMMdd") + "00000000000000        01" + "\n");
                    }
                    // Counts the lines written so the statistics can compare written lines against
                    // input rows.
                    lnBackendcount1 = lnBackendcount1 + 1;
                    lnPoatonbftblrow++;
                }
         
                // The writer is closed before the statistics call so the file is flushed and
                // FileInfo.Length reports its full size.
                if (loSw != null) { loSw.Close(); }

                // Total and written counts are equal here, since any failure inside the loop skips
                // this call.
                loLdcommon.setUserImportFilesstat(tdExecutiondate, "04CSVGEN", lcPathctl, "", StringLookup.Getmessage(7803), 0, lnTotalcount1, lnBackendcount1, (new FileInfo(lcPathctl).Length), File.GetLastWriteTime(lcPathctl), 0, 0);
                loLdcommon.gcErrormessage = StringLookup.Getmessage(83373);

                return dtInstltrpath;
            }
            catch (Exception ex)
            {
                Int32 lnLinenumber = 0;

                if (Regex.IsMatch(ex.StackTrace, @"\w(.cs:line )"))
                {
                    if (Regex.Match(ex.StackTrace, @"\w(.cs:line )").Index > 0)
                    {
                        string lcLinetext = ex.StackTrace.Substring(ex.StackTrace.IndexOf(@".cs:line ", 0) + 9);
                        // TakeWhile keeps only the leading digits after ".cs:line ", so text
                        // following the number is ignored.
                        Int32.TryParse(new string(lcLinetext.TakeWhile(char.IsDigit).ToArray()), out lnLinenumber);
                    }
                }
                loLdcommon.gcErrormessage = StringLookup.Getmessage(48896) + ex.Message + Environment.NewLine + StringLookup.Getmessage(48943) + MethodBase.GetCurrentMethod().Name + StringLookup.Getmessage(48962) + lnLinenumber.ToString();
                loLdcommon.WriteToErrorLog(StringLookup.Getmessage(87008), ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                // Closes a partly written file so its handle is released before returning.
                if (loSw != null) { loSw.Close(); }

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return null;
            }



        }

    }
}
