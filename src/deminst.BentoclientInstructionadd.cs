/*
 * Assigns folio and slip numbers from slip books to a batch of instruction rows read from XML,
 * saves them to the database in one array-bound statement, and returns the slip books together
 * with the instructions. The method first checks the connection, the process bitness, the setup
 * parameters and the execution date, then builds branch filter fragments from loLdcommon for a
 * later query. Instruction rows are walked in file order, or in sorted order when clubbing is on.
 * Each kept row is matched to its slip book and takes that book's current folio, which moves on
 * after a set number of rows per book. With clubbing on, the returned instruction table is then
 * replaced by rows selected from the database. Every failure sets loLdcommon.gcErrormessage and
 * returns null instead of a DataSet.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using App.Support;



namespace dematInstructions
{


    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns a DataSet with the slip book table first and the instruction table second, or
        /// null on any failure with the reason in loLdcommon.gcErrormessage. Each return after the
        /// first one closes gcConn if it is still open. The caller must therefore reopen the
        /// connection before calling again.
        /// </summary>
        public DataSet BentoclientInstructionadd(Ldcommon.ldclasslibrary loLdcommon, Ldmasters.ldclasslibrary loLdmasters, string tcSlipbookxmlfile, string tcInstructionxmlfile, string tcDpid, string tcDepository, string tcExchangecode, DateTime tdExecutiondate, bool tlInterdepository, string tcParentbroker, string tcBackend, string tcOperation, int tnReinitialize, int tnClubisin, string tcOrderby, int tnEntireserial, Int64 tnStartserialnumber, Int64 tnEndserialnumber)
        {
            string lcSQlstring = string.Empty;
            DataSet loInstdataset = new DataSet();
            DataTable loInstructionxmltable = new DataTable();
            DataTable loSetuptable = new DataTable();
            DataTable loSlipbooktable = new DataTable();
            using OracleCommand loCommand = loLdcommon.gcConn.CreateCommand();
            // This stays null until the array insert starts, so the catch block rolls back only
            // when that stage was reached.
            OracleTransaction loTrans = null;
            try
            {
                // This is checked first because nothing has been opened yet, so there is nothing
                // to close before returning.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    
                        loLdcommon.gcErrormessage = "Unable to connect to database";
                    
                    return null;
                }
                // Only a 32-bit process on a 64-bit OS is rejected; a 32-bit OS passes this check
                // unchanged.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "Application Compiled for x64_64 Platform, Please Open Command Prompt in the same folder and run createdns64.cmd";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;

                    }
                }

                String lcCondition = string.Empty;
                String lcCondBentoclientquery = string.Empty;
                // A filter is built only when gcBranchid starts with "0" and is not "00000000".
                // Otherwise both condition strings stay empty and add nothing to the query at the
                // end.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "0")
                {
                    if (loLdcommon.gcBranchid != "00000000")
                    {
                        // lcCondition targets tbl_02830 and lcCondBentoclientquery targets
                        // tbl_03265. Both receive the same branch codes so the two parts of the
                        // query are filtered alike.
                        if (loLdcommon.gnSubho == 1)
                        {
                            lcCondition = " and tbl_02830.f_00200 in (";
                            lcCondBentoclientquery = " and tbl_03265.f_00200 in (";
                            // Builds an IN list of sub-branch codes. The list stops at the first
                            // blank entry or at the last entry, either of which closes the
                            // parenthesis, so blank trailing slots in gaSubbranchho are ignored.
                            for (int lnLevel = 0; lnLevel <= loLdcommon.gaSubbranchho.Length - 1; lnLevel++)
                            {
                                // Example: gaSubbranchho = {"A","B"," "} appends 'A', sees a
                                // non-blank "B" and adds a comma, then appends 'B', sees a blank
                                // entry and closes the list. The result is " and tbl_02830.f_00200
                                // in ( 'A', 'B')".
                                lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[lnLevel]) + "'";
                                lcCondBentoclientquery = lcCondBentoclientquery + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[lnLevel]) + "'";

                                if (lnLevel + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchho[lnLevel + 1].Trim() != string.Empty)
                                    {
                                        lcCondition = lcCondition + ",";
                                        lcCondBentoclientquery = lcCondBentoclientquery + ",";
                                    }
                                    else
                                    {
                                        lcCondition = lcCondition + ")";
                                        lcCondBentoclientquery = lcCondBentoclientquery + ")";
                                        break;
                                    }
                                }
                                else
                                {
                                    lcCondition = lcCondition + ")";
                                    lcCondBentoclientquery = lcCondBentoclientquery + ")";
                                }
                            }

                            // The f_scheme list is added to lcCondition only, so the tbl_03265
                            // part of the query is never narrowed by scheme.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {
                                int lnLevel = 0;
                                lcCondition = lcCondition + " and f_scheme in (";
                                for (lnLevel = 0; lnLevel <= loLdcommon.gaSubbranchcode.Length - 1; lnLevel++)
                                {
                                    // Every branch of this chain appends the same quoted
                                    // gaSubbranchcode entry. The flag that is set decides only
                                    // whether the list is built, not what it contains.
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }
                                    else
                                    {
                                        lcCondition = lcCondition + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnLevel]) + "'";
                                    }

                                    // As with the branch list, the first blank code or the last
                                    // code ends the f_scheme list and closes its parenthesis.
                                    if (lnLevel + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {

                                        if (loLdcommon.gaSubbranchcode[lnLevel + 1].Trim() != string.Empty)
                                        {
                                            lcCondition = lcCondition + ",";
                                        }
                                        else
                                        {
                                            lcCondition = lcCondition + ")";
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        lcCondition = lcCondition + ")";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without sub-branch mode, a single equality on gcBranchcode replaces
                            // the IN lists, and no f_scheme condition is added.
                            lcCondition = " and tbl_02830.f_00200 = '" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "'";
                            lcCondBentoclientquery = " and tbl_03265.f_00200 = '" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "'";

                        }
                    }
                }

                // The first row of the setup table supplies the bounds F_02000 and F_02050 used
                // below.
                loSetuptable = loLdcommon.getsetupparameters(1, 1);
                // A message starting with "OK" marks success here. The Substring call assumes the
                // message has at least two characters.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                // Both bounds are inclusive: a date equal to F_02000 or F_02050 passes this check.
                if (tdExecutiondate < Convert.ToDateTime(loSetuptable.Rows[0]["F_02000"]) || tdExecutiondate > Convert.ToDateTime(loSetuptable.Rows[0]["F_02050"]))
                {
                    loLdcommon.gcErrormessage = "Execution date beyond current accounting year";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                if (!System.IO.File.Exists(tcInstructionxmlfile))
                {
                    loLdcommon.gcErrormessage = "Unable to open instruction book memory file";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                // ReadXml loads both the schema and the rows from the file, so the column names
                // read below must appear in it.
                loInstructionxmltable.ReadXml(tcInstructionxmlfile);
                if (loInstructionxmltable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No instructions for processing";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                if (tnClubisin == 1)
                {
                    // Setting DefaultView.Sort does not reorder Rows. ToTable copies the sorted
                    // view into a new table, so the index-based loop below sees the rows grouped
                    // by these four columns.
                    loInstructionxmltable.DefaultView.Sort = "F_00200,F_00420,F_00480,F_02750";
                    loInstructionxmltable = loInstructionxmltable.DefaultView.ToTable();
                }


                if (!System.IO.File.Exists(tcSlipbookxmlfile))
                {

                    loLdcommon.gcErrormessage = "Unable to open delivery slip book memory file";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                loSlipbooktable.ReadXml(tcSlipbookxmlfile);
                // Rows.Find below needs this primary key. Setting it throws if two slip book rows
                // share the same P_00400 and F_00400 pair.
                loSlipbooktable.PrimaryKey = new DataColumn[] { loSlipbooktable.Columns["P_00400"], loSlipbooktable.Columns["F_00400"] };

                // lcHold is placed as a quoted literal in two conditions of the clubbing query.
                string lcHold = "X";
                // These four lists become parallel bind arrays. Every kept row adds one element to
                // each list, so element i of all four lists describes the same instruction.
                List<Int64> laSerial = new List<Int64>();
                List<Int64> laFolio_no = new List<Int64>();
                List<Int64> laLast_no = new List<Int64>();
                List<string> laSlip_no = new List<string>();
                int lnNoofinstructions = 0;
                // Keyed by the slip book DataRow itself, so counts are kept per book, not per
                // group of instructions.
                Dictionary<DataRow, int> laNoofinstructions = new Dictionary<DataRow, int>();
                // Row 0 always exists here because an empty table returned earlier. These values
                // set the starting baseline for the group comparison below.
                string lccompanycode = Convert.ToString(loInstructionxmltable.Rows[0]["F_00200"]);
                string lcDptype = Convert.ToString(loInstructionxmltable.Rows[0]["F_00400"]);
                string lcDpcode = Convert.ToString(loInstructionxmltable.Rows[0]["P_00400"]);
                string lccommdpId = Convert.ToString(loInstructionxmltable.Rows[0]["F_52900"]);
                string lccommBen = Convert.ToString(loInstructionxmltable.Rows[0]["F_52950"]);
                for (int lnRows = 0; lnRows <= loInstructionxmltable.Rows.Count - 1; lnRows++)
                {
                    // Taken together, a row with a non-zero F_07598 is skipped whenever
                    // tnReinitialize is not 1, because both inner paths lead to continue. With
                    // tnReinitialize set to 1, every row is processed again.
                    if (Convert.ToInt64(loInstructionxmltable.Rows[lnRows]["F_07598"]) != 0 && tnReinitialize != 1)
                    {
                        if (lnNoofinstructions != 0 || lnRows == 0)
                        {
                            continue;
                        }

                        if (tnReinitialize != 1)
                        {
                            if (Convert.ToInt64(loInstructionxmltable.Rows[lnRows]["F_07598"]) != 0)
                            {
                                continue;
                            }
                        }
                    }

                    // Serial and last number are added before the slip book lookup. This cannot
                    // misalign the lists, because a failed lookup returns null.
                    laSerial.Add(Convert.ToInt64(loInstructionxmltable.Rows[lnRows]["F_70002"]));
                    laLast_no.Add(Convert.ToInt64(loInstructionxmltable.Rows[lnRows]["SVC_BNK_SLIP"]));

                    // The slip book is looked up by the row's P_00400 and F_00400, in the order
                    // of its primary key.
                    DataRow loSlipbookrow = loSlipbooktable.Rows.Find(new object[] { loInstructionxmltable.Rows[lnRows]["P_00400"], loInstructionxmltable.Rows[lnRows]["F_00400"] });
                    if (loSlipbookrow != null)
                    {
                        laFolio_no.Add(Convert.ToInt64(loSlipbookrow["F_00425"]));
                        // An empty slip number is sent as "-" so each bind element holds a value.
                        laSlip_no.Add(Convert.ToString(loSlipbookrow["F_00390"]) == string.Empty ? "-" : Convert.ToString(loSlipbookrow["F_00390"]));
                        // The row receives the folio as it is before any advance below. It
                        // therefore carries the folio it was counted against.
                        loInstructionxmltable.Rows[lnRows]["F_07598"] = loSlipbookrow["F_00425"];
                        loInstructionxmltable.Rows[lnRows]["F_00390"] = loSlipbookrow["F_00390"];


                        // The baseline moves only when clubbing. The count of instructions on a
                        // folio is kept per slip book, so a group of the same book keeps filling
                        // that book's open folio.
                        if (lccompanycode != Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_00200"]) ||
                          lcDptype != Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_00400"]) ||
                          lcDpcode != Convert.ToString(loInstructionxmltable.Rows[lnRows]["P_00400"]) ||
                          lccommdpId != Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_52900"]) ||
                          lccommBen != Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_52950"]))
                        {
                            if (tnClubisin == 1)
                            {
                                lccompanycode = Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_00200"]);
                                lcDptype = Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_00400"]);
                                lcDpcode = Convert.ToString(loInstructionxmltable.Rows[lnRows]["P_00400"]);
                                lccommdpId = Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_52900"]);
                                lccommBen = Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_52950"]);
                            }
                        }
                        // TryGetValue sets the count to 0 for a book not seen before, so the first
                        // row of each book counts as 1.
                        laNoofinstructions.TryGetValue(loSlipbookrow, out lnNoofinstructions);
                        lnNoofinstructions = lnNoofinstructions + 1;

                        // The folio advances once F_00460 instructions of its own slip book have
                        // used it. Example: F_00460 = 3 and F_00425 = 10 gives rows 1–3 folio 10
                        // and row 4 folio 11.
                        // A value of 0 or 1 advances the folio after every row. The change is made
                        // in loSlipbooktable, which is returned to the caller.
                        if (lnNoofinstructions >= Convert.ToInt32(loSlipbookrow["F_00460"]))
                        {
                            loSlipbookrow["F_00425"] = Convert.ToInt64(loSlipbookrow["F_00425"]) + 1;
                            // The count is reset to 0, not 1, because the row that filled the
                            // folio has already been counted.
                            lnNoofinstructions = 0;
                        }
                        // The stored count carries over to the next row of the same book, even
                        // after rows of other books have come in between.
                        laNoofinstructions[loSlipbookrow] = lnNoofinstructions;
                    }
                    else
                    {
                        // The message joins F_00400 and P_00400 with no separator between them.
                        loLdcommon.gcErrormessage = "Unable to open slip book -> " + Convert.ToString(loInstructionxmltable.Rows[lnRows]["F_00400"]) + Convert.ToString(loInstructionxmltable.Rows[lnRows]["P_00400"]);
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                // If every row was skipped, no transaction is opened and nothing is written. Only
                // the returned tables reflect that outcome.
                if (laLast_no.Count() != 0)
                {
                    loTrans = loLdcommon.gcConn.BeginTransaction();
                    loCommand.Transaction = loTrans;
                    OracleParameter P_00176 = new OracleParameter("P_00176", OracleDbType.NChar);
                    OracleParameter Last_no = new OracleParameter("Last_no", OracleDbType.NChar);
                    OracleParameter Folio_no = new OracleParameter("Folio_no", OracleDbType.NChar);
                    // Slip_no is bound as Char of size 4, which matches the single "-" placeholder
                    // used for empty slip numbers.
                    OracleParameter Slip_no = new OracleParameter("Slip_no", OracleDbType.Char, 4);
                    lcSQlstring = string.Empty;
                    lcSQlstring += StringLookup.GetString(69655);
                    lcSQlstring += StringLookup.GetString(69682);
                    lcSQlstring += StringLookup.GetString(69745);
                    // The firm number goes into the SQL text as a quoted literal. EscapeSqlLiteral
                    // doubles any quote in it so the literal cannot end early.
                    lcSQlstring = lcSQlstring + StringLookup.GetString(69804) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "'";
                    lcSQlstring += StringLookup.GetString(69855);
                    lcSQlstring += StringLookup.GetString(69938);
                    loCommand.CommandText = lcSQlstring;
                    loCommand.CommandType = CommandType.Text;
                    loCommand.Parameters.Clear();
                    loCommand.Parameters.Add(Folio_no);
                    loCommand.Parameters.Add(Slip_no);
                    loCommand.Parameters.Add(P_00176);
                    loCommand.Parameters.Add(Last_no);
                    P_00176.Value = laSerial.ToArray();
                    Last_no.Value = laLast_no.ToArray();
                    Folio_no.Value = laFolio_no.ToArray();
                    Slip_no.Value = laSlip_no.ToArray();
                    // BindByName matches parameters by name, so their order in the Parameters
                    // collection does not need to follow the SQL text.
                    loCommand.BindByName = true;
                    // With ArrayBindCount set, ExecuteNonQuery runs the statement once per array
                    // element. Each array must hold this many elements, which holds because the
                    // four lists grow together.
                    loCommand.ArrayBindCount = laSlip_no.Count();
                    loCommand.ExecuteNonQuery();
                    // The commit happens before the clubbing query runs, so that query is not part
                    // of this transaction.
                    loTrans.Commit();
                }
                if (tnClubisin == 1)
                {
                    // From here on, the XML rows, including the F_07598 and F_00390 values written
                    // above, are discarded. The returned instructions are whatever this query
                    // selects.
                    loInstructionxmltable = new DataTable();
                    lcSQlstring = string.Empty;
                    lcSQlstring += StringLookup.GetString(70021);
                    lcSQlstring += StringLookup.GetString(70118);
                    lcSQlstring += StringLookup.GetString(59060);
                    lcSQlstring += StringLookup.GetString(59135);
                    lcSQlstring += StringLookup.GetString(59210);
                    lcSQlstring += StringLookup.GetString(59293);
                    lcSQlstring += StringLookup.GetString(59360);
                    lcSQlstring += StringLookup.GetString(59427);
                    // The statement takes one of two fixed fragment sets, chosen by the trimmed
                    // tcOperation. Both sets share the fragment 59610.
                    if (tcOperation.Trim() == StringLookup.GetString(59502))
                    {
                        lcSQlstring += StringLookup.GetString(70203);
                        lcSQlstring += StringLookup.GetString(59610);
                        lcSQlstring += StringLookup.GetString(70316);
                    }
                    else
                    {
                        lcSQlstring += StringLookup.GetString(70480);
                        lcSQlstring += StringLookup.GetString(59610);
                        lcSQlstring += StringLookup.GetString(70557);
                    }
                    lcSQlstring += StringLookup.GetString(60037);
                    lcSQlstring += StringLookup.GetString(13322);
                    lcSQlstring += StringLookup.GetString(60112);
                    lcSQlstring += StringLookup.GetString(60195);
                    lcSQlstring += StringLookup.GetString(60270);
                    lcSQlstring += StringLookup.GetString(60341);
                    lcSQlstring += StringLookup.GetString(60434);
                    lcSQlstring += StringLookup.GetString(60535);
                    lcSQlstring += StringLookup.GetString(60602);
                    lcSQlstring += StringLookup.GetString(60697);
                    lcSQlstring += StringLookup.GetString(60792);
                    lcSQlstring += StringLookup.GetString(60863);
                    lcSQlstring += StringLookup.GetString(60930);
                    lcSQlstring += StringLookup.GetString(60989);
                    lcSQlstring += StringLookup.GetString(61076);
                    lcSQlstring += StringLookup.GetString(61169);
                    lcSQlstring += StringLookup.GetString(61244);
                    lcSQlstring += StringLookup.GetString(70684);
                    lcSQlstring += StringLookup.GetString(61561);
                    lcSQlstring += StringLookup.GetString(61590);
                    lcSQlstring += StringLookup.GetString(61707);
                    lcSQlstring += StringLookup.GetString(61873);
                    lcSQlstring += StringLookup.GetString(61916);
                    lcSQlstring += StringLookup.GetString(61951);
                    lcSQlstring += StringLookup.GetString(61994);
                    lcSQlstring += StringLookup.GetString(61561);
                    lcSQlstring += StringLookup.GetString(62065);
                    lcSQlstring += StringLookup.GetString(62197);
                    lcSQlstring += StringLookup.GetString(62306);
                    lcSQlstring += StringLookup.GetString(61951);
                    lcSQlstring += StringLookup.GetString(61916);
                    lcSQlstring += StringLookup.GetString(61873);
                    lcSQlstring += StringLookup.GetString(62425);
                    lcSQlstring += StringLookup.GetString(62482);
                    lcSQlstring += StringLookup.GetString(62605);
                    lcSQlstring += StringLookup.GetString(62737);
                    lcSQlstring += StringLookup.GetString(62848);
                    lcSQlstring += StringLookup.GetString(62967);
                    lcSQlstring += StringLookup.GetString(63046);
                    lcSQlstring += StringLookup.GetString(63135);
                    lcSQlstring += StringLookup.GetString(63216);
                    lcSQlstring += StringLookup.GetString(63317);
                    lcSQlstring += StringLookup.GetString(63451);
                    lcSQlstring += StringLookup.GetString(63492);
                    lcSQlstring += StringLookup.GetString(63541);
                    lcSQlstring += StringLookup.GetString(63586);
                    lcSQlstring += StringLookup.GetString(63683);
                    lcSQlstring += StringLookup.GetString(63784);
                    lcSQlstring += StringLookup.GetString(63849);
                    lcSQlstring += StringLookup.GetString(63890);
                    lcSQlstring += StringLookup.GetString(70854);
                    lcSQlstring += StringLookup.GetString(70967);
                    lcSQlstring += StringLookup.GetString(71070);
                    lcSQlstring += StringLookup.GetString(71165);
                    lcSQlstring += StringLookup.GetString(71286);
                    // String values such as the firm number, exchange code and depository are
                    // inserted escaped and closed with a quote. lcHold is a fixed value and is
                    // inserted as it is.
                    lcSQlstring = lcSQlstring + StringLookup.GetString(58215) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "'";
                    lcSQlstring = lcSQlstring + StringLookup.GetString(58296) + EscapeSqlLiteral(tcExchangecode) + "'";
                    lcSQlstring += StringLookup.GetString(58373);
                    lcSQlstring += StringLookup.GetString(58458);
                    lcSQlstring = lcSQlstring + StringLookup.GetString(58537) + lcHold + "'";
                    lcSQlstring += StringLookup.GetString(58610);
                    lcSQlstring += StringLookup.GetString(58772);
                    lcSQlstring += StringLookup.GetString(71355);
                    lcSQlstring += StringLookup.GetString(64008);
                    lcSQlstring += StringLookup.GetString(64125);
                    lcSQlstring += StringLookup.GetString(64234);
                    lcSQlstring += StringLookup.GetString(64345);
                    lcSQlstring = lcSQlstring + StringLookup.GetString(64410) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "'";
                    lcSQlstring += StringLookup.GetString(64489);
                    lcSQlstring += StringLookup.GetString(64008);
                    lcSQlstring += StringLookup.GetString(64125);
                    lcSQlstring += StringLookup.GetString(64234);
                    lcSQlstring += StringLookup.GetString(64345);
                    lcSQlstring = lcSQlstring + StringLookup.GetString(64410) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "'";
                    lcSQlstring += StringLookup.GetString(64612);
                    lcSQlstring = lcSQlstring + StringLookup.GetString(64750) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "'";
                    lcSQlstring = lcSQlstring + StringLookup.GetString(64815) + EscapeSqlLiteral(tcExchangecode) + "'";
                    // The execution date is formatted with a pattern taken from StringLookup, not
                    // with the current culture's default format.
                    lcSQlstring = lcSQlstring + StringLookup.GetString(64876) + tdExecutiondate.ToString(StringLookup.GetString(5551)) + StringLookup.GetString(22716);
                    lcSQlstring += StringLookup.GetString(64961);
                    lcSQlstring += StringLookup.GetString(65036);
                    lcSQlstring += StringLookup.GetString(65101);
                    lcSQlstring += StringLookup.GetString(65184);
                    lcSQlstring = lcSQlstring + StringLookup.GetString(65247) + EscapeSqlLiteral(tcDepository) + "'";
                    lcSQlstring = lcSQlstring + StringLookup.GetString(65318) + lcHold + "'";
                    lcSQlstring += StringLookup.GetString(65375);
                    // tlInterdepository chooses between two alternative fragments at this point in
                    // the query.
                    if (tlInterdepository)
                    {
                        lcSQlstring += StringLookup.GetString(65521);
                    }
                    else
                    {
                        lcSQlstring += StringLookup.GetString(65636);
                    }
                    lcSQlstring += StringLookup.GetString(65749);
                    lcSQlstring += StringLookup.GetString(65854);
                    lcSQlstring += StringLookup.GetString(65951);
                    lcSQlstring += StringLookup.GetString(66058);
                    lcSQlstring += StringLookup.GetString(66163);
                    lcSQlstring += StringLookup.GetString(66266);
                    lcSQlstring += StringLookup.GetString(66367);
                    lcSQlstring += StringLookup.GetString(66484);
                    lcSQlstring += StringLookup.GetString(66593);
                    lcSQlstring += StringLookup.GetString(66680);
                    lcSQlstring += StringLookup.GetString(66775);
                    lcSQlstring += StringLookup.GetString(66898);
                    lcSQlstring += StringLookup.GetString(66999);
                    lcSQlstring += StringLookup.GetString(67108);
                    lcSQlstring += StringLookup.GetString(67246);
                    lcSQlstring += StringLookup.GetString(67386);
                    // The serial range is added only when tnEntireserial is 0. The numbers are
                    // inserted unquoted, in their default ToString form.
                    if (tnEntireserial == 0)
                    {
                        lcSQlstring = lcSQlstring + StringLookup.GetString(67501) + tnStartserialnumber.ToString() + StringLookup.GetString(7803);
                        lcSQlstring = lcSQlstring + StringLookup.GetString(67546) + tnEndserialnumber.ToString() + StringLookup.GetString(7803);
                    }
                    lcSQlstring += StringLookup.GetString(67591);
                    lcSQlstring += StringLookup.GetString(67723);
                    lcSQlstring += StringLookup.GetString(67853);
                    lcSQlstring += StringLookup.GetString(67972);
                    lcSQlstring += StringLookup.GetString(68071);
                    lcSQlstring += StringLookup.GetString(68174);
                    // The same StringLookup fragment separates the two branch conditions. When no
                    // branch filter applies, both conditions are empty and only that fragment is
                    // added.
                    lcSQlstring = lcSQlstring + lcCondition + StringLookup.GetString(7803) + lcCondBentoclientquery;
                    lcSQlstring += StringLookup.GetString(43622);
                    lcSQlstring += StringLookup.GetString(44436);
                    lcSQlstring += StringLookup.GetString(43982);
                    lcSQlstring += StringLookup.GetString(44076);
                    lcSQlstring += StringLookup.GetString(43643);
                    lcSQlstring += StringLookup.GetString(43737);
                    lcSQlstring += StringLookup.GetString(71464);
                    lcSQlstring += StringLookup.GetString(71515);
                    lcSQlstring += StringLookup.GetString(71574);
                    lcSQlstring += StringLookup.GetString(44209);
                    lcSQlstring += StringLookup.GetString(71619);
                    lcSQlstring += StringLookup.GetString(71672);
                    lcSQlstring += StringLookup.GetString(71717);
                    lcSQlstring += StringLookup.GetString(71764);
                    lcSQlstring += StringLookup.GetString(71819);
                    lcSQlstring += StringLookup.GetString(71882);
                    lcSQlstring += StringLookup.GetString(71929);
                    lcSQlstring += StringLookup.GetString(71990);
                    lcSQlstring += StringLookup.GetString(72051);
                    lcSQlstring += StringLookup.GetString(72100);
                    lcSQlstring += StringLookup.GetString(72147);
                    lcSQlstring += StringLookup.GetString(72190);
                    lcSQlstring += StringLookup.GetString(72247);
                    lcSQlstring += StringLookup.GetString(72312);
                    lcSQlstring += StringLookup.GetString(72363);
                    lcSQlstring += StringLookup.GetString(61561);
                    lcSQlstring += StringLookup.GetString(61590);
                    lcSQlstring += StringLookup.GetString(61707);
                    lcSQlstring += StringLookup.GetString(61873);
                    lcSQlstring += StringLookup.GetString(61916);
                    lcSQlstring += StringLookup.GetString(61951);
                    lcSQlstring += StringLookup.GetString(44915);
                    lcSQlstring += StringLookup.GetString(61561);
                    lcSQlstring += StringLookup.GetString(62065);
                    lcSQlstring += StringLookup.GetString(62197);
                    lcSQlstring += StringLookup.GetString(62306);
                    lcSQlstring += StringLookup.GetString(61951);
                    lcSQlstring += StringLookup.GetString(61916);
                    lcSQlstring += StringLookup.GetString(61873);
                    lcSQlstring += StringLookup.GetString(44915);
                    lcSQlstring += StringLookup.GetString(72416);
                    lcSQlstring += StringLookup.GetString(72515);
                    lcSQlstring += StringLookup.GetString(72618);
                    lcSQlstring += StringLookup.GetString(72709);
                    lcSQlstring += StringLookup.GetString(72806);
                    lcSQlstring += StringLookup.GetString(72865);
                    lcSQlstring += StringLookup.GetString(72920);
                    lcSQlstring += StringLookup.GetString(72989);
                    lcSQlstring += StringLookup.GetString(48358);
                    lcSQlstring += StringLookup.GetString(73082);
                    lcSQlstring += StringLookup.GetString(68261);
                
                    // The adapter is kept on loLdcommon, so it stays reachable there after this
                    // method returns. Fill uses gcConn as it is and leaves it open, and it is
                    // closed below.
                    loLdcommon.moDataadapter = new OracleDataAdapter(lcSQlstring, loLdcommon.gcConn);
                    loLdcommon.moDataadapter.Fill(loInstructionxmltable);
                    // Giving the table a fixed name keeps it apart from the slip book table.
                    // Tables.Add rejects two tables with the same name.
                    loInstructionxmltable.TableName = "Instrtables";
                }

                // The caller relies on this order: the slip book table with its advanced F_00425
                // folios comes first, and the instructions come second.
                loInstdataset.Tables.Add(loSlipbooktable);
                loInstdataset.Tables.Add(loInstructionxmltable);

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return loInstdataset;
            }

            catch (Exception ex)
            {
                // Any exception from the steps above ends here, including errors from the array
                // insert and the clubbing query.
                int lnLineno = 0;
                // Tries to recover a line number from the stack trace. It is set only when a "p"
                // followed by five digits occurs past the start of the trace, and is then taken
                // from the digits after ":line ". Otherwise 0 is reported.
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, "p[0-9]{5}"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, "p[0-9]{5}").Index > 0)
                    {
                        // The +6 skips ":line " and only the digits after it are parsed.
                        Int32.TryParse(new string(ex.StackTrace.Substring(ex.StackTrace.IndexOf(":line ", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnLineno);
                    }
                }
                // The line number stays 0 when the stack trace gives none, so the message can
                // still be built in every case.
                loLdcommon.gcErrormessage = StringLookup.GetString(48896) + ex.Message + Environment.NewLine + "Module -->" + System.Reflection.MethodBase.GetCurrentMethod().Name + "Line -->" + lnLineno;
                // Only an uncommitted transaction is rolled back. A failure during the clubbing
                // query comes after the commit, so the array insert stays in place.
                if (loTrans != null && loTrans.Connection != null)
                {
                    loTrans.Rollback();
                }
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // lcSQlstring holds the last SQL text built before the failure, or an empty string
                // if the failure came earlier. The log then shows which statement was running.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSQlstring);
                return null;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal; for example,
        /// a'b becomes a''b. A null input returns null, which adds nothing when concatenated.
        /// </summary>
        private static string EscapeSqlLiteral(string tcValue)
        {
            return tcValue == null ? null : tcValue.Replace("'", "''");
        }
    }
}
