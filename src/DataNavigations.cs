namespace BLL
{
    /// <summary>
    /// SQL of the CDSL pool export.
    /// </summary>
    public static class DataNavigations
    {
        /// <summary>The result template of the pool export: file name and extension, no rows.</summary>
        public const string gcCDSLPOOLEXPORT_QRY = "select file_name, filetype medcrt_name from userimportfiles where 1 = 0";

        /// <summary>The next pool file number: one past the pool files recorded so far.</summary>
        public const string gcCDSLPOOL_GET_NEXTFILE_NO_QRY = "select count(*) + 1 nextfile_no from userimportfiles where filetype = 'DEMAT_ISSUE'";

        /// <summary>The account-level settlement type of the CDSL account.</summary>
        public const string gcCDSLACCOUNTLEVEL_GET_DETAILS = "select settlemnt_type from cdslaccountlevel";
    }

    /// <summary>
    /// SQL of the instruction entities.
    /// </summary>
    public static class sqldef
    {
        /// <summary>The files and errors recorded for the instructions of one status.</summary>
        public static string gfGetSqlSqlEntityInstructionstatus(int tnStatus)
        {
            return "select filename, error from entityinstructionstatus where status = " + tnStatus;
        }
    }
}
