/*
 * Assigns depository slip serial numbers to pending demat transfer instructions and returns those
 * instructions as a table of fixed-width fields. The method first checks the shared Oracle
 * connection, the process bitness, the slip book setup and whether the execution date falls in the
 * financial year. It then builds a branch filter and runs one query over the remote tables. Each
 * selected row that has no slip serial yet, or every row when reinitializing, gets a serial from
 * the first slip book with room left. The slip book counter and the instruction row are each
 * updated in their own committed transaction. Every exit after the first connectivity check closes
 * loLdcommon.gcConn, and failures return null with the reason in gcErrormessage.
 */
#define TRACE
using System;
using System.Data;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using Ldcommon;
using BLL;

namespace dematInstructions
{
    public partial class deminst: BllDisposable
    {
        /// <summary>
        /// Returns the instruction table with processed_flag and FILTERREMARKS filled in for the
        /// rows it assigned, or null on any failure. tnEntireserialno other than 1 limits rows to
        /// the tnStartserial..tnEndserial range. tnReinitialize 1 reassigns serials even to rows
        /// that already have one. The caller's connection in loLdcommon is used throughout and is
        /// closed before return, so the caller must reopen it for further work.
        /// </summary>
        public System.Data.DataTable PoatoNbfcInstruction(Ldcommon.ldclasslibrary loLdcommon, string tcDpid, string tcDepository, DateTime tdExecutiondate, int tnEntireserialno, int tnStartserial, int tnEndserial, string tcTransfertype, string tcInstructiontype, LdAddon.ldclasslibrary loLdAddon, int tnReinitialize)
        {
            // Declared outside the try so the catch block can log the query text; it is still
            // empty if the failure happens before the query is built.
            string lcInstructionSql = string.Empty;
            OracleDataAdapter loDataadapter = new OracleDataAdapter();
            DataTable loDttable = new DataTable();

            try
            {
                #region Check Database Connection...
                //**************** Check Database Connection... *******************
                if (loLdcommon.gcConn.State != ConnectionState.Open)
                {
                    // The connection is left as it is here, because it is not open; every later
                    // exit closes it instead.
                    loLdcommon.gcErrormessage = "2009066: Lost connectivity with the Backoffice";
                    return null;
                }
                //***************** End Of Check Database Connection... ******************** 
                //***************** Check if 64-bit OS ... ******************************** 
                if (Environment.Is64BitOperatingSystem ==  true && Environment.Is64BitProcess == false)
                {
                    // A 32-bit process on a 64-bit OS is refused before any query runs.
                    loLdcommon.gcErrormessage = "2007237: Task cannot be done in Front Office with the software bit version installed. Please get the Office version updated to 64 Bit to perform this task.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open) 
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                //***************** End Of Check if 64-bit OS ... *******************************

                #endregion

                //Branch Filter check
                string lcSubranchcodes = string.Empty;

                // The branch filter is built only for branch ids that start with H other than HO.
                // For HO and for any other branch id, lcSubranchcodes stays empty and the query has
                // no branch condition. The Substring call needs a non-empty branch id.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "H")
                {
                    // Example: branch id HB1 goes on to build a filter, while HO and branch ids
                    // such as B01 skip this block.
                    if (loLdcommon.gcBranchid != "HO")
                    {
                        // With gnSubho set, the filter lists every sub-branch in gaSubbranchho;
                        // otherwise only the user's own branch code is used.
                        if (loLdcommon.gnSubho == 1)
                        {
                            lcSubranchcodes = "in(";
                            // The list stops at the first blank entry after the current one or at
                            // the array's end, either of which closes the parenthesis.
                            for (int ix = 0; ix <= loLdcommon.gaSubbranchho.Length - 1; ix++)
                            {
                                // Example: gaSubbranchho {"B1","B2",""} builds in('B1','B2'),
                                // because the blank third entry closes the list after B2.
                                lcSubranchcodes = lcSubranchcodes + "'" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[ix]) + "'";
                                if (ix + 1 <= loLdcommon.gaSubbranchho.Length - 1)
                                {
                                    if (loLdcommon.gaSubbranchho[ix + 1].Trim() != String.Empty)
                                    {
                                        lcSubranchcodes += ",";
                                    }
                                    else
                                    {
                                        lcSubranchcodes += ")";
                                        break;
                                    }
                                }
                                else
                                {
                                    lcSubranchcodes += ")";
                                }
                            }

                            //selected branchcodes in family,subfamily,dealer,teamleader in filter
                            if ((loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1
                            || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1))
                            {
                                int ix = 0;
                                // This clause is appended to the IN list, so the final query reads
                                // acc.boabranchcode in(...) and (cond1 or cond2 ...).
                                lcSubranchcodes += " and (";

                                for (ix = 0; ix <= loLdcommon.gaSubbranchcode.Length - 1; ix++)
                                {
                                    // Only the first flag set in this order chooses the column:
                                    // family, subfamily, dealer, current dealer, team leader,
                                    // introducer. That column is then used for every entry in
                                    // gaSubbranchcode.
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "sh.custflashflag1='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "sh.custflashflag2='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "sh.custflashflag3='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "ch.shasflashflag8='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "sh.custflashflag4='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";

                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcSubranchcodes = lcSubranchcodes + "sh.custflashflag5='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";

                                    }
                                    else
                                    {
                                        // The outer condition needs at least one flag set, so this
                                        // branch runs only when the relationship filter is the one
                                        // that is on.
                                        lcSubranchcodes = lcSubranchcodes + "sh.shasflashflag10='" + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[ix]) + "'";
                                    }
                                    if (ix + 1 <= loLdcommon.gaSubbranchcode.Length - 1)
                                    {
                                        if (loLdcommon.gaSubbranchcode[ix + 1].Trim() != String.Empty)
                                        {
                                            lcSubranchcodes += " or ";
                                        }
                                        else
                                        {
                                            lcSubranchcodes += ")";
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        lcSubranchcodes += ")";
                                    }
                                }
                            }

                        }
                        else
                        {
                            // A single branch gives the form ='code', which is appended directly
                            // after acc.boabranchcode in the query.
                            lcSubranchcodes = "='" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "'";
                        }
                    }
                }

                // One command object is reused for both UPDATE statements. Its parameters are
                // cleared before each use. It is disposed when the method leaves this block.
                using OracleCommand cmdDataprocess = loLdcommon.gcConn.CreateCommand();
                // Each UPDATE below gets its own transaction, which is assigned to the command and
                // committed before the next step begins.
                OracleTransaction loTra = null;
      
                DataTable ltSlipnumber = new DataTable();
                // Loads the slip books whose prefix matches the depository, ignoring case. The
                // rows are cached here and their Serialtaken values are advanced in memory as
                // serials are handed out.
                ltSlipnumber = loLdAddon.getslipbook(1, 1, "", "upper(slipbookprefix)=upper('" + EscapeSqlLiteral(tcDepository) + "')", "", loLdcommon);
                // Success is judged by gcErrormessage beginning with OK. A message shorter than
                // two characters makes Substring throw, which the catch handles.
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                // With no slip book rows there are no serials to assign, so the method stops
                // before running the query.
                if (ltSlipnumber.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "2007325: Setup hasn't been done in Hierarchy. Please do the entry in Hierarchy | Gap Analysis and try again.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                DataTable ltSetup = new DataTable();
                ltSetup = loLdcommon.getsetupparameters(1, 1);
                if (loLdcommon.gcErrormessage.Substring(0, 2) != "OK")
                {
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }
                // Both bounds are inclusive and come from the first setup row. An empty setup
                // table makes Rows[0] throw into the catch.
                if (tdExecutiondate < Convert.ToDateTime(ltSetup.Rows[0]["Bobegdate"]) || tdExecutiondate > Convert.ToDateTime(ltSetup.Rows[0]["boenddate"]))
                {
                    loLdcommon.gcErrormessage = "2006837: Execution date is out of current financial year range please set the date to current financial year and try again";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                //Fecth Data For Genrating instructions
                string lcCriteria;
                lcCriteria = "";

                if (tnEntireserialno != 1)
                {
                    // Example: start 10 and end 20 add between 10 and 20. A null slip serial
                    // counts as 0, so such rows pass only when the range includes 0.
                    lcCriteria = " and nvl(slipserialnumber,0) between " + tnStartserial.ToString() + " and " + tnEndserial.ToString();
                }

                int lnItrtype;
                // The query excludes rows whose bomitrtype equals this value, with null taken as
                // 0. So off_market drops type 0 rows and any other transfer type drops type 1
                // rows.
                lnItrtype = (tcTransfertype.Trim() == "off_market") ? 0 : 1;

                string lcDebitcredit;
                lcDebitcredit = (tcInstructiontype.Trim() == "Debit") ? "" : "";

                // Builds the instruction rows as padded fixed-width text fields, ordered by
                // bomsegid; that order decides which rows share a slip below. In Oracle an empty
                // literal is NULL and DECODE matches NULL to NULL, so rows without a clearer code
                // get blank or zero placeholders. The transaction code maps trade type 1 to B when
                // the clearer code has a slash or the party type is EOD; otherwise it maps type 2
                // to B. Any other trade type gives S, left-padded with 0 to two characters, as in
                // 0S. Only rows with nonzero balance and the latest matching status counter are
                // kept.
                lcInstructionSql = "Select cast(status.bomsegid as number) as serial_number," +
                       "    rpad(' ', 16, ' ') as Filler1," +
       "     lpad(boid.boiddpid, 8, '0') as DP_ID," +
       "    rpad(' ', 8, ' ') as Filler2," +
       "            lpad(nvl(status.bomrefno, '0'),24,'0') as Internal_reference_number," +
       "   decode(status.bomtrnclrcode,'', ' ', status.bomtrnclrcode) as Clearer_Code," +
       "    lpad(nvl(status.bomseserial, '0'), 7, '0') as Deposittory_Serial_number," +
        "   decode(status.bomtrnclrcode,'', ' ', substr(slipbook.slipbookprefix,2,5)) as Baid," +
        "    lpad(decode(status.bomsetttype, '', 0, nvl(status.bomsetttype, '0')), 7, '0') as Deposittory_Settlement_Id, " +
        "    lpad(nvl(boid.boid,' '), 16, '0') as Account_number,decode(status.bomtrnclrcode," + 
               "'','0', rpad(nvl(scrip.scrisin,' '), 12, ' ')) as International_security_identification_number,lpad(decode(status.bomtrnclrcode,'','0',replace(nvl(bal.balQuantity, '0'),'.','')), 15, '0') as " +
               " quantity," +
       "     to_char((decode(status.bomtrnclrcode,'',' ', to_date(trunc(bomtrnltnexecdate), 'DD/MM/YYYY')))) as Execution_Date_for_trades," +
       "    decode(status.bomtrnclrcode,'', ' ',to_char(to_date(trunc(bomtrnltnexecdate), 'DD/MM/YYYY'), 'DDMMYYYY')) as Date_of_Execution," +
       "    decode(status.bomtrnclrcode,'', ' ',rpad(' ', 11 , '0')) as Filler3," +
       "   case" +
          "     When instr(status.bomtrnclrcode,'/')>0 then lpad(nvl(decode(status.bomtrntradetype,'1','B','S'),'A'),2,'0') else" +
         "    case " +
         "     When cmm.cmmpartytype='EOD' then " +
         "    lpad(nvl(decode(status.bomtrntradetype,'1','B','S'),'A'),2,'0') else lpad(nvl(decode(status.bomtrntradetype,'2','B','S'),'A'),2,'0') end " +
         "    end as Transaction_Code," +
       "    decode(status.bomtrnclrcode,'', ' ',lpad(nvl(slipbook.slipbookprefix,' '),5,'0')) as Depository_Slip_no_Prefix," +
       "    decode(status.bomtrnclrcode,'', '0',lpad(nvl(boslip.slipnumber,'-1'),7,'0')) slipnumber_id," +
       "    decode(status.bomtrnclrcode,'', ' ',rpad(' ',7,' ')) as Filler4," +
       "    decode(status.bomtrnclrcode,'', '0',rpad('0',7,'0')) as Delivery_Tax," +
       "    decode(status.bomtrnclrcode,'', '0',rpad('0',18,'0')) as Delivery_Tobe_takenfrom," +
       "    decode(status.bomtrnclrcode,'', ' ',rpad(' ',7,' ')) as Filler5," +
       "    decode(status.bomtrnclrcode,'', '0',lpad('0',7,'0')) as Transfer_Tax," +
       "    decode(status.bomtrnclrcode,'', '0',lpad('0',18,'0')) as Taxes_tobe_taken_from," +
       "    rpad(' ',15,' ') as Clientpayin," +
       "    rpad(' ',19,' ') as Filler6," +
       "    lpad(decode(status.bomtrnclrcode,'',' ',status.bomtrnclrcode),8,'0') as Clearer_mnemonic," +
       "    lpad(decode(status.bomtrnclrcode,'',' ',to_char(bomtrnltnexecdate,'hh24mi')),4,'0') as Earliest_execution_time," +
       "    lpad(decode(status.bomtrnclrcode,'',' ','1500'),4,'0') as Latest_Execution_Time," +
       "    rpad(' ',8,' ') as Filler7," +
            "    decode(status.bomtrnclrcode,'',' ',decode(status.bomlockequality,'L','L','N','U','E', 'E','U','U','P','P'))  as LockedOrFree," +
       "    to_char(sysdate,'DD-MM-YYYY') as Date1," +
       "    rpad(' ',20,' ') as Filler8," +
       "    rpad(' ',103,' ') as Filler9," +
       "    to_date(trunc(bomtrnexecdate), 'DD/MM/YYYY') as Actual_Execution_Date, nvl(bomtrnconsdoc, '')ReferenceNo," +
       "    nvl(status.slipnumber, 0) as processed_flag," +
       "    nvl(status.filterremarks, ' ') as FILTERREMARKS," +
       "    slipbook.depository as depository,status.bomtrnclrcode"
       +" from dptrnscripbomtable@lnkldml status" +
       "     JOIN scripmaster@lnkldml scrip" +
       "    ON status.bomfirmid = scrip.scrifirmid" +
       "    and status.bomscripsegid = scrip.scrisegid" +
        "  left outer join boslip@lnkldml " +
       "     on boslip.slipserialno = status.bomseserial" +
       "    and boslip.slipfirmnumber = status.bomstamptocompanyid" +
       "   and boslip.slipdpno = status.bomtrnclrcode" +
         "  left outer join cmmasterstab@lnkldml cmm" +
       "     on cmm.cmmpartycode = boslip.slipdpno" +
       "    and cmm.cmmcounter=(select max(cmmcounter) from cmmasterstab@lnkldml where cmmpartycode = boslip.slipdpno and cmmeffectivefrom < sysdate)" +

       "  left outer join boslipscrip@lnkldml slipscrip" +
       "     on slipscrip.slipscripboid = status.bomboid" +
       "    and slipscrip.slipscripcounter = sctscounter" +
       "    and slipscrip.slipscripserialno = boslip.slipserialno" +
       "    and nvl(slipscrip.slipscripdebitcredit, 'B') = nvl(status.bomstampdebitcredit, 'B')" +

       "    JOIN holdinghdr@lnkldml ch" +
       "    ON ch.shasrefno  = status.HOLDINGNO" +
       "    and ch.shascheckingofsign <> '0'" +

       "      JOIN boaccess@lnkldml acc" +
       "     ON acc.boaccno = status.bomboid" +

       "      JOIN boaccount@lnkldml boid" +
       "    ON boid.boid = status.bomboid" +
       "    and boid.boibeneficiarytype ='P'" +
       "     JOIN tbistatusdup@lnkldml tbi" +
       "     on tbi.sctscounter = status.bomsctscounter" +

       "    LEFT OUTER JOIN balance@lnkldml bal" +
       "     ON status.bomboid=bal.balboid" +
       "    and status.bomscripsegid=bal.balscripsegid" +
        "  left outer join dprfconmaster@lnkldml dpreference" +
       "    on dpreference.dprfPoCode = nvl(boslip.slipdpno,' ')" +
        "  left outer join slipbook@lnkldml slipbook" +
       "    on slipbook.slipbookprefix = boslip.slipdpno" +

       "   WHERE(status.bomsegid is not null" +
        "     and status.bomstatementflag = 'P'" 
        + "     and acc.boafirmnumber = :firmnumber"
        + "     and trunc(status.bomtrnexecdate) <= to_date('" + tdExecutiondate.ToString("dd/MM/yyyy") + "','DD/MM/YYYY')"
        + "     and acc.boacarddispatchcode = ' '" 
        + "	    and boid.boicategorycode = ' ' " 
        + "     and slipbook.depository = :depository"
        + "     and nvl(status.bomstampdebitcredit, 'B') like '" + lcDebitcredit + "%'" + lcCriteria
        + "     and nvl(status.bomitrtype, 0) <> " + lnItrtype.ToString() + ""
        + (lcSubranchcodes == string.Empty ? "" : "     and acc.boabranchcode " + lcSubranchcodes)
        + "	    and acc.boaadrchangeflag = 'N'" +
          "     and (status.bomstampdebitcredit = 'B' or (status.bomstampdebitcredit <> 'B' and (status.bomstampdebitcredit <> 'Z' and status.bomstampdebitcredit <> 'Y')))" +
          "     and tbi.sctscounter = (select max(sctscounter) from TBISTATUSDUP@lnkldml where SCTSSANARIOCODE = tbi.SCTSSANARIOCODE and sctsscripcode = tbi.sctsscripcode  and sctsaddistatus = tbi.sctsaddistatus and SCTSBOID = tbi.sctsboid and SCTSACCNO = tbi.sctsaccno and SCTRDPID = tbi.SCTRDPID and upper(SCTSFILTREFNO2) not like '%REV%')" +
          "     and bal.balquantity<>0) " +
       "     Order By status.bomsegid";

                // The execution date is written into the SQL text as dd/MM/yyyy and matched with
                // TO_DATE, so rows executed on or before that day are included.
                loDataadapter = new OracleDataAdapter(lcInstructionSql, loLdcommon.gcConn);
                // Firm number and depository are bound as parameters. The date, the serial range
                // and the branch filter are built into the SQL text, which is why those text
                // pieces pass through EscapeSqlLiteral.
                loDataadapter.SelectCommand.Parameters.Add("firmnumber", loLdcommon.gcFirmnumber);
                loDataadapter.SelectCommand.Parameters.Add("depository", tcDepository);
                // The adapter is also kept on loLdcommon, so it stays reachable there after this
                // method returns.
                loLdcommon.moDataadapter = loDataadapter;
                loLdcommon.moDataadapter.Fill(loDttable);

                // An empty result is reported as an error and returns null, not an empty table.
                if (loDttable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "2008825: No holdings found which are eligible for execution.";
                    if (loLdcommon.gcConn.State == ConnectionState.Open)
                    {
                        loLdcommon.gcConn.Close();
                    }
                    return null;
                }

                // lnStart counts rows since the current slip was taken, and lnSerialNumber is that
                // slip book's SLIPNUMBER, used as the group size. lnTakenSrNo is the offset added
                // to SLIPSERIALNO, and lnSlipIndex points into gldr at the slip book in use.
                int lnStart = 0;
                int lnSerialNumber = 0;
                int lnTakenSrNo = 0;
                DataRow[] gldr = null;
                int lnSlipIndex = 0;

                for (int liRow = 0; liRow <= loDttable.Rows.Count - 1; liRow += 1)
                {


                    // Rows that already hold a serial are skipped unless reinitializing. Skipped
                    // rows do not advance lnStart, so they do not use up space in the current
                    // slip.
                    if (Convert.ToInt64(loDttable.Rows[liRow]["Processed_flag"]) == 0 | tnReinitialize == 1)
                    {
                        lnStart = lnStart + 1;
                        // Example with SLIPNUMBER 3: rows 1 to 3 share one serial. On row 4
                        // lnStart reaches 3, the state resets and a new serial is taken. With
                        // SLIPNUMBER 1, every row gets its own serial.
                        if ((lnStart == lnSerialNumber) & (lnStart > 0))
                        {
                            lnStart = 0;
                            lnTakenSrNo = 0;
                            lnSerialNumber = 0;
                        }


                        // lnSerialNumber is 0 on the first eligible row, after a reset, or when
                        // the slip book's SLIPNUMBER is itself 0. In the last case a new serial is
                        // taken for every row.
                        if (lnSerialNumber == 0)
                        {

                            // The cached rows are searched again on each new slip, so Serialtaken
                            // values already advanced in memory during this call are taken into
                            // account.
                            gldr = ltSlipnumber.Select("Depository ='" + EscapeSqlLiteral(tcDepository) + "'");
                            if (gldr.Length == 0)
                            {
                                loLdcommon.gcErrormessage = "2007437: Depository Slip Numbers Finished for '" + tcDepository + "' so instructions cannot be generated";
                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                {
                                    loLdcommon.gcConn.Close();
                                }
                                return null;
                            }

                            bool llSlipfound = false;
                            for (int ix = 0; ix <= gldr.Length - 1; ix += 1)
                            {
                                // A slip book has room while SLIPSERIALNO plus Serialtaken is no
                                // more than BOBSERIALTO. Example: 1000 + 4 <= 1010 passes and
                                // yields serial 1004, while 1000 + 11 fails and the next book is
                                // tried.
                                if (Convert.ToInt32(gldr[ix]["Serialtaken"]) + Convert.ToInt64(gldr[ix]["SLIPSERIALNO"]) <= Convert.ToInt64(gldr[ix]["BOBSERIALTO"]))
                                {
                                    lnSerialNumber = Convert.ToInt32(gldr[ix]["SLIPNUMBER"]);
                                    lnTakenSrNo = Convert.ToInt32(gldr[ix]["Serialtaken"]);
                                    // The cached row is advanced before the UPDATE, so p1 writes
                                    // the new count and the next slip taken in this call starts
                                    // from it.
                                    gldr[ix]["Serialtaken"] = Convert.ToInt32(gldr[ix]["Serialtaken"]) + 1;
                                    cmdDataprocess.CommandType = CommandType.Text;
                                    loTra = null;
                                    loTra = loLdcommon.gcConn.BeginTransaction();
                                    cmdDataprocess.Transaction = loTra;
                                    cmdDataprocess.CommandText = "UPDATE slipbook SET Serialtaken=:p1  WHERE Firm_number=:p2 ";
                                    cmdDataprocess.CommandText += " and prefix=:p3 and Depository=:p4";
                                    cmdDataprocess.CommandText += " and slipbookprefix=:p5 and branchcode=:p6";
                                    cmdDataprocess.Parameters.Clear();
                                    cmdDataprocess.Parameters.Add("p1", gldr[ix]["Serialtaken"]);
                                    cmdDataprocess.Parameters.Add("p2", loLdcommon.gcFirmnumber);
                                    cmdDataprocess.Parameters.Add("p3", gldr[ix]["PREFIX"]);
                                    cmdDataprocess.Parameters.Add("p4", gldr[ix]["DEPOSITORY"]);
                                    cmdDataprocess.Parameters.Add("p5", gldr[ix]["SLIPBOOKPREFIX"]);
                                    cmdDataprocess.Parameters.Add("p6", gldr[ix]["BRANCHCODE"]);
                                    cmdDataprocess.ExecuteNonQuery();
                                    // The counter is committed at once. If a later step fails, the
                                    // serials taken so far stay recorded as used.
                                    loTra.Commit();
                                    loTra.Dispose();
                                    llSlipfound = true;
                                    lnSlipIndex = ix;
                                    break;
                                }
                            }
                            // Every matching slip book is exhausted, so generation stops. Rows
                            // updated earlier in this call keep their assigned serials.
                            if (llSlipfound == false)
                            {
                                loLdcommon.gcErrormessage = "2007437: Depository Slip Numbers Finished for '" + Convert.ToString(loDttable.Rows[liRow]["depository"]) + "' so instructions cannot be generated";
                                if (loLdcommon.gcConn.State == ConnectionState.Open)
                                {
                                    loLdcommon.gcConn.Close();
                                }
                                return null;
                            }

                            // Counting starts again for the new slip, so the reset check above
                            // fires after SLIPNUMBER more eligible rows.
                            lnStart = 0;
                        }
                        // lnTakenSrNo keeps the count from before the increment, so every row in
                        // one group gets the same serial. Example: SLIPSERIALNO 1000 with
                        // Serialtaken 4 gives 1004.
                        long lnSlipserialno = (Convert.ToInt64(gldr[lnSlipIndex]["SLIPSERIALNO"])) + lnTakenSrNo;
                        // Blank or whitespace-only remarks from the slip book are stored as an
                        // empty string.
                        string lcFilterremarks = String.IsNullOrWhiteSpace(Convert.ToString(gldr[lnSlipIndex]["FILTERREMARKS"])) ? "" : Convert.ToString(gldr[lnSlipIndex]["FILTERREMARKS"]);
                        
                        cmdDataprocess.CommandType = CommandType.Text;
                        loTra = null;
                        loTra = loLdcommon.gcConn.BeginTransaction();
                        cmdDataprocess.Transaction = loTra;

                        // Records the serial on the instruction row in its own transaction, so
                        // each row's assignment is committed separately.
                        cmdDataprocess.CommandText = "UPDATE dptrnscripbomtable SET slipnumber=:p1,FILTERREMARKS=:p2 ";
                        cmdDataprocess.CommandText += " WHERE firmnumber=:p3 and segid=:p4 and refno=:p5 ";

                        cmdDataprocess.Parameters.Clear();
                        cmdDataprocess.Parameters.Add("p1", lnSlipserialno);
                        cmdDataprocess.Parameters.Add("p2", lcFilterremarks);
                        cmdDataprocess.Parameters.Add("p3", loLdcommon.gcFirmnumber);
                        // Serial_number and the zero-padded Internal_reference_number are turned
                        // back into numbers to match segid and refno. Example: 000...0123 becomes
                        // 123.
                        cmdDataprocess.Parameters.Add("p4", Convert.ToDouble(loDttable.Rows[liRow]["Serial_number"]));
                        cmdDataprocess.Parameters.Add("p5", Convert.ToDouble(loDttable.Rows[liRow]["Internal_reference_number"]));

                        cmdDataprocess.ExecuteNonQuery();
                        loTra.Commit();
                        loTra.Dispose();

                        // The returned table shows the assigned serial in processed_flag, matching
                        // what was just written to the database.
                        loDttable.Rows[liRow]["Processed_flag"] = lnSlipserialno;
                        loDttable.Rows[liRow]["FILTERREMARKS"] = lcFilterremarks;
                    }
                }
                // Marks all rows unchanged, so the returned table carries no pending edits from
                // the write-back above.
                loDttable.AcceptChanges();

                // The shared connection is closed on success as well, just as it is on each error
                // path.
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                return loDttable;
            }
            catch (Exception lo_err)
            {
                int liErrLineNo = 0;
                // liErrLineNo stays 0 unless the stack trace holds the marker text at a position
                // past its start.
                if (System.Text.RegularExpressions.Regex.IsMatch(lo_err.StackTrace, "At Line:"))
                {
                    if (System.Text.RegularExpressions.Regex.Match(lo_err.StackTrace, "At Line:").Index > 0)
                    {
                        liErrLineNo = Convert.ToInt32(lo_err.StackTrace.Substring(lo_err.StackTrace.IndexOf("At Line:", 0) + 6));
                    }
                }

                // The message names the method and the line value found above, after the code used
                // for the general failure case.
                loLdcommon.gcErrormessage = "2007437: " + lo_err.Message + Environment.NewLine + "At Form: " + MethodBase.GetCurrentMethod().Name + " At Line: " + liErrLineNo.ToString();

                //*** Terminate the Connection ***//
                if (loLdcommon.gcConn.State == ConnectionState.Open)
                {
                    loLdcommon.gcConn.Close();
                }
                // The log entry includes the query text, which is empty if the failure happened
                // before the query was built.
                loLdcommon.WriteToErrorLog(MethodBase.GetCurrentMethod().Name, lo_err.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, loLdcommon.gcUserid + loLdcommon.gcLoginipaddress, lcInstructionSql);

                // Any exception, including those from the UPDATE steps, ends with null. Serials
                // committed before the failure are not undone.
                return null;
            }
        }
    }
}
