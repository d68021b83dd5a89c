/*
 * Exports demat instructions by validating an optional signing certificate, reading instruction
 * rows from an XML file in the export directory, and passing them to one of several
 * depository-specific routines. The routine is chosen by depository, transfer criteria,
 * instruction type and the direct-export flag. The table it returns lists the generated files, and
 * when a certificate subject is given each file gets a detached signature whose path is written
 * back into that table. When freezing is requested, two identifiers per input row are written to
 * the database through one array-bound statement inside a transaction. Every exit closes the
 * shared connection held by loLdcommon, and failures return null with the reason left in its error
 * message field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Oracle.ManagedDataAccess.Client;
using System.Reflection;
using App.Support;

namespace dematInstructions
{
    public partial class deminst
    {
        /// ---------------------   Public Method   ---------------------
        /// This method is the main entry point for exporting demat instructions.
        /// It handles:
        /// 1. Certificate validation for digital signatures (Chilkat library)
        /// 2. Export directory creation
        /// 3. XML data loading from Bentopool
        /// 4. Depository-specific export generation
        /// 5. Record locking to prevent duplicate processing
        /// 6. Digital signing of generated files

        public DataTable Export(string tcBackend, string tcCertificatesubject, string tcDpcode, int tnDirectexport, int tnDatasessionid, string tcFilepath, string tcBentopoolXmlfile, DateTime tdExecutiondate,
            int tnEdpmversion, Ldcommon.ldclasslibrary loLdcommon, int tnSpeedeexport, LdAddon.ldclasslibrary loLdAddon, int tnPrefixformat, string tcTransferreasoncode, string tcTransferreason,
            int tnPhysicaltransfer, string tcDepository, string tcTransfercriteria, string tcInstructiontype, int tnFreezerecords)
        {
            DataTable loDt = new DataTable();   // Holds XML data from Bentopool
            // The command is disposed when the method ends; only the freeze step uses it, setting
            // its text, transaction and parameters there.
            using var loCommand = loLdcommon.gcConn.CreateCommand();
            // Stays null unless freezing starts, which lets the catch block tell whether there is
            // anything to roll back.
            OracleTransaction loOratra = null;

            try
            {
                // Certificate validation (if signing required)
                if (!String.IsNullOrEmpty(tcCertificatesubject))
                {
                    #region Validate the certificates 
                    // Each validation failure sets the error message, closes the connection and
                    // returns null, so callers must check for null before using the result.
                    if (!new Chilkat.Crypt2().UnlockComponent(loLdcommon.gcChilkatkey))
                    {
                        loLdcommon.gcErrormessage = StringLookup.GetString(81521);
                        if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                        return null;
                    }

                    Chilkat.Cert loCert = new Chilkat.Cert();
                    if (loCert.LoadByCommonName(tcCertificatesubject) != true)
                    {
                        loLdcommon.gcErrormessage = StringLookup.GetString(81586) + tcCertificatesubject;
                        if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                        return null;
                    }

                    if (loCert.Expired)
                    {
                        loLdcommon.gcErrormessage = StringLookup.GetString(81647);
                        if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                        return null;
                    }

                    DateTime loDttocheck = Convert.ToDateTime(loCert.GetValidToDt());
                    // Expiry within 60 days is only a warning and the export continues; a
                    // certificate valid for 45 more days triggers it, one valid for 90 more days
                    // does not.
                    if (loDttocheck.AddDays(-60) <= DateTime.Now)
                    {
                        loLdcommon.gcWarningmessage = StringLookup.GetString(81722) + loDttocheck.ToString(StringLookup.GetString(5551));
                    }
                    #endregion
                }

                // Create the export directory
                loLdcommon.Createdirectory(tcFilepath);

                // Determine the export directory
                string lcDirectory = String.Empty;
                // A blank or whitespace path falls back to the system temp folder, which ends with
                // a separator; a custom path is trimmed and used as given, and the XML file name
                // is appended directly, so it also needs a trailing separator.
                if (tcFilepath.Trim() == "")
                {
                    // Use temp directory if no custom path provided
                    lcDirectory = Path.GetTempPath();
                }
                else
                {
                    lcDirectory = tcFilepath.Trim();
                }

                // Load XML data from Bentopool
                loDt.ReadXml(lcDirectory + tcBentopoolXmlfile);

                // Validate XML has data
                if (loDt.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = StringLookup.GetString(81831);
                    if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                    return null;
                }

                // Validate each row
                for (var liRow = 0; liRow <= loDt.Rows.Count - 1; liRow++)
                {
                    // One row with zero in this column rejects the whole batch before any file is
                    // written; a missing or null value makes the conversion throw, which is
                    // reported through the catch block.
                    if (Convert.ToInt32(loDt.Rows[liRow][StringLookup.GetString(80870)]) == 0)
                    {
                        loLdcommon.gcErrormessage = StringLookup.GetString(81940);
                        if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                        return null;
                    }
                }

                // Depository-specific export generation
                // Route to the correct export method based on depository and parameters
                DataTable loDtNative = null;

                // Always true here, because an empty table has already returned above.
                if (loDt.Rows.Count > 0)
                {
                    #region Generate export based on the depository,format,physical transfer  
                    // The two depository tests are separate ifs, not else-if; if neither matches,
                    // or this one matches but neither direct nor speede export is 1, loDtNative
                    // stays null and nothing is signed, though freezing still runs.
                    if (tcDepository.Trim() == StringLookup.GetString(1145))
                    {
                        // ICICI depository
                        if (tnDirectexport == 1 || tnSpeedeexport == 1)
                        {
                            loDtNative = Iciciexport(tcBackend, loDt, tdExecutiondate, tnDirectexport, tcTransfercriteria, tcFilepath, tcDpcode,
                                tnEdpmversion, loLdcommon, loLdAddon, tnPrefixformat, tcTransferreasoncode, tcTransferreason, tnPhysicaltransfer);
                        }
                    }

                    if (tcDepository.Trim() == StringLookup.GetString(1277))
                    {
                        // CDSL depository
                        if (tcTransfercriteria.Trim() == StringLookup.GetString(73550))
                        {
                            // Under the matched transfer criteria, the instruction type picks the
                            // intra- or inter-depository family and the direct-export flag then
                            // picks the file export or the internal-DP variant; any other criteria
                            // goes to the pledge export.
                            if (tcInstructiontype.Trim() == StringLookup.GetString(73591))
                            {
                                if (tnDirectexport == 1)
                                {
                                    loDtNative = cdslexport(tcBackend, loDt, tdExecutiondate, tnDirectexport, tcTransfercriteria, tcFilepath, tcDpcode,
                                        loLdcommon, tnPrefixformat, tcTransferreasoncode, tcTransferreason, tnPhysicaltransfer);
                                }
                                else // Internal DP transfer
                                {
                                    loDtNative = cdslinternaldpexport(tcBackend, loDt, tdExecutiondate, tnDirectexport, tcTransfercriteria,
                                        tcFilepath, tcDpcode, loLdcommon);
                                }
                            }
                            else
                            {
                                if (tnDirectexport == 1) // Interdepository
                                {
                                    loDtNative = cdslInterdepositoryexport(tcBackend, loDt, tdExecutiondate, tnDirectexport, tcTransfercriteria,
                                        tcFilepath, tcDpcode, loLdcommon, tnPrefixformat, tcTransferreasoncode, tcTransferreason, tnPhysicaltransfer);
                                }
                                else
                                {
                                    loDtNative = cdslInterinternaldpexport(tcBackend, loDt, tdExecutiondate, tnDirectexport,
                                        tcTransfercriteria, tcFilepath, tcDpcode, loLdcommon);
                                }
                            }
                        }
                        else
                        {
                            // Pledge route
                            loDtNative = cdslpledge(tcBackend, loDt, tdExecutiondate, tcFilepath, tcDpcode, loLdcommon, tnDirectexport, loLdAddon);
                        }
                    }
                    #endregion
                }

                // Lock records to prevent duplicate processing
                if (tnFreezerecords == 1)
                {
                    loCommand.CommandType = CommandType.Text;
                    // Freezing runs whether or not an export table was produced.
                    loOratra = loLdcommon.gcConn.BeginTransaction();
                    loCommand.Transaction = loOratra;

                    List<Int64> laColumn = new List<Int64>();
                    List<Int64> laColumn2 = new List<Int64>();

                    // Collect the record identifiers
                    for (var liRow = 0; liRow <= loDt.Rows.Count - 1; liRow++)
                    {
                        // Both lists are filled in row order, so the nth value of each forms the
                        // pair used by the nth execution of the statement.
                        laColumn.Add(Convert.ToInt64(loDt.Rows[liRow][StringLookup.GetString(81477)]));
                        laColumn2.Add(Convert.ToInt64(loDt.Rows[liRow][StringLookup.GetString(81502)]));
                    }

                    if (laColumn.Count != 0)
                    {
                        loCommand.CommandText = StringLookup.GetString(82009);
                        // The firm number is concatenated into the statement text rather than
                        // bound, so it is the same for every array execution.
                        loCommand.CommandText += StringLookup.GetString(82092) + loLdcommon.gcFirmnumber + StringLookup.GetString(388);
                        loCommand.CommandText += StringLookup.GetString(82163);
                        loCommand.CommandText += StringLookup.GetString(82254);

                        loCommand.CommandType = CommandType.Text;
                        // Binding by name matches parameters to placeholders by their names, not
                        // by the order they are added.
                        loCommand.BindByName = true;
                        // Array binding runs the statement once per element: with three rows,
                        // ArrayBindCount is 3 and it executes three times with (a1,b1), (a2,b2)
                        // and (a3,b3) in one round trip.
                        loCommand.ArrayBindCount = Enumerable.Count(laColumn);

                        // Bind array parameters
                        OracleParameter loOracleParameter = new OracleParameter(StringLookup.GetString(82343), OracleDbType.Int64);
                        OracleParameter loOracleParameter2 = new OracleParameter(StringLookup.GetString(29469), OracleDbType.Int64);
                        loOracleParameter.Value = laColumn.ToArray();
                        loOracleParameter2.Value = laColumn2.ToArray();
                        loCommand.Parameters.Add(loOracleParameter);
                        loCommand.Parameters.Add(loOracleParameter2);

                        loCommand.ExecuteNonQuery();
                        // Commit happens before signing, so a later signing error cannot undo the
                        // freeze.
                        loOratra.Commit();
                    }
                }

                // Digital signature application
                if (loDtNative != null)
                {
                    Chilkat.Crypt2 loCrypt = new Chilkat.Crypt2();
                    // These results are not tested; when a subject is given, the same unlock and
                    // load already succeeded at the start.
                    bool laUnlockStatus = loCrypt.UnlockComponent(loLdcommon.gcChilkatkey);
                    Chilkat.Cert loCert = new Chilkat.Cert();
                    bool laUnlockStatus1 = loCert.LoadByCommonName(tcCertificatesubject);

                    for (var liRow = 0; liRow <= loDtNative.Rows.Count - 1; liRow++)
                    {
                        // With no certificate subject the loop does nothing, and every row stays
                        // unsigned.
                        if (!String.IsNullOrEmpty(tcCertificatesubject))
                        {
                            loCrypt.SetSigningCert(loCert);
                            // The first argument is the exported file to sign and the second is
                            // the output path, which is the file's trimmed path plus a fixed
                            // suffix, so the signature sits beside the file.
                            var ln_Success = loCrypt.CreateDetachedSignature(
                                Convert.ToString(loDtNative.Rows[liRow][StringLookup.GetString(82360)]).Trim(),
                                Convert.ToString(loDtNative.Rows[liRow][StringLookup.GetString(82360)]).Trim() + StringLookup.GetString(82379));

                            // Only on success is the signature path recorded, so a failed
                            // signature leaves that column as the export routine set it.
                            if (ln_Success == true)
                            {
                                loDtNative.Rows[liRow][StringLookup.GetString(82388)] = Convert.ToString(loDtNative.Rows[liRow][StringLookup.GetString(82360)]).Trim() + StringLookup.GetString(82379);
                            }
                        }
                    }
                }

                // A null loDtNative is returned as is when no export branch ran.
                if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                return loDtNative;
            }
            catch (Exception loEx)
            {
                // Extract line number from stack trace
                int lnLineno = 0;
                if (Regex.IsMatch(loEx.StackTrace, StringLookup.GetString(48872)))
                {
                    // An index above zero requires the marker to appear somewhere after the very
                    // start of the trace.
                    if (Regex.Match(loEx.StackTrace, StringLookup.GetString(48872)).Index > 0)
                    {
                        // Takes the digits that follow the marker plus six characters; it stays 0
                        // when none follow.
                        Int32.TryParse(new string(loEx.StackTrace.Substring((loEx.StackTrace.IndexOf(StringLookup.GetString(48883), 0) + 6)).TakeWhile(char.IsDigit).ToArray()), out lnLineno);
                    }
                }

                // The message combines the exception text, the current method name and the parsed
                // line number, which is 0 when none was found.
                loLdcommon.gcErrormessage = StringLookup.GetString(48896) + loEx.Message + Environment.NewLine + StringLookup.GetString(48943) + MethodInfo.GetCurrentMethod().Name + StringLookup.GetString(48962) + lnLineno.ToString();
                // After logging, the rollback runs only if a transaction was begun and is still
                // live; after Commit the transaction no longer holds a connection, so an error
                // during signing leaves the freeze committed.
                loLdcommon.WriteToErrorLog(StringLookup.GetString(82417), loEx.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid, "");

                // Rollback transaction on error
                if (loOratra != null && loOratra.Connection != null) { loOratra.Rollback(); }
                if (loLdcommon.gcConn.State == ConnectionState.Open) { loLdcommon.gcConn.Close(); }
                // Returning null matches the validation failures, so callers handle both the same
                // way and read the error message.
                return null;
            }
        }

    }
}
