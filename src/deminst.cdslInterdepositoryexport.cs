/*
 * Writes one text export file from the rows of tblPoatonbfcben and returns a DataTable that lists
 * the file written. It shapes the returned table from one looked-up query, sorts the input rows,
 * counts them and totals a quantity column, then reads a number from a second query and uses it as
 * a five-digit slip number. The file name and the header line are built from characters 2–7 of
 * tcDpcode, the execution date and that slip number. One detail record per row follows, and its
 * prefix and folio part depend on the row's transfer type and instruction type. On success it
 * stores a looked-up text in loLdcommon.gcErrormessage and returns the table; on any exception it
 * logs, closes the writer and any open connection, and returns null.
 */
using System;
using App.Support;
using System.Linq;

namespace dematInstructions
{
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns the filled table plus one added row naming the file, or null on failure, with
        /// details left in loLdcommon.gcErrormessage. tnDirectexport 0 ends every line with
        /// WriteLine, and any other value uses Write with a looked-up terminator. tnPrefixformat
        /// chooses the control-value format and the record layout, and tnPhysicaltransfer equal to
        /// 1 picks one of two looked-up markers in the extended layout.
        /// </summary>
        public System.Data.DataTable cdslInterdepositoryexport(string tcBackend, System.Data.DataTable tblPoatonbfcben, System.DateTime tdExecutiondate, int tnDirectexport, string tcTransfercriteria, string tcFilepath, string tcDpcode, Ldcommon.ldclasslibrary loLdcommon, int tnPrefixformat, string tcTransferreasoncode, string tcTransferreason, int tnPhysicaltransfer)
        {
            // The columns come from the query filled below, so the caller receives that query's
            // rows plus the row added for the file.
            System.Data.DataTable loCdsldataexported = new System.Data.DataTable();
            // Declared outside the try so that both the success path and the catch block can close
            // it.
            System.IO.StreamWriter loStreamwriter = null;

            try
            {
                string lcQuery;
                string lcFolioNumber = string.Empty;
                lcQuery = StringResources.StringLookup.Get(82772);
                // Each query replaces moDataadapter on the shared loLdcommon object, so after this
                // method returns it holds the adapter of the last query run.
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loCdsldataexported);
                // Setting the sort changes the DefaultView of the caller's table. ToTable then
                // copies the rows, in sorted order, into a new table that only this method uses,
                // so both loops below follow that order.
                tblPoatonbfcben.DefaultView.Sort = StringResources.StringLookup.Get(85157);
                tblPoatonbfcben = tblPoatonbfcben.DefaultView.ToTable();
                double lnTotalquantity = 0;
                int lnTotalcount = 0;
                for (int n = 0; n <= (tblPoatonbfcben.Rows.Count - 1); n++)
                {
                    lnTotalcount = lnTotalcount + 1;
                    lnTotalquantity = lnTotalquantity + Convert.ToDouble(tblPoatonbfcben.Rows[n][StringResources.StringLookup.Get(83217)]);
                }
                System.Data.DataTable loDataTable;
                string lcSlipnumber;
                lcQuery = StringResources.StringLookup.Get(83605);
                loDataTable = new System.Data.DataTable();
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(lcQuery, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loDataTable);
                // Only the first row is read, so the query must return at least one row; otherwise
                // indexing throws and the method returns null. The value is converted to an
                // integer and zero-padded to five characters, so 42 gives "00042", while 123456
                // stays six characters long.
                lcSlipnumber = Convert.ToString(Convert.ToInt32(loDataTable.Rows[0][StringResources.StringLookup.Get(83739)])).PadLeft(5, '0');
                string lcFilepath;
                lcFilepath = string.Empty;
                loLdcommon.Createdirectory(tcFilepath);
                // A blank or whitespace-only path falls back to the system temp folder. A null
                // path throws at Trim and ends in the catch block.
                if (tcFilepath.Trim() == string.Empty)
                {
                    lcFilepath = System.IO.Path.GetTempPath();
                }
                else
                {
                    lcFilepath = tcFilepath.Trim();
                }
                string lcFile;
                lcFile = string.Empty;
                // The folder path and a looked-up string are joined by plain concatenation, so any
                // separator must come from one of them. tcDpcode needs at least eight characters
                // for Substring(2, 6). With a ten-character code, the characters at positions 2 to
                // 7 are used.
                lcFile = lcFilepath + StringResources.StringLookup.Get(85307) + tcDpcode.Substring(2, 6) + StringResources.StringLookup.Get(83767) + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)) + StringResources.StringLookup.Get(83767) + lcSlipnumber;            
                // An existing file is removed first. If deletion throws, only a warning is stored
                // and the method goes on, leaving the StreamWriter constructor to open the same
                // path.
                try
                {
                    if (System.IO.File.Exists(lcFile))
                    {
                        System.IO.File.Delete(lcFile);
                    }
                }
                catch (Exception)
                {
                    loLdcommon.gcWarningmessage = StringResources.StringLookup.Get(83139) + lcFile + StringResources.StringLookup.Get(7803);
                }

                System.Data.DataRow loDatarow;
                // The row stores the full file path in one column and a looked-up value in
                // another. It is added before anything is written, so it appears in the table that
                // a successful call returns.
                loDatarow = loCdsldataexported.NewRow();
                loDatarow[StringResources.StringLookup.Get(82360)] = lcFile;
                loDatarow[StringResources.StringLookup.Get(82388)] = StringResources.StringLookup.Get(7803);
                loCdsldataexported.Rows.Add(loDatarow);
                // StreamWriter(string) creates the file, or truncates it if it exists, and writes
                // UTF-8 text.
                loStreamwriter = new System.IO.StreamWriter(lcFile);
                string lcValue;
                // The row count is zero-padded to six digits, so 3 rows give "000003".
                lcValue = Convert.ToString(lnTotalcount).PadLeft(6, '0');
                // The header and the detail records share the same ending rule. WriteLine adds
                // Environment.NewLine, and the direct-export path adds a looked-up terminator
                // instead.
                if (tnDirectexport == 0)
                {
                    loStreamwriter.WriteLine(tcDpcode.Substring(2, 6) + StringResources.StringLookup.Get(83787) + lcValue + lcSlipnumber + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)));
                }
                else
                {
                    loStreamwriter.Write(tcDpcode.Substring(2, 6) + StringResources.StringLookup.Get(83787) + lcValue + lcSlipnumber + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)) + StringResources.StringLookup.Get(83800));
                }
                // lcTxnpref and lcTotalfolio are reset to looked-up defaults on each pass.
                // lcFolioNumber is declared before the loop, so when a row's transfer type matches
                // none of the three branches, it keeps the previous row's value.
                for (int i = 0; i <= (tblPoatonbfcben.Rows.Count - 1); i++)
                {
                    string lcTxnpref;
                    string lcTotalfolio;
                    string lcTotalcount;
                    lcTxnpref = StringResources.StringLookup.Get(83334);
                    lcTotalfolio = StringResources.StringLookup.Get(7803).PadLeft(13, ' ');
                    string lcTransfertype = Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83803)]).Trim();
                    string lcInstructiontype;
                    // The transfer type is trimmed before it is compared, so padded values still
                    // match. The instruction type read inside each branch is not trimmed and must
                    // equal the looked-up value exactly.
                    if (lcTransfertype == StringResources.StringLookup.Get(83824))
                    {
                        lcInstructiontype = Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83832)]);
                        // Two instruction values map to the same prefix, and any value not listed
                        // falls through to a default prefix for this transfer type.
                        if (lcInstructiontype == StringResources.StringLookup.Get(83892))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83907);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83897))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83907);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83859))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83920);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83864))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83925);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83869))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83930);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83902))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83935);
                        }
                        else
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83948);
                        }

                        lcTotalcount = string.Empty;
                        // When the value has six or more digits, its last three digits are kept,
                        // so 1234567 gives "567". Shorter values are zero-padded to three digits
                        // instead, so 7 gives "007".
                        if (Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)]).ToString().Trim().Length >= 6)
                        {
                            lcTotalcount = Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)]).ToString().Trim();
                            lcTotalcount = lcTotalcount.Substring(lcTotalcount.Length - 3);
                            // gcFinancialyear needs at least nine characters. The folio is its
                            // characters at indexes 2–3 and 7–8 followed by the three digits,
                            // seven characters in all.
                            lcFolioNumber = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcTotalcount;
                        }
                        else
                        {
                            lcTotalcount = Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)]).ToString().Trim();
                            lcTotalcount = lcTotalcount.PadLeft(3,'0');
                            lcFolioNumber = loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcTotalcount;
                        }

                        // lcTotalfolio is the chosen prefix followed by the same seven characters
                        // held in lcFolioNumber.
                        lcTotalfolio = lcTxnpref + loLdcommon.gcFinancialyear.Substring(2, 2) + loLdcommon.gcFinancialyear.Substring(7, 2) + lcTotalcount;
                    }
                    else if (lcTransfertype == StringResources.StringLookup.Get(83265))
                    {
                        lcInstructiontype = Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83832)]);
                        if (lcInstructiontype == StringResources.StringLookup.Get(83976) || lcInstructiontype == StringResources.StringLookup.Get(83981))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83991);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83986))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(84004);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83859))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83920);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83864))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83925);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83869))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83930);
                        }
                        else
                        {
                            lcTxnpref = StringResources.StringLookup.Get(84017);
                        }
                        lcFolioNumber = Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)])).Trim();
                        lcTotalfolio = lcTxnpref + Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)])).Trim();
                    }
                    else if (lcTransfertype == StringResources.StringLookup.Get(83827))
                    {
                        lcInstructiontype = Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83832)]);
                        if (lcInstructiontype == StringResources.StringLookup.Get(83976) || lcInstructiontype == StringResources.StringLookup.Get(83981))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(84030);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83986))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(84043);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83859))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83920);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83864))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83925);
                        }
                        else if (lcInstructiontype == StringResources.StringLookup.Get(83869))
                        {
                            lcTxnpref = StringResources.StringLookup.Get(83930);
                        }
                        else
                        {
                            lcTxnpref = StringResources.StringLookup.Get(84056);
                        }
                            
                        lcFolioNumber = Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)])).Trim();                            
                        lcTotalfolio = lcTxnpref + Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)])).Trim();
                    }

                    string lcBalqty = string.Empty;
                    // The quantity is formatted with a looked-up format string under the current
                    // culture, so the decimal separator follows the machine's settings.
                    lcBalqty = string.Format(StringResources.StringLookup.Get(84069), Convert.ToDouble(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83217)]));

                    string lcControltype;
                    lcControltype = string.Empty;
                    // With format 0, the integer column is right-padded with spaces to 16
                    // characters. Otherwise another column's text is followed by the integer
                    // zero-padded to 12, so 345 gives "000000000345". Every record trims
                    // lcControltype, so the spaces added by format 0 do not reach the file.
                    if (tnPrefixformat == 0)
                    {
                        lcControltype = Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(80870)])).PadRight(16,' ');
                    }
                    else
                    {
                        lcControltype = Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(7837)]) + Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(80870)])).PadLeft(12,'0');
                    }

                    string lcSeqnum;
                    lcSeqnum = Convert.ToString(Convert.ToInt32(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83961)])).PadLeft(7,'0');
                    // There are three record layouts: format 0 with WriteLine, format 0 with Write
                    // and a looked-up terminator, and any other format, which always uses Write
                    // whatever tnDirectexport holds.
                    if (tnPrefixformat == 0)
                    {
                        if (tnDirectexport == 0)
                        {
                            loStreamwriter.WriteLine(StringResources.StringLookup.Get(85314) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(84138)]).Trim() + StringResources.StringLookup.Get(84155) + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)) + StringResources.StringLookup.Get(84176) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68699)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68676)]).Trim() + StringResources.StringLookup.Get(85345) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(38063)]) + StringResources.StringLookup.Get(84288) + lcBalqty + StringResources.StringLookup.Get(85376) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83300)]).Trim() + StringResources.StringLookup.Get(85449) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83319)]).Trim() + StringResources.StringLookup.Get(85476) + lcTxnpref + lcFolioNumber + StringResources.StringLookup.Get(85505) + lcControltype.Trim() + StringResources.StringLookup.Get(85532) + lcTotalfolio.Trim() + StringResources.StringLookup.Get(85567));
                        }
                        else
                        {
                            loStreamwriter.Write(StringResources.StringLookup.Get(85314) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(84138)]).Trim() + StringResources.StringLookup.Get(84155) + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)) + StringResources.StringLookup.Get(84176) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68699)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68676)]).Trim() + StringResources.StringLookup.Get(85345) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(38063)]) + StringResources.StringLookup.Get(84288) + lcBalqty + StringResources.StringLookup.Get(85376) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83300)]).Trim() + StringResources.StringLookup.Get(85449) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83319)]).Trim() + StringResources.StringLookup.Get(85476) + lcTxnpref + lcFolioNumber + StringResources.StringLookup.Get(85505) + lcControltype.Trim() + StringResources.StringLookup.Get(85532) + lcTotalfolio.Trim() + StringResources.StringLookup.Get(85614));
                        }
                    }
                    else
                    {
                        // This layout also appends the reason code, a marker chosen by
                        // tnPhysicaltransfer, the control value a second time and the user id. The
                        // trimmed user id is cut to its first 12 characters, so a 15-character id
                        // loses its last three.
                        loStreamwriter.Write(StringResources.StringLookup.Get(85314) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(84138)]).Trim() + StringResources.StringLookup.Get(84155) + tdExecutiondate.ToString(StringResources.StringLookup.Get(83770)) + StringResources.StringLookup.Get(84176) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68699)]).Trim() + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(68676)]).Trim() + StringResources.StringLookup.Get(85345) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(38063)]) + StringResources.StringLookup.Get(84288) + lcBalqty + StringResources.StringLookup.Get(85376) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83300)]).Trim() + StringResources.StringLookup.Get(85449) + Convert.ToString(tblPoatonbfcben.Rows[i][StringResources.StringLookup.Get(83319)]).Trim() + StringResources.StringLookup.Get(85476) + lcTxnpref + lcFolioNumber + StringResources.StringLookup.Get(85505) + lcControltype.Trim() + StringResources.StringLookup.Get(85532) + lcTotalfolio.Trim() + StringResources.StringLookup.Get(85663) + tcTransferreasoncode + StringResources.StringLookup.Get(85698) + (tnPhysicaltransfer == 1 ? StringResources.StringLookup.Get(83265) : StringResources.StringLookup.Get(29126)) + StringResources.StringLookup.Get(84784) + lcControltype.Trim() + StringResources.StringLookup.Get(84839) + (loLdcommon.gcUserid.Trim().Length >= 12 ? loLdcommon.gcUserid.Trim().Substring(0, 12) : loLdcommon.gcUserid.Trim()) + StringResources.StringLookup.Get(84870));
                    }
                }

                // Closing flushes the buffered text to disk; until then the file may be missing
                // its final records.
                if (loStreamwriter != null)
                {
                    loStreamwriter.Close();
                }

                // gcErrormessage is set on success as well, so callers read this field after
                // either outcome and tell them apart by the returned value.
                loLdcommon.gcErrormessage = StringResources.StringLookup.Get(83373);
                return loCdsldataexported;
            }
            catch (Exception loEx)
            {
                // lnLineNumber stays 0 unless the stack trace matches the looked-up pattern at a
                // position after its start and the text after the marker begins with digits.
                int lnLineNumber = 0;

                if (System.Text.RegularExpressions.Regex.IsMatch(loEx.StackTrace, StringResources.StringLookup.Get(48872)))
                {
                    if (System.Text.RegularExpressions.Regex.Match(loEx.StackTrace, StringResources.StringLookup.Get(48872)).Index > 0)
                    {
                        // Only the digits right after the marker plus 6 characters are taken.
                        Int32.TryParse(new string(loEx.StackTrace.Substring(loEx.StackTrace.IndexOf(StringResources.StringLookup.Get(48883), 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnLineNumber);
                    }
                }
                // The message combines a looked-up prefix, the exception text, a newline, this
                // method's name obtained through reflection, and the extracted line number.
                loLdcommon.gcErrormessage = StringResources.StringLookup.Get(48896) + loEx.Message + Environment.NewLine + StringResources.StringLookup.Get(48943) + System.Reflection.MethodBase.GetCurrentMethod().Name + StringResources.StringLookup.Get(48962) + lnLineNumber.ToString();
                // The entry is logged with the firm number and user id held on the shared
                // loLdcommon object.
                loLdcommon.WriteToErrorLog(StringResources.StringLookup.Get(85731), loEx.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");
                if (loStreamwriter != null)
                {
                    loStreamwriter.Close();
                }

                // DbDataAdapter.Fill closes a connection it opened itself. This step therefore
                // closes the shared connection when it was already open on entry, or was left open
                // when the exception occurred.
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // Null is the only failure signal, so callers must check for it before reading
                // rows.
                return null;
            }
        }
    }
}
