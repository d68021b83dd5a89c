// Stand-in for Chilkat's Cert (the Chilkat crypto component is not served here): only the members
// this project calls, over .NET's X509 certificate store.
using System;
using System.Security.Cryptography.X509Certificates;

namespace Chilkat
{
    public class Cert
    {
        internal X509Certificate2 moCertificate;

        /// <summary>Loads the current user's personal certificate with this common name.</summary>
        public bool LoadByCommonName(string tcCommonname)
        {
            using (X509Store loStore = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                loStore.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 loCertificate in loStore.Certificates)
                {
                    if (loCertificate.GetNameInfo(X509NameType.SimpleName, false) == tcCommonname)
                    {
                        moCertificate = loCertificate;
                        return true;
                    }
                }
            }
            return false;
        }

        public bool Expired
        {
            get { return moCertificate == null || moCertificate.NotAfter < DateTime.Now; }
        }

        public DateTime GetValidToDt()
        {
            return moCertificate.NotAfter;
        }
    }
}
