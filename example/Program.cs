// Builds a back-office database from src/schema.sql, opens a session on it as the front end does, and
// runs one export job: a CDSL transfer instruction file for one NSDL row. Prints the file it wrote.
using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;

// Creates a fresh database in a temporary folder, runs every statement of schema.sql on it, and
// adds one NSDL dpmaster row. It then builds a session and a one-row instruction table and passes
// both to cdslexport. The exit code is 1 when the export returns null and 0 after printing the
// file.
string lcFolder = Directory.CreateTempSubdirectory("deminst-example").FullName;
OracleConnection loConn = new OracleConnection("Data Source=" + Path.Combine(lcFolder, "backoffice.db"));
loConn.Open();
string[] laLines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
// Whole comment lines are dropped, the rest is joined and split at each ';', so the piece after
// the last semicolon is blank and is skipped.
foreach (string lcStatement in string.Join("\n", Array.FindAll(laLines, l => !l.StartsWith("--"))).Split(';'))
{
    if (lcStatement.Trim() != "")
    {
        new OracleCommand(lcStatement, loConn).ExecuteNonQuery();
    }
}
new OracleCommand("insert into dpmaster (senderfileno, companyno, dptype) values (42, '9999', 'NSDL')", loConn).ExecuteNonQuery();

// The lookups filter on the session's firm, user and financial year.
Ldcommon.ldclasslibrary loLdcommon = new Ldcommon.ldclasslibrary { gcConn = loConn, gcFirmnumber = "F1", gcUserid = "USER1", gcFinancialyear = "2024-2025" };

DataTable loInstructions = new DataTable();
foreach (string lcColumn in new[] { "poatonbfc_shareqty", "poatonbfc_dptype", "poatonbfc_instatus", "poatonbfc_intno",
    "poatonbfc_tsharesindep", "poatonbfc_orderno", "poatonbfc_exportutyacct", "poatonbfc_senddpid", "poatonbfc_custid", "poatonbfc_cltacctno", "poatonbfc_isinno" })
{
    loInstructions.Columns.Add(lcColumn);
}
// Values go in column order as strings, since the columns were added without a type.
loInstructions.Rows.Add("150", "NSDL", "17", "1001", "1", "345", "1234567", "IN300001", "10000001", "1201090000012345", "INE002A01018");

DataTable loResult = new dematInstructions.deminst().cdslexport("", loInstructions, new DateTime(2025, 3, 5), 0, "", Path.Combine(lcFolder, "out"), "IN123456",
    loLdcommon, 0, "", "", 0);
if (loResult == null)
{
    Console.WriteLine("Export failed: " + loLdcommon.gcErrormessage);
    return 1;
}
// The file name is taken from the result's last row.
string lcFile = Convert.ToString(loResult.Rows[loResult.Rows.Count - 1]["filename"]);
Console.WriteLine(lcFile);
Console.Write(File.ReadAllText(lcFile));
return 0;
