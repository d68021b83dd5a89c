/*
 * Exports a pool of instruction rows to fixed-layout text files, one file per bdp_id group, and
 * returns a table listing the files it made. The rows are sorted by bdp_id and refno, then walked
 * once. Each change of bdp_id closes the current file, records its statistics through
 * loVelmera.setUserImportFilesstat, fetches a new file number and opens the next file with a
 * header that carries that group's slip count. Each row becomes one detail record, whose layout
 * depends on tnPrefixformat. All database work goes through loVelmera.moDataadapter on
 * loVelmera.gcConn; the adapter is replaced for every query, and both are disposed at the end
 * whatever the outcome.
 */
using System;
using System.IO;
using System.Data;
using System.Reflection;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using BLL;

namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Writes one CDSL batch text file per bdp_id group in tblbentopool and returns a table
        /// with one row per file created (file_name, medcrt_name ".txt"). Returns null on any
        /// error, with the message left in loVelmera.gcErrormessage. The finally block always
        /// disposes and clears loVelmera.moDataadapter and loVelmera.gcConn, so the caller must
        /// reopen the connection before reusing loVelmera.
        /// </summary>
        public System.Data.DataTable cdslprincipalexport(string tcBackend, System.Data.DataTable tblbentopool, DateTime tdExecutiondate, int tnDirectexport, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loVelmera, int tnPrefixformat, int tnPhysicaltransfer, int tnEasiformat)
        {
            // Declared outside the try so the catch can close a file that was still open when an
            // error occurred.
            StreamWriter outputStream = null;
            try
            {
                string lcSql = string.Empty;
                lcSql = DataNavigations.gcCDSLPOOLEXPORT_QRY;

                // The rows of this query are not used as data. The fill gives ltblExportfiles its
                // columns, which must include file_name and medcrt_name, or the row assignments
                // below throw.
                loVelmera.moDataadapter = new OracleDataAdapter(lcSql, loVelmera.gcConn);
                System.Data.DataTable ltblExportfiles = new DataTable();
                loVelmera.moDataadapter.Fill(ltblExportfiles);

                // Sorting by bdp_id keeps each group contiguous, and the single pass below relies
                // on this when it compares each row's bdp_id with the previous one. ToTable
                // returns a sorted copy, so from here on tblbentopool no longer refers to the
                // caller's table.
                tblbentopool.DefaultView.Sort = "bdp_id , refno asc";
                tblbentopool = tblbentopool.DefaultView.ToTable();
                // An empty pool makes Rows[0] throw, so the method returns null through the catch
                // without writing any file.
                string tempBdpid = Convert.ToString(tblbentopool.Rows[0]["bdp_id"]);
                double totQty = 0;
                int SlipsInFile = 0;
                // Counts the rows of the first bdp_id group before anything is written, because
                // the header needs the slip count up front. With bdp_id values A, A, B the loop
                // stops at the third row, leaving SlipsInFile at 2.
                for (int i = 0; i <= tblbentopool.Rows.Count - 1; i++)
                {
                    if (tempBdpid != Convert.ToString(tblbentopool.Rows[i]["bdp_id"])) break;
                    SlipsInFile = SlipsInFile + 1;
                    if (Convert.ToString(tblbentopool.Rows[i]["tranqty/pct"]).Trim() != "P")
                    {
                        totQty = totQty + Convert.ToDouble(tblbentopool.Rows[i]["asettqty"]);
                    }
                    else
                    {
                        totQty = totQty + (Convert.ToDouble(tblbentopool.Rows[i]["asettqty"]) * Convert.ToDouble(tblbentopool.Rows[i]["trnscallot"]));
                    }
                }

                // Holds the same value as rowCount below. Both are totals for the whole pool, not
                // per file.
                int totslips = tblbentopool.Rows.Count;
                string payindate = string.Empty;
                System.Data.DataTable MyDt = new DataTable();
                string FileName = string.Empty;
                string NextfileNo = string.Empty;
                string lcFolder = string.Empty;
                System.Data.DataRow loNewRow = null;

                MyDt = new DataTable();
                lcSql = DataNavigations.gcCDSLPOOL_GET_NEXTFILE_NO_QRY;

                loVelmera.moDataadapter = new OracleDataAdapter(lcSql, loVelmera.gcConn);
                loVelmera.moDataadapter.Fill(MyDt);
                // Only the first row of the query is read. The number is padded to five digits, so
                // 42 becomes "00042"; longer values are kept whole.
                NextfileNo = Convert.ToString(Convert.ToInt32(MyDt.Rows[0]["nextfile_no"])).PadLeft(5, '0');
                //Prepare filepath and filename
                lcFolder = string.Empty;
                // Called with the path exactly as given, before the empty check. An empty or blank
                // tcFilepath then sends the files to the user's temp folder.
                loVelmera.Createdirectory(tcFilepath);
                if (tcFilepath.Trim() == "")
                {
                    lcFolder = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcFolder = tcFilepath.Trim();
                }
                FileName = string.Empty;
                // The name has no extension; ".txt" is recorded separately in medcrt_name.
                // tcDpcode must be at least 8 characters long, since characters 2 to 7 are taken:
                // "AB123456" gives "123456", so the file is "123456_ddMMyy_00042" inside lcFolder.
                FileName = lcFolder + @"\" + tcDpcode.Substring(2, 6) + @"_" + tdExecutiondate.ToString("ddMMyy") + @"_" + NextfileNo;
                try
                {
                    if (File.Exists(FileName))
                    {
                        File.Delete(FileName);
                    }
                }
                catch (Exception lex)
                {
                    // A failed delete only sets a warning. The StreamWriter below then opens the
                    // same path, which creates or overwrites the file, and throws if the file is
                    // still locked.
                    loVelmera.gcWarningmessage = "\nCannot Overwrite " + FileName + " might be in Use";
                }
                loNewRow = ltblExportfiles.NewRow();
                loNewRow["file_name"] = FileName;
                loNewRow["medcrt_name"] = ".txt";
                ltblExportfiles.Rows.Add(loNewRow);

                outputStream = new StreamWriter(FileName);
                // Six digits, so 3 slips give "000003".
                String SlipsTotalinFile = Convert.ToString(SlipsInFile).PadLeft(6, '0');

                int rowCount = tblbentopool.Rows.Count;
                int intrwcount = 0;
                // WriteLine ends the header with the writer's NewLine, which defaults to
                // Environment.NewLine; the other branch always writes CR LF. The header is the
                // six-character DP part, "010", the slip count, the file number and the yyyyMMdd
                // execution date.
                if (tnDirectexport == 0)
                {
                    outputStream.WriteLine(tcDpcode.Substring(2, 6) + "010" + SlipsTotalinFile + NextfileNo + tdExecutiondate.ToString("yyyyMMdd"));
                }
                else
                {
                    outputStream.Write(tcDpcode.Substring(2, 6) + "010" + SlipsTotalinFile + NextfileNo + tdExecutiondate.ToString("yyyyMMdd") + "\r\n");
                }

                // DPID and CLTID belong to the current group and are only used by the statistics
                // call when that group's file is closed.
                string DPID = Convert.ToString(tblbentopool.Rows[0]["user_defino"]);
                int CLTID = Convert.ToInt32(tblbentopool.Rows[0]["scheme_no"]);

                for (int j = 0; j <= tblbentopool.Rows.Count - 1; j++)
                {
                    string trans_date = string.Empty;
                    // A new bdp_id closes the file for the previous group. Closing before the
                    // statistics call flushes the writer, so the length and last write time read
                    // from disk cover the whole file.
                    if (tempBdpid != Convert.ToString(tblbentopool.Rows[j]["bdp_id"]))
                    {
                        outputStream?.Close();
                        // rowCount is the total for the whole pool, while intrwcount is the number
                        // of records written to this file only.
                        loVelmera.setUserImportFilesstat(tdExecutiondate, "DEMAT_ISSUE", FileName, tempBdpid, DPID, CLTID, rowCount, intrwcount, new FileInfo(FileName).Length, File.GetLastWriteTime(FileName));
                        intrwcount = 0;
                        totQty = 0;
                        SlipsInFile = 0;

                        tempBdpid = Convert.ToString(tblbentopool.Rows[j]["bdp_id"]);
                        DPID = Convert.ToString(tblbentopool.Rows[j]["user_defino"]);
                        CLTID = Convert.ToInt32(tblbentopool.Rows[j]["scheme_no"]);

                        // Recounts slips for the new group starting at the current row, in the
                        // same way as the count done for the first group.
                        for (int k = j; k <= tblbentopool.Rows.Count - 1; k++)
                        {
                            if (tempBdpid != Convert.ToString(tblbentopool.Rows[k]["bdp_id"])) break;
                            SlipsInFile = SlipsInFile + 1;
                            if (Convert.ToString(tblbentopool.Rows[k]["tranqty/pct"]).Trim() != "P")
                            {
                                totQty = totQty + Convert.ToDouble(tblbentopool.Rows[k]["asettqty"]);
                            }
                            else
                            {
                                totQty = totQty + (Convert.ToDouble(tblbentopool.Rows[k]["asettqty"]) * Convert.ToDouble(tblbentopool.Rows[k]["trnscallot"]));
                            }
                        }

                        // The same parameterless query is run again for each group, so each file
                        // name depends entirely on what that query returns at this point.
                        MyDt = new DataTable();
                        lcSql = DataNavigations.gcCDSLPOOL_GET_NEXTFILE_NO_QRY;

                        loVelmera.moDataadapter = new OracleDataAdapter(lcSql, loVelmera.gcConn);
                        loVelmera.moDataadapter.Fill(MyDt);
                        NextfileNo = Convert.ToString(Convert.ToInt32(MyDt.Rows[0]["nextfile_no"])).PadLeft(5, '0');
                        FileName = string.Empty;
                        FileName = lcFolder + @"\" + tcDpcode.Substring(2, 6) + @"_" + tdExecutiondate.ToString("ddMMyy") + @"_" + NextfileNo;
                        try
                        {
                            if (File.Exists(FileName))
                            {
                                File.Delete(FileName);
                            }
                        }
                        catch (Exception lex)
                        {
                            loVelmera.gcWarningmessage = "\nCannot Overwrite " + FileName + " might be in Use";
                        }

                        loNewRow = ltblExportfiles.NewRow();
                        loNewRow["file_name"] = FileName;
                        loNewRow["medcrt_name"] = ".txt";
                        ltblExportfiles.Rows.Add(loNewRow);

                        // Every record of the group goes into this writer until the next bdp_id
                        // change or the end of the pool.
                        outputStream = new StreamWriter(FileName);
                        SlipsTotalinFile = Convert.ToString(SlipsInFile).PadLeft(6, '0');
                        if (tnDirectexport == 0)
                        {
                            outputStream.WriteLine(tcDpcode.Substring(2, 6) + "010" + SlipsTotalinFile + NextfileNo + tdExecutiondate.ToString("yyyyMMdd"));
                        }
                        else
                        {
                            outputStream.Write(tcDpcode.Substring(2, 6) + "010" + SlipsTotalinFile + NextfileNo + tdExecutiondate.ToString("yyyyMMdd") + "\r\n");
                        }
                    }

                    // Thirteen spaces, which is what the record carries when tranqty/pct is
                    // neither P, C nor S.
                    string NameFlag = " ";
                    NameFlag = NameFlag.PadLeft(13, ' ');
                    string lcTranqtypct = Convert.ToString(tblbentopool.Rows[j]["tranqty/pct"]).Trim();
                    switch (lcTranqtypct)
                    {
                        case "P":
                            string regnid = Convert.ToString(tblbentopool.Rows[j]["cltregnid1"]) + Convert.ToString(tblbentopool.Rows[j]["cltregnid2"]) + Convert.ToString(tblbentopool.Rows[j]["cltregnid3"]);
                            string RunningNo = string.Empty;
                            // For refno values of 6 digits or more, the last 3 digits are taken,
                            // so 1234567 gives "567". Shorter values are zero-padded to 3 digits,
                            // so 7 gives "007".
                            if (Convert.ToInt32(tblbentopool.Rows[j]["refno"]).ToString().Trim().Length >= 6)
                            {
                                RunningNo = Convert.ToInt32(tblbentopool.Rows[j]["refno"]).ToString().Trim();
                                RunningNo = RunningNo.Substring(RunningNo.Length - 3); //get last 3 digits of running no
                            }
                            else
                            {
                                RunningNo = Convert.ToInt32(tblbentopool.Rows[j]["refno"]).ToString().Trim();
                                // PadLeft never shortens, so 4- or 5-digit refno values keep all
                                // their digits: 12345 stays "12345".
                                RunningNo = RunningNo.PadLeft(3, '0');
                            }
                            // gcFinancialyear must be at least 9 characters long. Characters 2-3
                            // and 7-8 are taken, and the three-character running number is
                            // appended after the three joined registration ids.
                            NameFlag = regnid + loVelmera.gcFinancialyear.Substring(2, 2) + loVelmera.gcFinancialyear.Substring(7, 2) + RunningNo;
                            break;
                        case "C":
                        case "S":
                            string lcCltregnid = Convert.ToString(tblbentopool.Rows[j]["cltregnid1"]) + Convert.ToString(tblbentopool.Rows[j]["cltregnid2"]) + Convert.ToString(tblbentopool.Rows[j]["cltregnid3"]);
                            // Unlike the P case, refno is appended with no padding or cutting, so
                            // 7 gives "7". A non-numeric or null refno makes Convert.ToInt32
                            // throw.
                            NameFlag = lcCltregnid + Convert.ToString(Convert.ToInt32(tblbentopool.Rows[j]["refno"])).Trim();
                            break;
                    }

                    string SqtyNsdl = string.Empty;
                    string SattQty = string.Empty;
                    // Trimmed like the switch above, so "P " with a trailing space also takes the
                    // allotment multiplier.
                    if (Convert.ToString(tblbentopool.Rows[j]["tranqty/pct"]).Trim() != "P")
                    {
                        // Convert.ToString on a double uses the current culture and the shortest
                        // form, so 100 gives "100", and 2.5 gives "2.5" or "2,5" depending on the
                        // culture.
                        SqtyNsdl = Convert.ToString(Convert.ToDouble(tblbentopool.Rows[j]["asettqty"]));
                    }
                    else
                    {
                        // Under P the quantity is asettqty times trnscallot, so 2.5 and 40 give
                        // "100".
                        SqtyNsdl = Convert.ToString(Convert.ToDouble(tblbentopool.Rows[j]["asettqty"]) * Convert.ToDouble(tblbentopool.Rows[j]["trnscallot"]));
                    }

                    string trans_ref = string.Empty;
                    if (tnPrefixformat == 0)
                    {
                        // The right padding to 16 is removed again by the Trim where trans_ref is
                        // written, so only the digits reach the file.
                        trans_ref = Convert.ToString(Convert.ToInt32(tblbentopool.Rows[j]["bdpacntno"])).PadRight(16, ' ');
                    }
                    else
                    {
                        // The account number is zero-padded to 12 digits, so prefix "X" and 345
                        // give "X000000000345".
                        trans_ref = Convert.ToString(tblbentopool.Rows[j]["prefix"]) + Convert.ToString(Convert.ToInt32(tblbentopool.Rows[j]["bdpacntno"])).PadLeft(12, '0');
                    }

                    // A null transdate converts to an empty string, so it also falls back to
                    // current_date.
                    trans_date = !string.IsNullOrEmpty(Convert.ToString(tblbentopool.Rows[j]["transdate"])) ? Convert.ToString(tblbentopool.Rows[j]["transdate"]) : Convert.ToString(tblbentopool.Rows[j]["current_date"]);
                    trans_date = trans_date.PadRight(8, ' ');
                    DataTable MyDt1 = new DataTable();
                    lcSql = string.Empty;
                    // Run once for every pool row. Only settlemnt_type from the first result row
                    // is used, and an empty result makes Rows[0] throw.
                    lcSql = DataNavigations.gcCDSLACCOUNTLEVEL_GET_DETAILS;

                    loVelmera.moDataadapter = new OracleDataAdapter(lcSql, loVelmera.gcConn);
                    loVelmera.moDataadapter.Fill(MyDt1);
                    if (tnPrefixformat == 0)
                    {
                        // The shorter record is a fixed order of literals and fields: the
                        // settlement type, the row's user_defino and scheme_no, the date,
                        // NameFlag, the transaction code, dpmstrcode, the quantity, the ISIN,
                        // trans_ref and the execution date.
                        outputStream.WriteLine("2" + Convert.ToString(MyDt1.Rows[0]["settlemnt_type"]).Trim() + "IN" + Convert.ToString(tblbentopool.Rows[j]["user_defino"]) + "1301"
                            + Convert.ToString(tblbentopool.Rows[j]["scheme_no"]) + "O" + trans_date.Trim() + NameFlag + "AC" + Convert.ToString(tblbentopool.Rows[j]["trn_typecode"]).Trim() + "CDSL"
                            + Convert.ToString(tblbentopool.Rows[j]["dpmstrcode"]) + "2301" + "       CDSL" + SqtyNsdl + "INF" + Convert.ToString(tblbentopool.Rows[j]["isin"]) + "IND"
                            + trans_ref.Trim() + tdExecutiondate.ToString("yyyyMMdd") + "  LD");
                    }
                    else
                    {
                        // This longer record carries everything in the shorter form plus trailing
                        // fields. gcUserid is cut to at most 12 characters. SattQty is always
                        // empty here. Like the shorter form, each record ends its own line.
                        outputStream.WriteLine("2" + Convert.ToString(MyDt1.Rows[0]["settlemnt_type"]).Trim() + "IN" + Convert.ToString(tblbentopool.Rows[j]["user_defino"]) + "1301"
                             + Convert.ToString(tblbentopool.Rows[j]["scheme_no"]) + "O" + trans_date.Trim() + NameFlag + "AC" + Convert.ToString(tblbentopool.Rows[j]["trn_typecode"]).Trim() + "CDSL"
                             + Convert.ToString(tblbentopool.Rows[j]["dpmstrcode"]) + "2301" + "       CDSL" + SqtyNsdl + "INF" + Convert.ToString(tblbentopool.Rows[j]["isin"]) + "IND"
                             + trans_ref.Trim() + tdExecutiondate.ToString("yyyyMMdd") + "  LD" + trans_ref.Trim() + (loVelmera.gcUserid.Trim().Length >= 12 ? loVelmera.gcUserid.Trim().Substring(0, 12) : loVelmera.gcUserid.Trim()) + "IN" + SattQty + Convert.ToString(tblbentopool.Rows[j]["userfield4"]).Trim() + Convert.ToString(tblbentopool.Rows[j]["transdate"]).Trim() + Convert.ToString(tblbentopool.Rows[j]["user_defcltname"]).Trim() + Convert.ToString(tblbentopool.Rows[j]["user_defpan"]).Trim());
                    }
                    // Disposed on each pass, since a new table is filled for every row.
                    MyDt1?.Dispose();
                    MyDt1 = null;
                    // Counts the records in the current file; it is reset when a new group starts.
                    intrwcount = intrwcount + 1;
                }

                // Closes the last group's file, which the loop never closes itself.
                if (outputStream != null) outputStream.Close();
                // totslips takes the place of rowCount here; both hold the pool's full row count.
                loVelmera.setUserImportFilesstat(tdExecutiondate, "DEMAT_ISSUE", FileName, tempBdpid, DPID, CLTID, totslips, intrwcount, new FileInfo(FileName).Length, File.GetLastWriteTime(FileName));
                loVelmera.gcErrormessage = "NORMAL_END";
                loVelmera.gcErrormessage = "NORMAL_END";
                outputStream?.Dispose();
                outputStream = null;
                lcSql = null;
                // Disposes the sorted copy made above, not the table the caller passed in.
                tblbentopool?.Dispose();
                tblbentopool = null;
                MyDt?.Dispose();
                MyDt = null;

                // The finally block still runs after this return.
                return ltblExportfiles;
            }
            catch (Exception lex)
            {
                int linenum = 0;
                // Tries to pull a line number from the stack trace: the digits after the first
                // ":line " marker.
                if (System.Text.RegularExpressions.Regex.IsMatch(lex.StackTrace, @":\w*\s\d+"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(lex.StackTrace, @":\w*\s\d+").Index > 0)
                        Int32.TryParse(new string(lex.StackTrace.Substring(lex.StackTrace.IndexOf(@":line ", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out linenum);
                }
                // The message reads "Error No.  -  " followed by the exception message, then a new
                // line, the method name and the parsed line number, which stays 0 when none is
                // found.
                loVelmera.gcErrormessage = "Error No." + "  -  " + lex.Message + Environment.NewLine +
                    "Error in Method - " + MethodBase.GetCurrentMethod().Name + " - Line No: " + linenum.ToString();
                // The log entry carries the stack trace together with the firm number and user id
                // held by loVelmera.
                loVelmera.WriteToErrorLog("CDSPOOLEXPORT", lex.StackTrace, loVelmera.gcErrormessage, loVelmera.gcFirmnumber, loVelmera.gcUserid);
                if (outputStream != null) outputStream.Close();
                // Only closed here, and only if it is open. The finally block disposes it in both
                // outcomes.
                if (loVelmera.gcConn.State == ConnectionState.Open) loVelmera.gcConn.Close();
                return null;
            }
            finally
            {
                // If a disposal here throws, that exception replaces the method's result,
                // including the null returned from the catch.
                loVelmera.moDataadapter.Dispose();
                loVelmera.moDataadapter = null;
                loVelmera.gcConn.Dispose();
                loVelmera.gcConn = null;
            }
        }
    }
}
