/*
 * Builds one large Oracle SELECT statement by joining text fragments fetched from StringLookup by
 * numeric key. Into that text it splices the escaped firm number, the DP id, the holding date and
 * the shortage buffer, plus five filter fragments built by the caller. It runs the statement
 * through an OracleDataAdapter on the caller's open connection and returns the rows as a
 * DataTable. Shared state lives on the loLdcommon object, which supplies the connection and the
 * branch and filter settings and receives the adapter and any error text. The connection must be
 * open on entry, and every exit after that check closes it. Failures return null with a code or
 * message left in gcErrormessage.
 */
using System;
using System.Linq;
using App.Support;

namespace dematInstructions
{
    /// <summary>
    /// Application specific implementation class of BllDisposable
    /// </summary>
    public partial class deminst : BLL.BllDisposable
    {
        /// <summary>
        /// Returns a filled DataTable on success, or null on every failure path, with the reason
        /// left in loLdcommon.gcErrormessage, so callers must test for null before using the
        /// result. Precondition: loLdcommon.gcConn must already be open, and the method closes it
        /// before any later return, so a caller that wants another query has to reopen it.
        /// tcNodelfilter, tcSettlementfilter, tcPhysicalfilter, tcDematfilter and tcBentopoolFilter
        /// go into the SQL text exactly as given. Each must therefore be a ready-made SQL fragment
        /// or an empty string.
        /// </summary>
        public System.Data.DataTable StockstoUnpledge(Ldcommon.ldclasslibrary loLdcommon, int tnAngleselection, int tnDatasessionid, string tcBackend,
                string tcMainstring, string tcSubstring, string tcExchangecode, string tcBooktypecode, int tnStartsettlement,
               string tcNodelfilter, string tcPhysicalfilter, string tcDematfilter, string tcSettlementfilter, string tcDpid, DateTime tdHoldingupto, string tcBentopoolFilter, Double tnShortagebuffer)
        {
            // Declared outside the try block so the catch handler can pass the part of the query
            // built before a failure to WriteToErrorLog. It starts empty, so a failure before the
            // first fragment is appended logs an empty command.
            System.String oledbSelectCommand = String.Empty;
            // Created up front but handed back only when Fill produced at least one row. On every
            // other path it is dropped and null is returned instead.
            System.Data.DataTable dataTable = new System.Data.DataTable();

            // Everything from here to the successful return sits in one try block, so any
            // exception thrown while building or running the query reaches the same catch handler
            // and ends in a null result.
            try
            {
                // Any state other than Open, such as Closed or Broken, ends the call at once with
                // INT#79.
                if (loLdcommon.gcConn.State != System.Data.ConnectionState.Open)
                {
                    loLdcommon.gcErrormessage = "INT#79"; // Connection Closed
                    // No close is attempted on this path because the connection is not open. It is
                    // the only failure exit that leaves the connection in the state it was found.
                    return null;
                }

                // The bitness test applies only on a 64-bit operating system: there a 32-bit
                // process stops with DBC#205. On a 32-bit operating system the test is skipped and
                // the query goes ahead.
                if (Environment.Is64BitOperatingSystem)
                {
                    if (Environment.Is64BitProcess == false)
                    {
                        loLdcommon.gcErrormessage = "DBC#205"; // Application should be build with x64 target
                        // From here on, each exit closes the connection before returning, so every
                        // return after the open check leaves gcConn closed.
                        if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                        return null;
                    }
                }

                // Stays empty unless gcBranchid starts with a lowercase "j" and is not exactly
                // "jg". Every other branch id skips all filter building below.
                System.String lcBranchfilter = String.Empty;
                // Substring(0, 1) throws ArgumentOutOfRangeException when gcBranchid is empty, and
                // a null gcBranchid throws too. Either case lands in the catch block and returns
                // null. The string comparison is ordinal and case-sensitive, so "J..." does not
                // match.
                if (loLdcommon.gcBranchid.Substring(0, 1) == "j")
                {
                    // Only the exact id "jg" is excluded. Longer ids that begin with "jg", such as
                    // "jg1", still get a filter.
                    if (loLdcommon.gcBranchid != "jg")
                    {
                        // A gnSubho of exactly 1 selects a list filter built from gaSubbranchho,
                        // optionally followed by a second list from gaSubbranchcode. Any other
                        // value falls through to a single equality test on gcBranchcode.
                        if (loLdcommon.gnSubho == 1)
                        {
                            lcBranchfilter = " and entry_head4 in ( ";
                            // Trace for gaSubbranchho = {"A", "B", " "}: the first pass appends "
                            // 'A' " and a comma. The second pass appends " 'B' ", sees that the
                            // third entry is blank, appends fragment 433 and stops. Blank padding
                            // at the end of the array is therefore never quoted into the list.
                            for (int i = 0; i <= (loLdcommon.gaSubbranchho.Length - 1); i++)
                            {
                                // Every element is passed through EscapeSqlLiteral before being
                                // wrapped in single quotes with a space on each side.
                                lcBranchfilter = lcBranchfilter + " '" + EscapeSqlLiteral(loLdcommon.gaSubbranchho[i]) + "' ";
                                // (i + 1) <= Length - 1 is the same test as i + 1 < Length. The
                                // loop peeks at the next element only when one exists, so the last
                                // element never gets a trailing comma. The first element is always
                                // quoted, even if blank, because only the following element is
                                // ever tested.
                                if ((i + 1) <= (loLdcommon.gaSubbranchho.Length - 1))
                                {
                                    // Trim() makes whitespace-only entries count as blank. A null
                                    // entry would throw NullReferenceException here and end in the
                                    // catch block.
                                    if (loLdcommon.gaSubbranchho[i + 1].Trim() != String.Empty)
                                    {
                                        lcBranchfilter = lcBranchfilter + ",";
                                    }
                                    else
                                    {
                                        // Fragment 433 goes in at the first blank slot and the
                                        // loop breaks. Any entries after a blank one are ignored,
                                        // even if they are not blank.
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(433);
                                        break;
                                    }
                                }
                            }

                            // The second list is added only when at least one of these seven flags
                            // equals exactly 1. Other nonzero values, such as 2, do not trigger
                            // it.
                            if (loLdcommon.gnFamilyfilter == 1 || loLdcommon.gnSubFamilyfilter == 1 || loLdcommon.gnDealerfilter == 1 || loLdcommon.gnTeamleaderfilter == 1 || loLdcommon.gnIntroducerfilter == 1 || loLdcommon.gnRelationshipfilter == 1 || loLdcommon.gnCurDealerfilter == 1)
                            {
                                // Fragment 436 is appended once, before any code entries. Each
                                // code entry below brings its own prefix fragment and is closed by
                                // the code with a quote and a space.
                                lcBranchfilter = lcBranchfilter + StringLookup.Get(436);
                                int i;
                                for (i = 0; i <= (loLdcommon.gaSubbranchcode.Length - 1); i++)
                                {

                                    // The flags are tested in a fixed priority: gnFamilyfilter,
                                    // gnSubFamilyfilter, gnDealerfilter, gnCurDealerfilter,
                                    // gnTeamleaderfilter, gnIntroducerfilter. If gnDealerfilter
                                    // and gnTeamleaderfilter are both 1, every code gets fragment
                                    // 521 because the dealer test comes first. The flags do not
                                    // change inside the loop, so all codes in one call get the
                                    // same prefix.
                                    if (loLdcommon.gnFamilyfilter == 1)
                                    {
                                        // The code value is escaped before it is closed with a
                                        // quote and a space. The same holds for every branch of
                                        // this chain.
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(449) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else if (loLdcommon.gnSubFamilyfilter == 1)
                                    {
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(482) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else if (loLdcommon.gnDealerfilter == 1)
                                    {
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(521) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else if (loLdcommon.gnCurDealerfilter == 1)
                                    {
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(562) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else if (loLdcommon.gnTeamleaderfilter == 1)
                                    {
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(611) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else if (loLdcommon.gnIntroducerfilter == 1)
                                    {
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(654) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    else
                                    {
                                        // Reached only when gnRelationshipfilter is 1 and the six
                                        // flags tested before it are not. The enclosing if
                                        // guarantees at least one of the seven flags is 1.
                                        lcBranchfilter = lcBranchfilter + StringLookup.Get(705) + EscapeSqlLiteral(loLdcommon.gaSubbranchcode[i]) + "' ";
                                    }
                                    // Same look-ahead as the first list: a comma goes before a
                                    // non-blank next code, and at the first blank code fragment
                                    // 433 is added and the loop stops. The last array element
                                    // never gets a trailing comma.
                                    if ((i + 1) <= (loLdcommon.gaSubbranchcode.Length - 1))
                                    {
                                        if (loLdcommon.gaSubbranchcode[i + 1].Trim() != String.Empty)
                                        {
                                            lcBranchfilter = lcBranchfilter + ",";
                                        }
                                        else
                                        {
                                            // Codes after the first blank entry are dropped even
                                            // if they hold values, just as in the gaSubbranchho
                                            // list.
                                            lcBranchfilter = lcBranchfilter + StringLookup.Get(433);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // gcBranchcode is escaped before it is placed between the quotes.
                            // gaSubbranchho, gaSubbranchcode and the seven filter flags are not
                            // consulted on this path.
                            lcBranchfilter = " and entry_head4 = '" + EscapeSqlLiteral(loLdcommon.gcBranchcode) + "' ";
                        }
                    }
                }

                // The query text is assembled purely by concatenation, with no separator inserted
                // between fragments. Each fragment must therefore carry its own spacing, and the
                // keys must stay in this exact order. Several keys are used more than once as
                // repeated sub-blocks, so changing the text behind a shared key changes every
                // place it appears.
                oledbSelectCommand += StringLookup.Get(87081);
                oledbSelectCommand += StringLookup.Get(87114);
                oledbSelectCommand += StringLookup.Get(87246);
                oledbSelectCommand += StringLookup.Get(87329);
                oledbSelectCommand += StringLookup.Get(87412);
                oledbSelectCommand += StringLookup.Get(87509);
                oledbSelectCommand += StringLookup.Get(87598);
                // Keys 87695, 87740, 87896 and 87951 form a run that is appended again after
                // fragments 88002 and 88182, so those four fragments appear twice in the text.
                oledbSelectCommand += StringLookup.Get(87695);
                oledbSelectCommand += StringLookup.Get(87740);
                oledbSelectCommand += StringLookup.Get(87896);
                oledbSelectCommand += StringLookup.Get(87951);
                oledbSelectCommand += StringLookup.Get(88002);
                oledbSelectCommand += StringLookup.Get(88182);
                // Second use of the four-key run that follows 87598. Any edit to one of these keys
                // must read correctly in both positions.
                oledbSelectCommand += StringLookup.Get(87695);
                oledbSelectCommand += StringLookup.Get(87740);
                oledbSelectCommand += StringLookup.Get(87896);
                oledbSelectCommand += StringLookup.Get(87951);
                oledbSelectCommand += StringLookup.Get(88249);
                oledbSelectCommand += StringLookup.Get(88344);
                oledbSelectCommand += StringLookup.Get(88427);
                oledbSelectCommand += StringLookup.Get(88565);
                oledbSelectCommand += StringLookup.Get(88723);
                oledbSelectCommand += StringLookup.Get(88794);
                oledbSelectCommand += StringLookup.Get(88831);
                oledbSelectCommand += StringLookup.Get(88997);
                oledbSelectCommand += StringLookup.Get(89068);
                oledbSelectCommand += StringLookup.Get(89111);
                oledbSelectCommand += StringLookup.Get(89162);
                oledbSelectCommand += StringLookup.Get(89221);
                oledbSelectCommand += StringLookup.Get(89318);
                oledbSelectCommand += StringLookup.Get(89371);
                oledbSelectCommand += StringLookup.Get(89432);
                oledbSelectCommand += StringLookup.Get(89539);
                oledbSelectCommand += StringLookup.Get(89636);
                oledbSelectCommand += StringLookup.Get(89733);
                oledbSelectCommand += StringLookup.Get(89832);
                // First embedding of gcFirmnumber, escaped and closed with a quote and a space.
                // tcNodelfilter follows directly, unescaped, so a non-empty value must begin with
                // a connector that is valid SQL at this point. An empty string adds nothing.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(89899) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' " + tcNodelfilter;
                oledbSelectCommand += StringLookup.Get(89978);
                // gcFirmnumber is embedded ten times in all. Each time it is escaped and followed
                // by a closing quote and a space, and every embedding takes the same value from
                // loLdcommon.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(90083) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                oledbSelectCommand += StringLookup.Get(90142);
                oledbSelectCommand += StringLookup.Get(90209);
                oledbSelectCommand += StringLookup.Get(90308);
                oledbSelectCommand += StringLookup.Get(90417);
                oledbSelectCommand += StringLookup.Get(90534);
                // tcSettlementfilter is appended right after fragment 90643. The code adds no
                // quote, space or escaping around it.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(90643) + tcSettlementfilter;
                oledbSelectCommand += StringLookup.Get(90738);
                oledbSelectCommand += StringLookup.Get(90829);
                oledbSelectCommand += StringLookup.Get(90938);
                oledbSelectCommand += StringLookup.Get(90995);
                oledbSelectCommand += StringLookup.Get(91052);
                oledbSelectCommand += StringLookup.Get(91121);
                oledbSelectCommand += StringLookup.Get(91182);
                oledbSelectCommand += StringLookup.Get(91247);
                oledbSelectCommand += StringLookup.Get(91312);
                oledbSelectCommand += StringLookup.Get(91347);
                oledbSelectCommand += StringLookup.Get(91509);
                oledbSelectCommand += StringLookup.Get(91576);
                oledbSelectCommand += StringLookup.Get(91615);
                oledbSelectCommand += StringLookup.Get(91662);
                oledbSelectCommand += StringLookup.Get(91695);
                oledbSelectCommand += StringLookup.Get(91732);
                oledbSelectCommand += StringLookup.Get(91880);
                oledbSelectCommand += StringLookup.Get(91927);
                oledbSelectCommand += StringLookup.Get(91970);
                oledbSelectCommand += StringLookup.Get(92057);
                oledbSelectCommand += StringLookup.Get(92130);
                oledbSelectCommand += StringLookup.Get(92223);
                oledbSelectCommand += StringLookup.Get(92338);
                oledbSelectCommand += StringLookup.Get(92389);
                oledbSelectCommand += StringLookup.Get(92410);
                // The run from 92495 through 94431 is appended a second time after fragments 94496
                // and 94517. The copies match key for key, including where the firm number and
                // tcPhysicalfilter go in, except that 93862 and 94022 here become 94604 and 94695
                // in the second copy.
                oledbSelectCommand += StringLookup.Get(92495);
                oledbSelectCommand += StringLookup.Get(92576);
                oledbSelectCommand += StringLookup.Get(92659);
                oledbSelectCommand += StringLookup.Get(92740);
                oledbSelectCommand += StringLookup.Get(92823);
                oledbSelectCommand += StringLookup.Get(92880);
                oledbSelectCommand += StringLookup.Get(92971);
                oledbSelectCommand += StringLookup.Get(93000);
                oledbSelectCommand += StringLookup.Get(93138);
                oledbSelectCommand += StringLookup.Get(93179);
                oledbSelectCommand += StringLookup.Get(93212);
                oledbSelectCommand += StringLookup.Get(93253);
                oledbSelectCommand += StringLookup.Get(93302);
                // Firm number inserted inside the repeated run, so the same value appears at the
                // matching point of both copies.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(93421) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                oledbSelectCommand += StringLookup.Get(93486);
                oledbSelectCommand += StringLookup.Get(93587);
                oledbSelectCommand += StringLookup.Get(93672);
                oledbSelectCommand += StringLookup.Get(93763);
                oledbSelectCommand += StringLookup.Get(93862);
                // tcPhysicalfilter is appended unescaped directly after fragment 93951. It goes
                // into each copy of the repeated run, so the one string has to be valid SQL in
                // both places.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(93951) + tcPhysicalfilter;
                oledbSelectCommand += StringLookup.Get(94022);
                oledbSelectCommand += StringLookup.Get(94083);
                oledbSelectCommand += StringLookup.Get(91121);
                oledbSelectCommand += StringLookup.Get(94146);
                oledbSelectCommand += StringLookup.Get(91312);
                oledbSelectCommand += StringLookup.Get(94205);
                oledbSelectCommand += StringLookup.Get(94349);
                oledbSelectCommand += StringLookup.Get(91576);
                oledbSelectCommand += StringLookup.Get(91615);
                oledbSelectCommand += StringLookup.Get(94396);
                oledbSelectCommand += StringLookup.Get(94431);
                oledbSelectCommand += StringLookup.Get(94496);
                oledbSelectCommand += StringLookup.Get(94517);
                oledbSelectCommand += StringLookup.Get(92495);
                oledbSelectCommand += StringLookup.Get(92576);
                oledbSelectCommand += StringLookup.Get(92659);
                oledbSelectCommand += StringLookup.Get(92740);
                oledbSelectCommand += StringLookup.Get(92823);
                oledbSelectCommand += StringLookup.Get(92880);
                oledbSelectCommand += StringLookup.Get(92971);
                oledbSelectCommand += StringLookup.Get(93000);
                oledbSelectCommand += StringLookup.Get(93138);
                oledbSelectCommand += StringLookup.Get(93179);
                oledbSelectCommand += StringLookup.Get(93212);
                oledbSelectCommand += StringLookup.Get(93253);
                oledbSelectCommand += StringLookup.Get(93302);
                // Firm number at the position that matches its place in the first copy of the run.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(93421) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                oledbSelectCommand += StringLookup.Get(93486);
                oledbSelectCommand += StringLookup.Get(93587);
                oledbSelectCommand += StringLookup.Get(93672);
                oledbSelectCommand += StringLookup.Get(93763);
                // 94604 takes the place that 93862 held in the first copy. Everything else up to
                // the physical filter matches.
                oledbSelectCommand += StringLookup.Get(94604);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(93951) + tcPhysicalfilter;
                // 94695 takes the place of 94022 from the first copy. The keys that follow, up to
                // 94431, are the same as before.
                oledbSelectCommand += StringLookup.Get(94695);
                oledbSelectCommand += StringLookup.Get(94083);
                oledbSelectCommand += StringLookup.Get(91121);
                oledbSelectCommand += StringLookup.Get(94146);
                oledbSelectCommand += StringLookup.Get(91312);
                oledbSelectCommand += StringLookup.Get(94205);
                oledbSelectCommand += StringLookup.Get(94349);
                oledbSelectCommand += StringLookup.Get(91576);
                oledbSelectCommand += StringLookup.Get(91615);
                oledbSelectCommand += StringLookup.Get(94396);
                oledbSelectCommand += StringLookup.Get(94431);
                // Fragments 94758 and 94787 end this section in place of the 94496 and 94517 that
                // sat between the two copies.
                oledbSelectCommand += StringLookup.Get(94758);
                oledbSelectCommand += StringLookup.Get(94787);
                oledbSelectCommand += StringLookup.Get(13087);
                oledbSelectCommand += StringLookup.Get(12614);
                oledbSelectCommand += StringLookup.Get(94890);
                oledbSelectCommand += StringLookup.Get(12474);
                oledbSelectCommand += StringLookup.Get(94963);
                oledbSelectCommand += StringLookup.Get(95036);
                oledbSelectCommand += StringLookup.Get(95123);
                oledbSelectCommand += StringLookup.Get(95196);
                oledbSelectCommand += StringLookup.Get(95229);
                oledbSelectCommand += StringLookup.Get(95411);
                oledbSelectCommand += StringLookup.Get(95476);
                oledbSelectCommand += StringLookup.Get(95515);
                oledbSelectCommand += StringLookup.Get(95558);
                oledbSelectCommand += StringLookup.Get(14110);
                oledbSelectCommand += StringLookup.Get(95621);
                oledbSelectCommand += StringLookup.Get(95751);
                oledbSelectCommand += StringLookup.Get(95790);
                oledbSelectCommand += StringLookup.Get(95869);
                oledbSelectCommand += StringLookup.Get(95751);
                oledbSelectCommand += StringLookup.Get(96023);
                // The five keys from 96138 to 96386, followed by the firm number and
                // tcDematfilter, appear twice. Here they are preceded by 96054 and 96093, and in
                // the second use by 99971 and 100014.
                oledbSelectCommand += StringLookup.Get(96054);
                oledbSelectCommand += StringLookup.Get(96093);
                oledbSelectCommand += StringLookup.Get(96138);
                oledbSelectCommand += StringLookup.Get(96197);
                oledbSelectCommand += StringLookup.Get(96258);
                oledbSelectCommand += StringLookup.Get(96321);
                oledbSelectCommand += StringLookup.Get(96386);
                // tcDematfilter is appended unescaped after the quoted firm number. An empty
                // string adds nothing, and a non-empty one must start with a valid SQL connector.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(96457) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' " + tcDematfilter;
                oledbSelectCommand += StringLookup.Get(96516);
                oledbSelectCommand += StringLookup.Get(96589);
                oledbSelectCommand += StringLookup.Get(96662);
                oledbSelectCommand += StringLookup.Get(96737);
                oledbSelectCommand += StringLookup.Get(96812);
                oledbSelectCommand += StringLookup.Get(96905);
                oledbSelectCommand += StringLookup.Get(93951);
                oledbSelectCommand += StringLookup.Get(96996);
                oledbSelectCommand += StringLookup.Get(97091);
                oledbSelectCommand += StringLookup.Get(97170);
                oledbSelectCommand += StringLookup.Get(97255);
                oledbSelectCommand += StringLookup.Get(97352);
                oledbSelectCommand += StringLookup.Get(97433);
                oledbSelectCommand += StringLookup.Get(97546);
                oledbSelectCommand += StringLookup.Get(97641);
                // A shared tail follows both tcDematfilter insertions: 97744 through 98039, then a
                // slot key, 98228, 98317, the same slot key again, 98483, 98524 and 91662. The
                // slot key is 98179 here and 101392 in the second use.
                oledbSelectCommand += StringLookup.Get(97744);
                oledbSelectCommand += StringLookup.Get(97807);
                oledbSelectCommand += StringLookup.Get(97864);
                oledbSelectCommand += StringLookup.Get(97921);
                oledbSelectCommand += StringLookup.Get(97974);
                oledbSelectCommand += StringLookup.Get(91121);
                oledbSelectCommand += StringLookup.Get(91312);
                oledbSelectCommand += StringLookup.Get(98039);
                // 98179 appears twice in this tail, at the two slot positions of the pattern.
                oledbSelectCommand += StringLookup.Get(98179);
                oledbSelectCommand += StringLookup.Get(98228);
                oledbSelectCommand += StringLookup.Get(98317);
                oledbSelectCommand += StringLookup.Get(98179);
                oledbSelectCommand += StringLookup.Get(98483);
                oledbSelectCommand += StringLookup.Get(98524);
                oledbSelectCommand += StringLookup.Get(91662);
                oledbSelectCommand += StringLookup.Get(98573);
                oledbSelectCommand += StringLookup.Get(98642);
                oledbSelectCommand += StringLookup.Get(94787);
                oledbSelectCommand += StringLookup.Get(98671);
                oledbSelectCommand += StringLookup.Get(98758);
                oledbSelectCommand += StringLookup.Get(98833);
                oledbSelectCommand += StringLookup.Get(92659);
                oledbSelectCommand += StringLookup.Get(98910);
                oledbSelectCommand += StringLookup.Get(98987);
                oledbSelectCommand += StringLookup.Get(99078);
                oledbSelectCommand += StringLookup.Get(99155);
                oledbSelectCommand += StringLookup.Get(99192);
                oledbSelectCommand += StringLookup.Get(99378);
                oledbSelectCommand += StringLookup.Get(91927);
                oledbSelectCommand += StringLookup.Get(91880);
                oledbSelectCommand += StringLookup.Get(99447);
                oledbSelectCommand += StringLookup.Get(92971);
                oledbSelectCommand += StringLookup.Get(99516);
                oledbSelectCommand += StringLookup.Get(99650);
                oledbSelectCommand += StringLookup.Get(99693);
                oledbSelectCommand += StringLookup.Get(99776);
                oledbSelectCommand += StringLookup.Get(99650);
                oledbSelectCommand += StringLookup.Get(99936);
                // Second use of the demat sub-block, led by 99971 and 100014 instead of 96054 and
                // 96093.
                oledbSelectCommand += StringLookup.Get(99971);
                oledbSelectCommand += StringLookup.Get(100014);
                oledbSelectCommand += StringLookup.Get(96138);
                oledbSelectCommand += StringLookup.Get(96197);
                oledbSelectCommand += StringLookup.Get(96258);
                oledbSelectCommand += StringLookup.Get(96321);
                oledbSelectCommand += StringLookup.Get(96386);
                // Second tcDematfilter insertion. The same caller string is used in both places,
                // so it has to fit each of them.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(96457) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' " + tcDematfilter;
                oledbSelectCommand += StringLookup.Get(100063);
                oledbSelectCommand += StringLookup.Get(100138);
                oledbSelectCommand += StringLookup.Get(100213);
                oledbSelectCommand += StringLookup.Get(100290);
                oledbSelectCommand += StringLookup.Get(100367);
                oledbSelectCommand += StringLookup.Get(100462);
                oledbSelectCommand += StringLookup.Get(100555);
                oledbSelectCommand += StringLookup.Get(100628);
                oledbSelectCommand += StringLookup.Get(100725);
                oledbSelectCommand += StringLookup.Get(100806);
                oledbSelectCommand += StringLookup.Get(100893);
                oledbSelectCommand += StringLookup.Get(100992);
                oledbSelectCommand += StringLookup.Get(101075);
                oledbSelectCommand += StringLookup.Get(101190);
                oledbSelectCommand += StringLookup.Get(101287);
                oledbSelectCommand += StringLookup.Get(97744);
                oledbSelectCommand += StringLookup.Get(97807);
                oledbSelectCommand += StringLookup.Get(97864);
                oledbSelectCommand += StringLookup.Get(97921);
                oledbSelectCommand += StringLookup.Get(97974);
                oledbSelectCommand += StringLookup.Get(91121);
                oledbSelectCommand += StringLookup.Get(91312);
                oledbSelectCommand += StringLookup.Get(98039);
                // 101392 fills both slots that held 98179 after the first demat insertion. The
                // rest of the tail is the same.
                oledbSelectCommand += StringLookup.Get(101392);
                oledbSelectCommand += StringLookup.Get(98228);
                oledbSelectCommand += StringLookup.Get(98317);
                oledbSelectCommand += StringLookup.Get(101392);
                oledbSelectCommand += StringLookup.Get(98483);
                oledbSelectCommand += StringLookup.Get(98524);
                oledbSelectCommand += StringLookup.Get(91662);
                oledbSelectCommand += StringLookup.Get(101441);
                oledbSelectCommand += StringLookup.Get(101498);
                oledbSelectCommand += StringLookup.Get(101541);
                oledbSelectCommand += StringLookup.Get(101626);
                oledbSelectCommand += StringLookup.Get(101703);
                oledbSelectCommand += StringLookup.Get(101800);
                oledbSelectCommand += StringLookup.Get(101893);
                oledbSelectCommand += StringLookup.Get(101926);
                oledbSelectCommand += StringLookup.Get(101991);
                oledbSelectCommand += StringLookup.Get(102098);
                oledbSelectCommand += StringLookup.Get(102155);
                oledbSelectCommand += StringLookup.Get(102256);
                oledbSelectCommand += StringLookup.Get(102351);
                oledbSelectCommand += StringLookup.Get(102462);
                oledbSelectCommand += StringLookup.Get(102581);
                oledbSelectCommand += StringLookup.Get(102706);
                // The firm number again, followed at once by the DP id and the holding date, the
                // only places those two values enter the query.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(102777) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                // tcDpid is escaped and quoted like the firm number. The fragment is always
                // appended, whatever tcDpid holds.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(102852) + EscapeSqlLiteral(tcDpid) + "' ";
                // The date text is produced with a format string fetched by key 5551 and closed by
                // fragment 22716. Unlike the shortage buffer, it is formatted with the current
                // thread culture, so any culture-dependent pattern characters in that format
                // follow the machine's settings.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(102915) + tdHoldingupto.ToString(StringLookup.Get(5551)) + StringLookup.Get(22716);
                // A long stretch of fixed fragments in ascending key order follows, with no value
                // inserted until the next firm-number embedding. They must still join up without
                // any separator added by the code.
                oledbSelectCommand += StringLookup.Get(103002);
                oledbSelectCommand += StringLookup.Get(103071);
                oledbSelectCommand += StringLookup.Get(103136);
                oledbSelectCommand += StringLookup.Get(103211);
                oledbSelectCommand += StringLookup.Get(103286);
                oledbSelectCommand += StringLookup.Get(103349);
                oledbSelectCommand += StringLookup.Get(103493);
                oledbSelectCommand += StringLookup.Get(103558);
                oledbSelectCommand += StringLookup.Get(103627);
                oledbSelectCommand += StringLookup.Get(103696);
                oledbSelectCommand += StringLookup.Get(103773);
                oledbSelectCommand += StringLookup.Get(103882);
                oledbSelectCommand += StringLookup.Get(103947);
                oledbSelectCommand += StringLookup.Get(104010);
                oledbSelectCommand += StringLookup.Get(104073);
                oledbSelectCommand += StringLookup.Get(104144);
                oledbSelectCommand += StringLookup.Get(104245);
                oledbSelectCommand += StringLookup.Get(104312);
                oledbSelectCommand += StringLookup.Get(104377);
                oledbSelectCommand += StringLookup.Get(104442);
                oledbSelectCommand += StringLookup.Get(104515);
                oledbSelectCommand += StringLookup.Get(104616);
                oledbSelectCommand += StringLookup.Get(104683);
                oledbSelectCommand += StringLookup.Get(104748);
                oledbSelectCommand += StringLookup.Get(104813);
                oledbSelectCommand += StringLookup.Get(104886);
                oledbSelectCommand += StringLookup.Get(104987);
                oledbSelectCommand += StringLookup.Get(105058);
                oledbSelectCommand += StringLookup.Get(105127);
                oledbSelectCommand += StringLookup.Get(105196);
                oledbSelectCommand += StringLookup.Get(105273);
                oledbSelectCommand += StringLookup.Get(105382);
                oledbSelectCommand += StringLookup.Get(105461);
                oledbSelectCommand += StringLookup.Get(105548);
                oledbSelectCommand += StringLookup.Get(105611);
                oledbSelectCommand += StringLookup.Get(105672);
                oledbSelectCommand += StringLookup.Get(105733);
                oledbSelectCommand += StringLookup.Get(105802);
                oledbSelectCommand += StringLookup.Get(105895);
                oledbSelectCommand += StringLookup.Get(105968);
                oledbSelectCommand += StringLookup.Get(106039);
                oledbSelectCommand += StringLookup.Get(106110);
                oledbSelectCommand += StringLookup.Get(106189);
                oledbSelectCommand += StringLookup.Get(106302);
                oledbSelectCommand += StringLookup.Get(106395);
                oledbSelectCommand += StringLookup.Get(106492);
                oledbSelectCommand += StringLookup.Get(106603);
                oledbSelectCommand += StringLookup.Get(106765);
                oledbSelectCommand += StringLookup.Get(106850);
                oledbSelectCommand += StringLookup.Get(106939);
                oledbSelectCommand += StringLookup.Get(107044);
                oledbSelectCommand += StringLookup.Get(107194);
                oledbSelectCommand += StringLookup.Get(107255);
                oledbSelectCommand += StringLookup.Get(107403);
                oledbSelectCommand += StringLookup.Get(107561);
                oledbSelectCommand += StringLookup.Get(107592);
                oledbSelectCommand += StringLookup.Get(107653);
                oledbSelectCommand += StringLookup.Get(107754);
                oledbSelectCommand += StringLookup.Get(107849);
                oledbSelectCommand += StringLookup.Get(107940);
                oledbSelectCommand += StringLookup.Get(108051);
                oledbSelectCommand += StringLookup.Get(108150);
                oledbSelectCommand += StringLookup.Get(108249);
                oledbSelectCommand += StringLookup.Get(108356);
                oledbSelectCommand += StringLookup.Get(108417);
                oledbSelectCommand += StringLookup.Get(108581);
                oledbSelectCommand += StringLookup.Get(108733);
                oledbSelectCommand += StringLookup.Get(108879);
                oledbSelectCommand += StringLookup.Get(109037);
                oledbSelectCommand += StringLookup.Get(109195);
                oledbSelectCommand += StringLookup.Get(109365);
                oledbSelectCommand += StringLookup.Get(109541);
                oledbSelectCommand += StringLookup.Get(109610);
                oledbSelectCommand += StringLookup.Get(109822);
                oledbSelectCommand += StringLookup.Get(110016);
                oledbSelectCommand += StringLookup.Get(110202);
                oledbSelectCommand += StringLookup.Get(110428);
                oledbSelectCommand += StringLookup.Get(110630);
                oledbSelectCommand += StringLookup.Get(110832);
                oledbSelectCommand += StringLookup.Get(111050);
                oledbSelectCommand += StringLookup.Get(111119);
                oledbSelectCommand += StringLookup.Get(111379);
                oledbSelectCommand += StringLookup.Get(111615);
                oledbSelectCommand += StringLookup.Get(111841);
                oledbSelectCommand += StringLookup.Get(112117);
                oledbSelectCommand += StringLookup.Get(112363);
                oledbSelectCommand += StringLookup.Get(112609);
                oledbSelectCommand += StringLookup.Get(112875);
                // Firm number inserted between two runs of fixed fragments, escaped and closed
                // with a quote and a space as everywhere else.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(112964) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                oledbSelectCommand += StringLookup.Get(113065);
                oledbSelectCommand += StringLookup.Get(113152);
                oledbSelectCommand += StringLookup.Get(113237);
                oledbSelectCommand += StringLookup.Get(113322);
                oledbSelectCommand += StringLookup.Get(113415);
                oledbSelectCommand += StringLookup.Get(113587);
                oledbSelectCommand += StringLookup.Get(113692);
                oledbSelectCommand += StringLookup.Get(113763);
                oledbSelectCommand += StringLookup.Get(113838);
                oledbSelectCommand += StringLookup.Get(113913);
                oledbSelectCommand += StringLookup.Get(113996);
                oledbSelectCommand += StringLookup.Get(114079);
                oledbSelectCommand += StringLookup.Get(114303);
                oledbSelectCommand += StringLookup.Get(114437);
                oledbSelectCommand += StringLookup.Get(114619);
                oledbSelectCommand += StringLookup.Get(114708);
                oledbSelectCommand += StringLookup.Get(114741);
                oledbSelectCommand += StringLookup.Get(114818);
                oledbSelectCommand += StringLookup.Get(114889);
                oledbSelectCommand += StringLookup.Get(114976);
                oledbSelectCommand += StringLookup.Get(115065);
                oledbSelectCommand += StringLookup.Get(115160);
                // Firm number immediately followed by tcBentopoolFilter, the last caller filter to
                // enter the query.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(115219) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                // tcBentopoolFilter is appended unescaped after fragment 115294. An empty string
                // adds nothing.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(115294) + tcBentopoolFilter;
                oledbSelectCommand += StringLookup.Get(115373);
                oledbSelectCommand += StringLookup.Get(115402);
                oledbSelectCommand += StringLookup.Get(115459);
                oledbSelectCommand += StringLookup.Get(115512);
                oledbSelectCommand += StringLookup.Get(115573);
                oledbSelectCommand += StringLookup.Get(115638);
                oledbSelectCommand += StringLookup.Get(115729);
                oledbSelectCommand += StringLookup.Get(115832);
                oledbSelectCommand += StringLookup.Get(115911);
                oledbSelectCommand += StringLookup.Get(116010);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand += StringLookup.Get(116275);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(116653);
                // The five-step pattern 116752, 116107, 116849 plus tnShortagebuffer plus 117021,
                // 116443, 116546 recurs eleven times from here on. The shortage buffer is
                // therefore embedded eleven times with identical text.
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                // InvariantCulture keeps the decimal point as ".". For example, 2.5 renders as
                // "2.5" even where the thread culture would write "2,5", which would not read as
                // one number in the SQL text.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(117032);
                oledbSelectCommand += StringLookup.Get(117168);
                oledbSelectCommand += StringLookup.Get(117302);
                // The run from 117419 through 121917 is appended again after the last firm-number
                // embedding. The second copy matches this one key for key except that 120334
                // becomes 123476. Edits to either copy usually need the same change in the other.
                oledbSelectCommand += StringLookup.Get(117419);
                oledbSelectCommand += StringLookup.Get(117446);
                oledbSelectCommand += StringLookup.Get(117547);
                oledbSelectCommand += StringLookup.Get(117660);
                oledbSelectCommand += StringLookup.Get(117844);
                oledbSelectCommand += StringLookup.Get(118028);
                oledbSelectCommand += StringLookup.Get(118147);
                oledbSelectCommand += StringLookup.Get(118270);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                // Second embedding of tnShortagebuffer, inside the same five-step pattern.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(118383);
                oledbSelectCommand += StringLookup.Get(118492);
                oledbSelectCommand += StringLookup.Get(118535);
                oledbSelectCommand += StringLookup.Get(118658);
                oledbSelectCommand += StringLookup.Get(118794);
                oledbSelectCommand += StringLookup.Get(119000);
                oledbSelectCommand += StringLookup.Get(119206);
                oledbSelectCommand += StringLookup.Get(119348);
                oledbSelectCommand += StringLookup.Get(119494);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(119628);
                oledbSelectCommand += StringLookup.Get(119731);
                oledbSelectCommand += StringLookup.Get(119869);
                oledbSelectCommand += StringLookup.Get(120001);
                oledbSelectCommand += StringLookup.Get(120050);
                oledbSelectCommand += StringLookup.Get(118658);
                oledbSelectCommand += StringLookup.Get(118794);
                oledbSelectCommand += StringLookup.Get(119000);
                oledbSelectCommand += StringLookup.Get(119206);
                oledbSelectCommand += StringLookup.Get(119348);
                oledbSelectCommand += StringLookup.Get(119494);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(120175);
                oledbSelectCommand += StringLookup.Get(10367);
                oledbSelectCommand += StringLookup.Get(120274);
                oledbSelectCommand += StringLookup.Get(120301);
                // 120334 is the only key in this run that the second copy replaces, using 123476
                // instead.
                oledbSelectCommand += StringLookup.Get(120334);
                oledbSelectCommand += StringLookup.Get(117419);
                oledbSelectCommand += StringLookup.Get(120391);
                oledbSelectCommand += StringLookup.Get(120506);
                oledbSelectCommand += StringLookup.Get(120692);
                oledbSelectCommand += StringLookup.Get(120878);
                oledbSelectCommand += StringLookup.Get(120999);
                oledbSelectCommand += StringLookup.Get(121124);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                // Shortage buffer again. Each embedding uses the same invariant-culture text, so
                // all eleven positions see the same number.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(121237);
                oledbSelectCommand += StringLookup.Get(121332);
                oledbSelectCommand += StringLookup.Get(121468);
                oledbSelectCommand += StringLookup.Get(121583);
                oledbSelectCommand += StringLookup.Get(120506);
                oledbSelectCommand += StringLookup.Get(120692);
                oledbSelectCommand += StringLookup.Get(120878);
                oledbSelectCommand += StringLookup.Get(120999);
                oledbSelectCommand += StringLookup.Get(121124);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(121237);
                oledbSelectCommand += StringLookup.Get(121698);
                oledbSelectCommand += StringLookup.Get(121884);
                oledbSelectCommand += StringLookup.Get(121917);
                // With 121952 the first copy of the run ends. The fragments from here to the next
                // firm-number embedding are not repeated later.
                oledbSelectCommand += StringLookup.Get(121952);
                oledbSelectCommand += StringLookup.Get(122005);
                oledbSelectCommand += StringLookup.Get(122090);
                oledbSelectCommand += StringLookup.Get(122165);
                oledbSelectCommand += StringLookup.Get(122307);
                oledbSelectCommand += StringLookup.Get(122368);
                oledbSelectCommand += StringLookup.Get(122504);
                oledbSelectCommand += StringLookup.Get(122619);
                oledbSelectCommand += StringLookup.Get(122744);
                oledbSelectCommand += StringLookup.Get(122874);
                // Tenth and final embedding of gcFirmnumber. Six unique fragments follow before
                // the second copy of the long run begins.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(122925) + EscapeSqlLiteral(loLdcommon.gcFirmnumber) + "' ";
                oledbSelectCommand += StringLookup.Get(122994);
                oledbSelectCommand += StringLookup.Get(123115);
                oledbSelectCommand += StringLookup.Get(123202);
                oledbSelectCommand += StringLookup.Get(123295);
                oledbSelectCommand += StringLookup.Get(123388);
                oledbSelectCommand += StringLookup.Get(123455);
                // Start of the second copy of the run that began at 117419, with its
                // shortage-buffer embeddings in the same positions.
                oledbSelectCommand += StringLookup.Get(117419);
                oledbSelectCommand += StringLookup.Get(117446);
                oledbSelectCommand += StringLookup.Get(117547);
                oledbSelectCommand += StringLookup.Get(117660);
                oledbSelectCommand += StringLookup.Get(117844);
                oledbSelectCommand += StringLookup.Get(118028);
                oledbSelectCommand += StringLookup.Get(118147);
                oledbSelectCommand += StringLookup.Get(118270);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(118383);
                oledbSelectCommand += StringLookup.Get(118492);
                oledbSelectCommand += StringLookup.Get(118535);
                oledbSelectCommand += StringLookup.Get(118658);
                oledbSelectCommand += StringLookup.Get(118794);
                oledbSelectCommand += StringLookup.Get(119000);
                oledbSelectCommand += StringLookup.Get(119206);
                oledbSelectCommand += StringLookup.Get(119348);
                oledbSelectCommand += StringLookup.Get(119494);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(119628);
                oledbSelectCommand += StringLookup.Get(119731);
                oledbSelectCommand += StringLookup.Get(119869);
                oledbSelectCommand += StringLookup.Get(120001);
                oledbSelectCommand += StringLookup.Get(120050);
                oledbSelectCommand += StringLookup.Get(118658);
                oledbSelectCommand += StringLookup.Get(118794);
                oledbSelectCommand += StringLookup.Get(119000);
                oledbSelectCommand += StringLookup.Get(119206);
                oledbSelectCommand += StringLookup.Get(119348);
                oledbSelectCommand += StringLookup.Get(119494);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(120175);
                oledbSelectCommand += StringLookup.Get(10367);
                oledbSelectCommand += StringLookup.Get(120274);
                oledbSelectCommand += StringLookup.Get(120301);
                // 123476 stands where 120334 stood in the first copy. All surrounding keys are the
                // same.
                oledbSelectCommand += StringLookup.Get(123476);
                oledbSelectCommand += StringLookup.Get(117419);
                oledbSelectCommand += StringLookup.Get(120391);
                oledbSelectCommand += StringLookup.Get(120506);
                oledbSelectCommand += StringLookup.Get(120692);
                oledbSelectCommand += StringLookup.Get(120878);
                oledbSelectCommand += StringLookup.Get(120999);
                oledbSelectCommand += StringLookup.Get(121124);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(121237);
                oledbSelectCommand += StringLookup.Get(121332);
                oledbSelectCommand += StringLookup.Get(121468);
                oledbSelectCommand += StringLookup.Get(121583);
                oledbSelectCommand += StringLookup.Get(120506);
                oledbSelectCommand += StringLookup.Get(120692);
                oledbSelectCommand += StringLookup.Get(120878);
                oledbSelectCommand += StringLookup.Get(120999);
                oledbSelectCommand += StringLookup.Get(121124);
                oledbSelectCommand += StringLookup.Get(116752);
                oledbSelectCommand += StringLookup.Get(116107);
                // Eleventh and last embedding of tnShortagebuffer.
                oledbSelectCommand = oledbSelectCommand + StringLookup.Get(116849) + tnShortagebuffer.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringLookup.Get(117021);
                oledbSelectCommand += StringLookup.Get(116443);
                oledbSelectCommand += StringLookup.Get(116546);
                oledbSelectCommand += StringLookup.Get(121237);
                oledbSelectCommand += StringLookup.Get(121698);
                oledbSelectCommand += StringLookup.Get(121884);
                oledbSelectCommand += StringLookup.Get(121917);
                // After the second copy ends at 121917, fragments 123515, 79989, 123546 and 80349
                // complete the text. Nothing is appended after 80349 before the query runs.
                oledbSelectCommand += StringLookup.Get(123515);
                oledbSelectCommand += StringLookup.Get(79989);
                oledbSelectCommand += StringLookup.Get(123546);
                oledbSelectCommand += StringLookup.Get(80349);
                // The adapter is stored on loLdcommon rather than in a local variable, replacing
                // any adapter a previous call left there. It runs the assembled text as it stands,
                // with no bound parameters, on the already-open gcConn.
                loLdcommon.moDataadapter = new Oracle.ManagedDataAccess.Client.OracleDataAdapter(oledbSelectCommand, loLdcommon.gcConn);
                // Fill on an open connection leaves it open, which is why each exit below closes
                // it explicitly. A database error thrown here goes to the catch block, which logs
                // the full command text.
                loLdcommon.moDataadapter.Fill(dataTable);

                // An empty result is treated as a failure: REP#88065 is set and null is returned.
                // Callers therefore never receive a table with zero rows.
                if (dataTable.Rows.Count == 0)
                {
                    loLdcommon.gcErrormessage = "REP#88065"; // No Data Available
                    // Closed before returning, as on every other exit after the open check.
                    if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                    return null;
                }

                // The success path closes the connection too, so a caller that runs another query
                // on gcConn must reopen it first.
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                return dataTable;

            }
            catch (Exception lcException)
            {
                // Stays 0 unless the stack trace matches the pattern fetched by key 48872
                // somewhere after its first character and digits follow the marker found below.
                Int32 exLineNo = 0;
                // The same key is fetched twice, once for IsMatch and once for Match, so both
                // calls test against the same pattern text.
                if (System.Text.RegularExpressions.Regex.IsMatch(lcException.StackTrace, StringLookup.Get(48872)))
                {
                    // Index > 0 rejects a match at the very start of the stack trace. A match
                    // anywhere later lets parsing go ahead.
                    if (System.Text.RegularExpressions.Regex.Match(lcException.StackTrace, StringLookup.Get(48872)).Index > 0)
                    {
                        // Reads from six characters past the first occurrence of fragment 48883,
                        // and TakeWhile(char.IsDigit) keeps only the leading digits. If the text
                        // there is "142\r\n at ...", the result is 142. If no digit is there, the
                        // string is empty, TryParse fails and exLineNo stays 0. A run of digits
                        // too large for Int32 also leaves 0.
                        Int32.TryParse(new string(lcException.StackTrace.Substring((lcException.StackTrace.IndexOf(StringLookup.Get(48883), 0) + 6)).TakeWhile(char.IsDigit).ToArray()), out exLineNo);
                    }
                }
                // Produces two lines of text, for example "ERROR MESSAGE : Timeout" then "FUNCTION
                // : StockstoUnpledge - LINE NO : 142". GetCurrentMethod reports this method, so
                // the function name is always this method's own.
                loLdcommon.gcErrormessage = "ERROR MESSAGE : " + lcException.Message + Environment.NewLine + @"FUNCTION : " + System.Reflection.MethodBase.GetCurrentMethod().Name + @" - LINE NO : " + exLineNo.ToString();

                // Closed before the log call, matching every other exit. The connection is not
                // reopened afterwards.
                if (loLdcommon.gcConn.State == System.Data.ConnectionState.Open) loLdcommon.gcConn.Close();
                // The user id and login IP are joined with no separator into one argument. The
                // last argument is the command text as far as it got, which is the whole query
                // when the failure came from Fill.
                loLdcommon.WriteToErrorLog(System.Reflection.MethodBase.GetCurrentMethod().Name, lcException.StackTrace, loLdcommon.gcErrormessage, loLdcommon.gcFirmnumber, (loLdcommon.gcUserid + loLdcommon.gcLoginipaddress), oledbSelectCommand);
                // The caller gets the same null as for every other failure. It must read
                // gcErrormessage to tell INT#79, DBC#205, REP#88065 and the "ERROR MESSAGE :" text
                // apart.
                return null;
            }
        }
    }
}
