/*
 * Builds an Oracle SELECT over lcinst rows whose obserial is '9999999', joined to client and
 * bemaster details, and returns the result as a disconnected DataTable. Optional clauses for the
 * serial range and for branch, sub-branch and family-type filters are appended to the WHERE
 * clause. All state passes through loLdcommon: the open connection, the data adapter and
 * gcErrormessage. Every path closes and disposes the connection and sets it to null, so the caller
 * must supply a freshly opened connection before each call. A null return means failure or no
 * rows, and gcErrormessage says which.
 */
using System;
using System.Data;
using System.Linq;
using Oracle.ManagedDataAccess.Client;


namespace dematInstructions
{
    public partial class deminst:BLL.BllDisposable 
    {
        /// <summary>
        /// tnEntireserial equal to 1 selects every serial; any other value limits the rows to
        /// tnStartserialno through tnEndserialno. tdExecutiondate only feeds the
        /// FINALREQUESTVALUEDATE text column.
        /// </summary>
        public DataTable UnPledgeInstruction(Ldcommon.ldclasslibrary loLdcommon, int tnEntireserial, int tnStartserialno, int tnEndserialno,DateTime tdExecutiondate)
        {
            string lcSql = string.Empty;
            DataTable loDatatable = new DataTable();
            try
            {

                // A connection that is not open is reported without running any query, although
                // the finally block still disposes it.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Connection is closed";
                    return null;
                }
                // A 32-bit process on a 64-bit OS is refused with a message and a closed
                // connection before any SQL is built.
                if (Environment.Is64BitOperatingSystem == true)
                {
                    if (Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "Use 64 Bit exe file for Demat Communication " + Environment.NewLine + "CALL Software HELPDESK";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }
                // The condition stays empty when the branch id does not start with "B" or is
                // exactly "BR/HO", so those users see rows from every branch.
                string lcSubbranchCond = string.Empty;
                if (loLdcommon.gcBranchid.Substring(0, 1) == "B")
                {
                    if (loLdcommon.gcBranchid != "BR/HO")
                    {
                        // gnSubho equal to 1 builds an OR list over the sub-branch array. Any
                        // other value restricts the rows to the single gcBranchcode.
                        if (loLdcommon.gnSubho == 1)
                        {
                            lcSubbranchCond = " AND ( ";

                            // Entries are ORed until the first blank entry after the current one or
                            // the array's end, which stops the loop and closes the parenthesis.
                            for (int lnI = 0; lnI <= loLdcommon.gaSubbranchho.Length - 1; lnI++)
                            {
                                // Example: gaSubbranchho = {"X","Y",""}. At index 0, X is appended
                                // and the next entry is not blank, so OR follows. At index 1, Y is
                                // appended and the next entry is blank, so " ) " closes the group
                                // and the loop breaks. The first entry is always appended, even
                                // when it is blank.
                                lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.ACBRANCH AND B4.BOCODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[lnI]) + "' ) ";
                                if (lnI + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchho[lnI + 1].Trim() != string.Empty)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + "  OR   ";
                                    }
                                    else
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " ) ";
                                        break;
                                    }

                                }
                                else
                                {
                                    lcSubbranchCond = lcSubbranchCond + " ) ";
                                }
                            }

                            // This second group is appended after the sub-branch group, so the two
                            // are ANDed. Only one flag's column is used, checked in this order:
                            // family, sub-family, dealer, current dealer, team leader, introducer,
                            // and otherwise relationship.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {

                                int lnI = 0;
                                lcSubbranchCond += " AND (";

                                for (lnI = 0; lnI <= loLdcommon.gaSubbranchcode.Length - 1; lnI++)
                                {
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        // Each branch of this chain differs only in which D column
                                        // CL.B4 must equal. The code itself is always matched
                                        // against F4.FACODE.
                                        lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.ACFAMILY and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + "(CL.B4=D.ACSUBFAMILY and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.CLDEALER and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + "(CL.B4=D.ACCLDEALER and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }

                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.ACTEAM and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.ACINTRODUCE and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }

                                    else
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " (CL.B4=D.ACRELATION and F4.FACODE='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[lnI]) + "')";
                                    }
                                    // This uses the same look-ahead rule as the sub-branch loop: the
                                    // codes are ORed, and a blank next code or the array's end ends
                                    // the list and closes the parenthesis.
                                    if (lnI + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[lnI + 1].Trim() != string.Empty)
                                        {
                                            lcSubbranchCond = lcSubbranchCond + "  OR   ";
                                        }
                                        else
                                        {
                                            lcSubbranchCond = lcSubbranchCond + " ) ";
                                            break;

                                        }

                                    }
                                    else
                                    {
                                        lcSubbranchCond = lcSubbranchCond + " ) ";
                                    }


                                }
                            }


                        }
                        else
                        {

                            // Without the sub-HO flag, only the user's own branch code is matched,
                            // through CL.B4.
                            lcSubbranchCond = " AND CL.B4='" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "'";

                        }
                    }

                }



                string lcSerialno = String.Empty;

                // BETWEEN is inclusive, so a start of 10 and an end of 20 keeps serials 10 to 20.
                // The same fragment is reused in the EXCHANGEDOCCOUNT subquery.
                if (tnEntireserial != 1)
                {
                    lcSerialno = " AND instSerial BETWEEN " + tnStartserialno.ToString() + " AND " + tnEndserialno.ToString();
                }

                // Most output columns are constant literals. Only DPID, DPClientid, BeneAccno,
                // OFFMBRID, REQUESTORMBRID, ISIN and INSTID come from the joined rows, and
                // DISTINCT collapses rows that repeat across all columns.
                lcSql = " SELECT distinct  cldpid AS  DPID,clddpid AS DPClientid, cldpcltid AS BeneAccno," ;
                lcSql += " 'CCMT' as EventType, 'OFUS'  as EventSubType ,'IN' as RoleCode,  cldpid as OFFMBRID,";
                lcSql += " 'XX' AS OFFMBRTRFTN,'0' AS OFFMBRTRFTN2,'0' AS  MIOFFMBRID,";
                lcSql +=" cldpid as REQUESTORMBRID,'XX' AS REQUESTORTRFTN ,'0'  AS REQUESTORTRFTN2 ,'INST' AS REQUESTORACCTNO,";
                lcSql +=" 'XX' AS REQUESTORACCTNAME,'XX' AS REQUESTORACCTTYPE,'Dummy' AS REQUESTORACCTTYPEDESC,";
                lcSql +=" 'XX' AS OFFMBRACCTNO,'XX' AS OFFMBRACCTNAME,'XX' AS OFFMBRACCTTYPE, 'DUMMY' AS OFFMBRACCTTYPEDESC,";
                lcSql +=" 'IGNORE' AS MTGORPLDGTXNDTLSDDI,'XX' AS PLDGCOMMITFLAG,";
                lcSql +=" 'GCPOU' AS MTGORPLDGORUNPLDGRLSN,";
                lcSql +=" clisin AS  ISIN,";
                lcSql +=" '" + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' AS FIRMNO,'BCARA'  AS BROKERSCHEMA,";
                // Oracle's || concatenation gives, for example, financialserial 123 → 'PI123'.
                lcSql += " 'PI' || financialserial AS  INSTID,";
                // The date is embedded as a quoted text literal rather than a bound parameter. Its
                // month abbreviation comes from the current culture's date format.
                lcSql += " '" + tdExecutiondate.ToString("dd-MMM-yyyy") + "' AS  FINALREQUESTVALUEDATE ,";
                lcSql +=" 'XX'     AS  CTRADDEDSECURITIESTOTAL,";
                lcSql +=" 'XX'     AS	CTRAVLFORCOLLATERALSECTOTAL,";
                // The same count is repeated on every row. It applies the obserial and
                // serial-range filters but not the branch condition, so it can exceed the number
                // of rows returned.
                lcSql += " (SELECT COUNT(*) FROM lcinst WHERE obserial='9999999'" + lcSerialno + ")  AS	EXCHANGEDOCCOUNT,";
                lcSql +=" 'XX'   AS	EXCHANGEDOCQTY,";
                lcSql +=" 'BCARC'       AS	EXCHANGEDOCQTYREASONCODE ,";
                lcSql +=" '" + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' AS	EXCHANGEMBRID,";
                lcSql +=" 'SAMPLEBANK'                     AS	EXCHANGEREQUESTORACCTNAME,";
                lcSql += " 'XX' AS	FINTOTAL,";
                lcSql +=" 'XX' AS         MTGORPLDGORUNPLDGQTY ";
                lcSql +=" FROM lcinst ";
                lcSql +=" INNER JOIN cldetail ON cldetail.clientid=lcinst.cldetailid";
                lcSql +=" INNER JOIN bemaster ON cldetail.bemasterid =bemaster.bemasterid ";
                // lcSerialno and lcSubbranchCond each either are empty or begin with " AND", so
                // they can be appended directly after the WHERE condition.
                lcSql = lcSql + " WHERE  obserial='9999999' " + lcSerialno + lcSubbranchCond;
                // Rows come back in financialserial order, which is also the order of the INSTID
                // values.
                lcSql = lcSql + " ORDER BY financialserial ";

                // The adapter is kept on loLdcommon only until the finally block disposes it and
                // clears the reference.
                loLdcommon.moDataadapter = new OracleDataAdapter(lcSql, loLdcommon.gcConn);
                loLdcommon.moDataadapter.Fill(loDatatable);
                // An empty result is treated as a failure: the table is disposed and null is
                // returned with "No data found". Callers must read gcErrormessage to tell this
                // case apart from an error.
                if (loDatatable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No data found";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();

                    }
                    loDatatable?.Dispose();
                    loDatatable = null;
                    lcSql = null;

                    return null;
                }
                // The filled DataTable does not need the connection, so the connection is closed
                // before the table is returned.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                lcSql = null;
                return loDatatable;


            }
            catch (Exception ex)
            {
                int lnlinenumber = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(ex.StackTrace, @":line\s\d+$"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(ex.StackTrace, @":line\s\d+$").Index > 0)
                    {
                        Int32.TryParse(new string(ex.StackTrace.Substring(ex.StackTrace.IndexOf(":line", 0) + 6).TakeWhile(char.IsDigit).ToArray()), out lnlinenumber);

                    }
                }

                // The message combines the exception text, this method's name and the parsed line
                // number. The same text is passed on to WriteToErrorLog.
                loLdcommon.gcErrormessage = "Error" + ex.Message + Environment.NewLine + "Stack :" + System.Reflection.MethodBase.GetCurrentMethod().Name + "line no. :" + lnlinenumber.ToString();
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // lcSql holds whatever SQL had been built when the exception occurred. It is empty
                // if the failure came before the SELECT was assembled.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, ex.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSql);

                return null;

            }
            finally
            {
                // The finally block runs after every return above, including the early ones, so
                // the adapter and the connection are disposed and nulled on every path.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;
                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }


        }
    }
}
