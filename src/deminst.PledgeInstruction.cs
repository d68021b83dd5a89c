/*
 * Reads slip lines from several joined Oracle tables and returns them as a DataTable, keeping only
 * approved, unsettled rows with a positive quantity and internal type 'E'. The date bounds come
 * from the two date arguments, and an optional slip-number range is applied. After checking the
 * connection and process bitness, the method builds a branch clause in pcSubHostring and then
 * assembles the query text. Every branch code and the firm number go into loParameters through
 * AddBindValue, while dates and slip numbers are written into the text as literals. The loLdcommon
 * object carries shared state: the connection, the data adapter and gcErrormessage. The finally
 * block disposes the connection and adapter and sets both to null on every exit, so the caller
 * must supply an open gcConn before each call.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using BLL;
using System.Text.RegularExpressions;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;

namespace dematInstructions
{
    public partial class deminst : BllDisposable
    {
		/// <summary>
		/// Returns the filled table, or null when the connection is closed, the process bitness is
		/// wrong, no rows match or an exception is caught; in each null case gcErrormessage says
		/// why. tnEntireserial equal to 1 turns off the slip-number filter, and any other value
		/// applies the inclusive range tnStartserialno to tnEndserialno. Both dates are lower
		/// bounds by day only.
		/// </summary>
		public DataTable PledgeInstruction(Ldcommon.ldclasslibrary loLdcommon, int tnEntireserial, int tnStartserialno,
            int tnEndserialno, DateTime tdExecutiondate, DateTime tdMarketdate)
        {
            string lcSqlstring = string.Empty;
            System.Data.DataTable loDatatable = new System.Data.DataTable();

            try
            {
                // Precondition: gcConn must already be open. An early return here still runs the
                // finally block, which disposes the connection and clears gcConn.
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "Error. Database is not connected";
                    return null;
                }

                // The bitness check only applies on a 64-bit operating system; on a 32-bit system
                // a 32-bit process passes straight through.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (!Environment.Is64BitProcess)
                    {
                        loLdcommon.gcErrormessage = "Error. Run in 64 bit mode";
                        if (loLdcommon.gcConn.State == ConnectionState.Open)
                        {
                            loLdcommon.gcConn.Close();
                        }
                        return null;
                    }
                }


                // Collects one OracleParameter for each placeholder that AddBindValue writes into
                // the SQL, and they are added to the command in one batch before execution.
                List<OracleParameter> loParameters = new List<OracleParameter>();
                string pcSubHostring = string.Empty;
                // Only branch ids that start with "D" and are not "DH0001" get a branch clause;
                // any other id leaves pcSubHostring empty, so rows from every first branch are
                // returned.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "D")
                {
                    if (loLdcommon.gcBranchid != "DH0001")
                    {
                        // With gnSubho equal to 1 the clause is a list drawn from gaSubbranchho;
                        // otherwise it is a single equality test against gcBranchcode.
                        if (loLdcommon.gnSubho == 1)
                        {
                            // Limits the first branch to a placeholder list from gaSubbranchho that
                            // stops at the first blank entry after index 0 or at the array's end. For
                            // example, {"A","B",""} gives " and a.cfirstbranch in (:subho0,:subho1)".
                            pcSubHostring = " and a.cfirstbranch in (";
                            for (int j = 0; j <= loLdcommon.gaSubbranchho.Length - 1; j++)
                            {
                                // The index is appended to the parameter name, so each entry binds
                                // under its own name (subho0, subho1, …) and no names collide.
                                pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subho" + j.ToString(), loLdcommon.gaSubbranchho[j]);
                                // A look-ahead at index j+1 chooses the separator, so no trailing
                                // comma is ever written before the closing bracket.
                                if (j + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchho[j + 1].Trim() != "")
                                    {
                                        pcSubHostring = pcSubHostring + ",";
                                    }
                                    else
                                    {
                                        pcSubHostring = pcSubHostring + ")";
                                        break;
                                    }
                                }
                                else
                                {
                                    pcSubHostring = pcSubHostring + ")";
                                }
                            }

                            // This second list is joined with AND, so a row must have its first
                            // branch in both the gaSubbranchho list and the gaSubbranchcode list.
                            // gnRelationshipfilter alone reaches the final else branch below.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 ||
                                loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 ||
                                loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 ||
                                loLdcommon.gnCurDealerfilter == 1)
                            {
                                int i = 0;
                                pcSubHostring = pcSubHostring + " and a.cfirstbranch in (";
                                // Every filter branch below binds the same gaSubbranchcode entry,
                                // so which flag is set does not change the value bound. As above,
                                // the first blank entry or the array's end ends the list.
                                for (i = 0; i <= loLdcommon.gaSubbranchcode.Length - 1; i++)
                                {
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }
                                    else
                                    {
                                        pcSubHostring = pcSubHostring + AddBindValue(loParameters, "subbr" + i.ToString(), loLdcommon.gaSubbranchcode[i]);
                                    }

                                    if (i + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[i + 1].Trim() != "")
                                        {
                                            pcSubHostring = pcSubHostring + ",";
                                        }
                                        else
                                        {
                                            pcSubHostring = pcSubHostring + ")";
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        pcSubHostring = pcSubHostring + ")";
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Binds gcBranchcode as :branchcode. The column is upper-cased in SQL,
                            // but the bound value is passed as given.
                            pcSubHostring = " and upper(a.cfirstbranch)=" + AddBindValue(loParameters, "branchcode", loLdcommon.gcBranchcode);
                        }
                    }
                }

                string pcExesrno = string.Empty;
                if (tnEntireserial != 1)
                {
                    pcExesrno = "and d.nslipno>=" + tnStartserialno.ToString() + " and d.nslipno<=" + tnEndserialno.ToString();
                }


                // Many columns in the select list are constants or NULLs, which gives the table a
                // fixed set of extra columns for callers to fill. Some aliases repeat (Family,
                // COL_NULL), and the data adapter renames later duplicates by appending a number,
                // for example Family1.
                lcSqlstring = "select nvl(b.cprogramid,'') as \"Progid\",nvl(b.ctransmoderefno,'') as \"Transref\",a.cclientname, ";
                lcSqlstring = lcSqlstring + "a.cintrobranch as sbcode,d.ntotalqty,d.cremarks as \"Remarks\",b.cactiontype as \"Actiontype\", ";
                lcSqlstring = lcSqlstring + "a.crelativecode as \"Family\",f.cisin,d.cpldestregno as \"Client1\", ";
                lcSqlstring = lcSqlstring + "g.ssegmentvalue as \"Client2\",e.cdpname as \"Dpid\",f.cdpcode as \"Depcode\", ";
                lcSqlstring = lcSqlstring + "a.cdpid as \"Clientid\", ";
                lcSqlstring = lcSqlstring + "to_char(b.dposteddate,'dd-Mon-yyyy') as  \"Execution date\",";
                lcSqlstring = lcSqlstring + "to_char(b.dposteddate,'HH:MI AM') as \"Execution Time\", ";
                lcSqlstring = lcSqlstring + "to_char(b.dposteddate,'HH24:MI:SS') as \"Execution Time24\",";
                lcSqlstring = lcSqlstring + "b.dposteddate as \"dpostedate\",nvl(c.ssegmentname,'') as \"Clienttype\", ";
                lcSqlstring = lcSqlstring + "nvl(d.cnoticeno,'') as \"Noticenumber\",nvl(b.cauthrisedby,'0') as \"Posted By\", ";
                lcSqlstring = lcSqlstring + "to_char(a.dadddate,'DD-MON-YYYY') as \"Incdate\", ";
                lcSqlstring = lcSqlstring + "to_char(a.dadddate,'HH24:MI:SS') as \"Inctime\",nvl(h.cmarkettype,'') as \"Markettype\", ";
                lcSqlstring = lcSqlstring + "nvl(a.crelativecode,'') as \"Family\",nvl(i.sbsegmentname,'0') as \"Ho\", ";
                lcSqlstring = lcSqlstring + "a.cintrobranch as \"Branch\",j.sbsegmentname as \"Aguent\",nvl(kk.sbsegmentname,'0') as \"CurBranch\", ";
                lcSqlstring = lcSqlstring + "b.cenableedit as \"Mdcrstatus\",'0' as \"PlInsflag\"";
                lcSqlstring = lcSqlstring + ",b.lincrstatus,'' POSTING_SOURCE,'$' COL_NULL ";
                lcSqlstring = lcSqlstring + ",NULL dpplreasoncode,NULL reasondescription,NULL dpplsetupdate,'' AS SCENARIOCODE ";
                lcSqlstring = lcSqlstring + ",0 FROMTRANSFER,NULL COMPANYCODE,NULL NONCOMPANYCODE,NULL HEADER,'' AS ORACLE_ORGANIZATIONID,NULL TRANSACTIONALNOTE";
                lcSqlstring = lcSqlstring + ",NULL CONTRACTNO,NULL BOID,NULL ISIN,NULL SETTLEMENTCYCLE,NULL QUANTITY,NULL FROMCODE,NULL TOCODE,NULL MIRCODE,NULL footer,'---' COL_NULL ";
                lcSqlstring = lcSqlstring + ",NULL FROM_CO_NONCO_FLAG,NULL TO_CO_NONCO_FLAG,NULL TOTALPOSTINGQTY,NULL TOTALDP_REMATQTY,NULL PLREASONCODE";
                lcSqlstring = lcSqlstring + ",NULL RELATIONSHIPVALUE,NULL CREATEDBY,NULL APPROVEDBY,NULL DEALERCODE,NULL TRADINGCONTRACT";
                lcSqlstring = lcSqlstring + ",NULL CLIENTCOMPANY,NULL BROKER,NULL DEALER ";
                // Joins use comma syntax with conditions in the WHERE clause. A "(+)" on a column
                // makes its table the optional side of an outer join.
                lcSqlstring = lcSqlstring + "from fin_intrbslipbook a,fin_intrbslip b,ft_t_csum c,fin_intrbdlines d,ft_t_dpmt e,ft_t_isin f,ft_t_seet g, ";
                lcSqlstring = lcSqlstring + "ft_t_cmkt h,ft_t_gsbs i,ft_t_gsbs j,ft_t_gsbs kk ";
                // The firm number is the only bound value in the fixed part of the query; it
                // restricts the c table and, through the joins, the others.
                lcSqlstring = lcSqlstring + "where c.dbname=" + AddBindValue(loParameters, "firmnumber", loLdcommon.gcFirmnumber) + " ";
                // Both sides are fixed-width yyyymmdd digit strings, so string order matches day
                // order, and any time on the given day passes.
                lcSqlstring = lcSqlstring + " and to_char(a.dadddate,'yyyymmdd')>='" + tdExecutiondate.ToString("yyyyMMdd") + "' ";
                lcSqlstring = lcSqlstring + " AND upper(b.CINTERNALTYPE)='E' ";
                lcSqlstring = lcSqlstring + "" + pcExesrno + " ";
                lcSqlstring = lcSqlstring + " and a.lstop=0 ";
                lcSqlstring = lcSqlstring + "and nvl(b.cenableedit,'C')<>'D' ";
                lcSqlstring = lcSqlstring + "and to_char(b.dposteddate,'yyyymmdd') >= '" + tdMarketdate.ToString("yyyyMMdd") + "' ";
                lcSqlstring = lcSqlstring + "and b.cslipstatus ='1' ";
                lcSqlstring = lcSqlstring + "and nvl(d.lsettled,0)=0 ";
                // Keeps slips whose edit status is blank or 'C' and that are either both
                // authorised and verified or carry a signature id. Also keeps slips with status
                // 'R' that lack an authoriser or a verifier. Oracle stores '' as NULL, so blank
                // values are tested with nvl and IS NULL.
                lcSqlstring = lcSqlstring + "and ((nvl(b.cenableedit,'C') in ('C') and ((b.cauthrisedby is not null and b.cverifiedby is not null) or length(ltrim(rtrim(nvl(b.DSIGNATUREID,''))))>0))  ";
                lcSqlstring = lcSqlstring + "or (nvl(b.cenableedit,'') in ('R') and (b.cauthrisedby is null or b.cverifiedby is null))) ";
                lcSqlstring = lcSqlstring + "and d.ntotalqty>0 ";
                // The branch clause starts with " and", or is empty, so it can be appended
                // directly after the quantity test.
                lcSqlstring = lcSqlstring + "" + pcSubHostring;
                lcSqlstring = lcSqlstring + " and a.dbname=b.dbname ";
                lcSqlstring = lcSqlstring + "and a.rno=b.rno ";
                lcSqlstring = lcSqlstring + "and a.dbname=d.dbname ";
                lcSqlstring = lcSqlstring + "and a.rno=d.rno ";
                lcSqlstring = lcSqlstring + "and a.dbname=c.dbname(+) ";
                lcSqlstring = lcSqlstring + "and a.cclientcode=c.cclientcode(+) ";
                lcSqlstring = lcSqlstring + "and a.cslipprefix=d.cslipprefix ";
                lcSqlstring = lcSqlstring + "and a.dbname=e.dbname(+) ";
                lcSqlstring = lcSqlstring + "and d.cstatus(+)='0' ";
                lcSqlstring = lcSqlstring + "and d.cpldestdpid=e.cdpid(+) ";
                lcSqlstring = lcSqlstring + "and d.cisin=f.cisin ";
                lcSqlstring = lcSqlstring + "and d.csegid=g.csegmentcode ";
                lcSqlstring = lcSqlstring + "and a.dbname=h.dbname(+) ";
                lcSqlstring = lcSqlstring + "and b.cmarkettype=h.cmarkettype(+) ";
                // i is reached through h: the Ho value comes from the market type's family code.
                // If h has no match, i has none either, and nvl returns '0'.
                lcSqlstring = lcSqlstring + "and h.dbname=i.dbname(+) ";
                lcSqlstring = lcSqlstring + "and h.cfamilycode=i.cbranchcode(+) ";
                lcSqlstring = lcSqlstring + "and a.dbname=j.dbname(+) ";
                lcSqlstring = lcSqlstring + "and a.cintrobranch=j.cbranchcode(+) ";
                // ft_t_gsbs appears three times under different aliases: i for the family code, j
                // for the introducing branch and kk for the current branch.
                lcSqlstring = lcSqlstring + "and a.dbname=kk.dbname(+) ";
                lcSqlstring = lcSqlstring + "and a.ccurbranch=kk.cbranchcode(+) ";
                lcSqlstring = lcSqlstring + "order by d.cnoticeno,e.cdpname,f.cdpcode,a.cdpid ";

                using OracleCommand loCommand = new OracleCommand(lcSqlstring, loLdcommon.gcConn);
                // Parameters are matched to the ":name" placeholders by name rather than by
                // position.
                loCommand.BindByName = true;
                loCommand.Parameters.AddRange(loParameters.ToArray());
                // The adapter is stored on loLdcommon so the finally block can dispose it on every
                // path.
                loLdcommon.moDataadapter = new OracleDataAdapter(loCommand);
                loLdcommon.moDataadapter.Fill(loDatatable);
                // Zero rows counts as a failure: the method returns null with "No data found".
                // Callers tell this case apart from an error only by reading gcErrormessage.
                if (loDatatable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "No data found";

                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }

                    if ((loDatatable != null))
                    {
                        loDatatable.Dispose();
                        loDatatable = null;
                    }

                    lcSqlstring = null;
                    return null;
                }


                // The connection is closed before the table is returned; the finally block then
                // disposes it and sets gcConn to null.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                lcSqlstring = null;
                return loDatatable;
            }
            catch (Exception exc)
            {
                // lnErrorline stays 0 when the stack trace has no "line" text, for example when no
                // debug symbols are deployed.
                Int32 lnErrorline = 0;
                if (System.Text.RegularExpressions.Regex.IsMatch(exc.StackTrace, "line"))
                {
                    // Index greater than 0 skips the parse when "line" would sit at the very start
                    // of the trace.
                    if (Regex.Match(exc.StackTrace, "line").Index > 0)
                    {
                        // Reads the digits that start 5 characters after the first "line", the
                        // number that follows "line " in the stack trace.
                        Int32.TryParse(new string(exc.StackTrace.Substring(exc.StackTrace.IndexOf("line", 0) + 5).TakeWhile(char.IsDigit).ToArray()), out lnErrorline);
                    }
                }

                loLdcommon.gcErrormessage =
                    "Error: " + exc.Message + System.Environment.NewLine + "Method name:" +
                    MethodBase.GetCurrentMethod().Name + " Error Line No:" + lnErrorline.ToString();

                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }

                // lcSqlstring holds the query text built so far, so the log records the SQL that
                // failed, or an empty string if the failure came before any SQL was built. The
                // user id and IP address are joined with no separator.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, exc.StackTrace, loLdcommon.gcErrormessage,
                    loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcSqlstring);
                return null;
            }

            finally
            {
                // This block runs after every return, including the early checks and the catch
                // block. Disposing and nulling here means no adapter or connection survives the
                // call.
                loLdcommon.moDataadapter?.Dispose();
                loLdcommon.moDataadapter = null;

                loLdcommon.gcConn?.Dispose();
                loLdcommon.gcConn = null;
            }
        }

        /// <summary>
        /// Adds a parameter named tcName to taParameters and returns the ":tcName" placeholder for
        /// string concatenation. A null tcValue binds as DBNull.Value, which is SQL NULL. For
        /// example, AddBindValue(list, "subho0", "X") adds subho0 = 'X' and returns ":subho0".
        /// </summary>
        private static string AddBindValue(List<OracleParameter> taParameters, string tcName, string tcValue)
        {
            taParameters.Add(new OracleParameter(tcName, (object)tcValue ?? DBNull.Value));
            return ":" + tcName;
        }
	}
}
