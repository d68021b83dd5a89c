-- Tables of the back-office database that the jobs read and write, with the columns they name.
-- Plain Oracle DDL, tables only.

-- PledgeInstruction (deminst.2.cs)
create table fin_intrbslipbook (dbname varchar2(20), rno number(10), cclientname varchar2(100), cintrobranch varchar2(20),
  crelativecode varchar2(20), cdpid varchar2(20), dadddate date, lstop number(1), cclientcode varchar2(20),
  cslipprefix varchar2(20), ccurbranch varchar2(20), cfirstbranch varchar2(20));
create table fin_intrbslip (dbname varchar2(20), rno number(10), cprogramid varchar2(20), ctransmoderefno varchar2(30),
  cactiontype varchar2(10), dposteddate date, cauthrisedby varchar2(20), cenableedit char(1), lincrstatus number(1),
  cinternaltype varchar2(5), cslipstatus varchar2(5), cverifiedby varchar2(20), dsignatureid varchar2(30), cmarkettype varchar2(10));
create table ft_t_csum (dbname varchar2(20), cclientcode varchar2(20), ssegmentname varchar2(50));
create table fin_intrbdlines (dbname varchar2(20), rno number(10), cslipprefix varchar2(20), nslipno number(10),
  ntotalqty number(15,3), cremarks varchar2(100), cpldestregno varchar2(30), cnoticeno varchar2(30), lsettled number(1),
  cstatus varchar2(5), cpldestdpid varchar2(20), cisin varchar2(12), csegid varchar2(10));
create table ft_t_dpmt (dbname varchar2(20), cdpid varchar2(20), cdpname varchar2(100));
create table ft_t_isin (cisin varchar2(12), cdpcode varchar2(20));
create table ft_t_seet (csegmentcode varchar2(10), ssegmentvalue varchar2(50));
create table ft_t_cmkt (dbname varchar2(20), cmarkettype varchar2(10), cfamilycode varchar2(20));
create table ft_t_gsbs (dbname varchar2(20), cbranchcode varchar2(20), sbsegmentname varchar2(50));

-- UnPledgeInstruction (deminst.3.cs)
create table lcinst (cldetailid number(10), obserial varchar2(10), instserial number(10), financialserial number(10), clisin varchar2(12));
create table cldetail (clientid number(10), bemasterid number(10), cldpid varchar2(20), clddpid varchar2(20), cldpcltid varchar2(20));
create table bemaster (bemasterid number(10));

-- PoatoNbfcInstruction (deminst.6.cs)
create table dptrnscripbomtable (bomsegid number(10), bomrefno number(24), bomtrnclrcode varchar2(20), bomseserial number(10),
  bomsetttype varchar2(10), bomtrnltnexecdate date, bomtrntradetype varchar2(1), bomlockequality varchar2(1), bomtrnexecdate date,
  bomtrnconsdoc varchar2(30), slipnumber number(10), filterremarks varchar2(100), bomfirmid varchar2(20), bomscripsegid number(10),
  bomstamptocompanyid varchar2(20), bomboid varchar2(20), bomstampdebitcredit varchar2(1), holdingno number(10),
  bomsctscounter number(10), bomstatementflag varchar2(1), bomitrtype number(2), firmnumber varchar2(20), segid number(10),
  refno number(24), slipserialnumber number(10), sctscounter number(10));
create table scripmaster (scrifirmid varchar2(20), scrisegid number(10), scrisin varchar2(12));
create table boslip (slipserialno number(10), slipfirmnumber varchar2(20), slipdpno varchar2(20), slipnumber number(10));
create table cmmasterstab (cmmpartycode varchar2(20), cmmcounter number(10), cmmeffectivefrom date, cmmpartytype varchar2(10));
create table boslipscrip (slipscripboid varchar2(20), slipscripcounter number(10), slipscripserialno number(10), slipscripdebitcredit varchar2(1));
create table holdinghdr (shasrefno number(10), shascheckingofsign varchar2(1), shasflashflag8 varchar2(1));
create table boaccess (boaccno varchar2(20), boafirmnumber varchar2(20), boacarddispatchcode varchar2(1), boabranchcode varchar2(20),
  boaadrchangeflag varchar2(1));
create table boaccount (boid varchar2(20), boiddpid varchar2(20), boibeneficiarytype varchar2(1), boicategorycode varchar2(1));
create table tbistatusdup (sctscounter number(10), sctssanariocode varchar2(10), sctsscripcode varchar2(20), sctsaddistatus varchar2(10),
  sctsboid varchar2(20), sctsaccno varchar2(20), sctrdpid varchar2(20), sctsfiltrefno2 varchar2(30));
create table balance (balboid varchar2(20), balscripsegid number(10), balquantity number(15,3));
create table dprfconmaster (dprfpocode varchar2(20));

-- Slip books (LdAddon.getslipbook; deminst.6.cs and Iciciexport update them)
create table slipbook (firm_number varchar2(20), istacur number(1), sliptype varchar2(10), slipmodule varchar2(10),
  slipbookprefix varchar2(20), depository varchar2(10), prefix varchar2(10), branchcode varchar2(20), slipserialno number(10),
  bobserialto number(10), serialtaken number(10), slipnumber number(10), filterremarks varchar2(100),
  iseriesno number(10), bcnty2 varchar2(20), bdesc2 varchar2(20));

-- Ldcommon.getsetupparameters: the setup dates each job checks
create table setupparameters (firmnumber varchar2(20), financialyear varchar2(9), bobegdate date, boenddate date,
  onorafterdate date, normafterdate date, fromdate date, upto date, f_02000 date, f_02050 date, quarterstart date, quarterend date);

-- Ldcommon.getStockexchangecode
create table stockexchange (operation varchar2(20), exchangecode varchar2(10));

-- LdAddon.getExchangeparameter
create table exchangeparameter (exchangecode varchar2(10), segment varchar2(10), firmnumber varchar2(20),
  transactioncode varchar2(10), financialyear varchar2(9));

-- Ldmasters.getdpmaster (BentoclientInstruction)
create table dpdepmaster (firmnumber varchar2(20), dpid varchar2(20), active number(1));

-- cdslexport (deminst.8.cs)
create table mdematinst_bo (mdematinst_fileno number(10));
create table dpmaster (senderfileno number(10), companyno varchar2(10), dptype varchar2(10));

-- cdslinternaldpexport (deminst.9.cs; BLL.sqldef)
create table entityinstructionstatus (status number(2), filename varchar2(255), error varchar2(255));

-- cdslInterinternaldpexport (deminst.11.cs)
create table dpmast (seg_cd varchar2(10), d_depository varchar2(10), dpm_to varchar2(100), dpm_from varchar2(100), dpm_name varchar2(100),
  dpm_folder varchar2(255), dpm_segment varchar2(10), dpm_usercode varchar2(30), dpm_password varchar2(30), dpm_kerberosticket varchar2(100),
  dpm_proxyticket varchar2(100), dpm_sss_usercode varchar2(30), dpm_sss_password varchar2(30), dpm_use_proxy varchar2(1),
  dpm_cdslco varchar2(10), dpm_dp_type varchar2(10), dpm_dp_id varchar2(20));

-- cdslprincipalexport (deminst.17.cs; BLL.DataNavigations) and Ldcommon.setUserImportFilesstat
create table userimportfiles (importdate date, filetype varchar2(20), file_name varchar2(255), bdp_id varchar2(20), dp_id varchar2(20),
  client_id number(10), totalrecords number(10), processedrecords number(10), filesize number(15), filetime date,
  rejectedrecords number(10), duplicaterecords number(10), userid varchar2(20));
create table cdslaccountlevel (settlemnt_type varchar2(10));

-- Payininstruction (deminst.15.cs)
create table if_dpinstrdet (firmnumber varchar2(20), instrtype varchar2(5), aud varchar2(5), tdrs varchar2(20), engdpid varchar2(20),
  dpname varchar2(100), cdsldpid varchar2(20), cdslbenname varchar2(100), cdslbenid varchar2(20), instrno varchar2(20),
  non_complaince varchar2(5), cdslbenadd varchar2(200), cdslbenadd1 varchar2(200), blank_format varchar2(5), settlementno varchar2(20),
  settlementtype varchar2(5), isinnumber varchar2(12), executiondate date, checkdigit varchar2(5), cmbeneficiaryid varchar2(20),
  nationalid varchar2(20), accountcode varchar2(20), accountname varchar2(100), cdslaccountcode varchar2(20), ifidpin number(1),
  is_cashinsett varchar2(1), default_qty varchar2(1));
create table if_decldpp (firmnumber varchar2(20), decldpp_tdrs varchar2(30), dpinstr_isinnumber varchar2(12), dpinstr_setno varchar2(20),
  decldpptransdate date, qty number(15));
create table if_selection_criteria (firmnumber varchar2(20), settlementno varchar2(20), isinnumber varchar2(12), combeneficiaryid varchar2(20),
  combeneficiaryacno varchar2(20), instrcount number(15), execcount number(15), executiondate date, dpid varchar2(20),
  is_cashinsett varchar2(1), ifidpin number(1));
create table onlinedp_master (dpid varchar2(20), title varchar2(20));
create table dpshare_ledger (firmnumber varchar2(20), dpid varchar2(20), isinnumber varchar2(12), settlementno varchar2(20), depqty number(15),
  branchid varchar2(20), accountcode varchar2(20), ledger varchar2(20), pdsno varchar2(20));
create table security_master (firmnumber varchar2(20), cdslisinnumber varchar2(12), securityname varchar2(100));
