using System;
using System.Data;
using System.IO;
using Oracle.ManagedDataAccess.Client;

namespace Ldcommon
{
    /// <summary>
    /// The session of the back office: the open connection, the user, firm and branch it works for,
    /// and the common lookups the business classes call. Each lookup reports through gcErrormessage,
    /// "OK" on success, and returns null when the database call fails.
    /// </summary>
    public class ldclasslibrary
    {
        public OracleConnection gcConn;
        public OracleDataAdapter moDataadapter = new OracleDataAdapter();
        public string gcErrormessage = string.Empty;
        public string gcWarningmessage = string.Empty;
        public string gcFirmnumber = string.Empty;
        public string gcUserid = string.Empty;
        public string gcLoginipaddress = string.Empty;
        public string gcBranchid = string.Empty;
        public string gcBranchcode = string.Empty;
        public string gcFinancialyear = string.Empty;
        public string gcChilkatkey = string.Empty;
        public int gnSubho;
        public int gnFamilyfilter;
        public int gnSubFamilyfilter;
        public int gnDealerfilter;
        public int gnTeamleaderfilter;
        public int gnIntroducerfilter;
        public int gnRelationshipfilter;
        public int gnCurDealerfilter;
        public string[] gaSubbranchho = new string[0];
        public string[] gaSubbranchcode = new string[0];
        public int IN_end_trnf;

        /// <summary>
        /// Creates the folder when it does not exist. A blank path is no folder: false.
        /// </summary>
        public bool Createdirectory(string tcPath)
        {
            if (String.IsNullOrWhiteSpace(tcPath))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(tcPath.Trim());
                return true;
            }
            catch (Exception loEx)
            {
                gcErrormessage = loEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Appends one entry to ErrorLog.txt beside the application.
        /// </summary>
        public bool WriteToErrorLog(string tcSource, string tcStacktrace, string tcMessage, string tcFirmnumber, string tcUserid, string tcSqlstatement = "")
        {
            try
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "ErrorLog.txt"),
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " | " + tcSource + " | " + tcFirmnumber + " | " + tcUserid + Environment.NewLine
                    + tcMessage + Environment.NewLine + tcStacktrace + Environment.NewLine + tcSqlstatement + Environment.NewLine + Environment.NewLine);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The setup row of the firm (tnFirmwise 1) and of the current financial year (tnCurrentyear 1).
        /// </summary>
        public DataTable getsetupparameters(int tnFirmwise, int tnCurrentyear)
        {
            string lcSql = "select * from setupparameters where 1=1";
            if (tnFirmwise == 1)
            {
                lcSql = lcSql + " and firmnumber = :firmnumber";
            }
            if (tnCurrentyear == 1)
            {
                lcSql = lcSql + " and financialyear = :financialyear";
            }
            DataTable loTable = Fillquery(lcSql, tnFirmwise == 1 ? gcFirmnumber : null, tnCurrentyear == 1 ? gcFinancialyear : null);
            if (loTable != null && loTable.Rows.Count == 0)
            {
                gcErrormessage = "Setup parameters not defined for firm " + gcFirmnumber + " year " + gcFinancialyear;
            }
            return loTable;
        }

        /// <summary>
        /// The stock exchange code of an operation, or "" when none is set up.
        /// </summary>
        public string getStockexchangecode(string tcOperation)
        {
            DataTable loTable = Fillquery("select exchangecode from stockexchange where operation = :operation", tcOperation);
            if (loTable == null || loTable.Rows.Count == 0)
            {
                return string.Empty;
            }
            return Convert.ToString(loTable.Rows[0]["exchangecode"]);
        }

        /// <summary>
        /// Records an imported or generated file with its counts; "OK" or the reason it failed.
        /// </summary>
        public string setUserImportFilesstat(DateTime tdImportdate, string tcFiletype, string tcFilename, string tcBdpid, string tcDpid, int tnClientid,
            int tnTotalrecords, int tnProcessedrecords, long tnFilesize, DateTime tdFiletime, int tnRejectedrecords = 0, int tnDuplicaterecords = 0)
        {
            try
            {
                using (OracleCommand loCommand = gcConn.CreateCommand())
                {
                    loCommand.CommandText = "insert into userimportfiles (importdate, filetype, file_name, bdp_id, dp_id, client_id, totalrecords, processedrecords, "
                        + "filesize, filetime, rejectedrecords, duplicaterecords, userid) values (:importdate, :filetype, :file_name, :bdp_id, :dp_id, :client_id, "
                        + ":totalrecords, :processedrecords, :filesize, :filetime, :rejectedrecords, :duplicaterecords, :userid)";
                    foreach (object loValue in new object[] { tdImportdate, tcFiletype, tcFilename, tcBdpid, tcDpid, tnClientid, tnTotalrecords,
                        tnProcessedrecords, tnFilesize, tdFiletime, tnRejectedrecords, tnDuplicaterecords, gcUserid })
                    {
                        loCommand.Parameters.Add(new OracleParameter { Value = loValue ?? DBNull.Value });
                    }
                    loCommand.ExecuteNonQuery();
                }
                gcErrormessage = "OK";
            }
            catch (Exception loEx)
            {
                gcErrormessage = loEx.Message;
            }
            return gcErrormessage;
        }

        /// <summary>
        /// Runs a query through gcConn, binding the values in order (null values are skipped), and
        /// sets gcErrormessage to "OK"; on failure, the reason and null.
        /// </summary>
        internal DataTable Fillquery(string tcSql, params object[] taValues)
        {
            try
            {
                DataTable loTable = new DataTable();
                using (OracleDataAdapter loAdapter = new OracleDataAdapter(tcSql, gcConn))
                {
                    foreach (object loValue in taValues)
                    {
                        if (loValue != null)
                        {
                            loAdapter.SelectCommand.Parameters.Add(new OracleParameter { Value = loValue });
                        }
                    }
                    loAdapter.Fill(loTable);
                }
                gcErrormessage = "OK";
                return loTable;
            }
            catch (Exception loEx)
            {
                gcErrormessage = loEx.Message;
                return null;
            }
        }
    }
}
