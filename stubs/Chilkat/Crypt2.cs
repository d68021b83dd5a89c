// Stand-in for Chilkat's Crypt2 (the Chilkat crypto component is not served here): only the members
// this project calls. UnlockComponent is the component's licence check and always refuses. Signing
// does its real work with .NET's CMS classes.
using System.IO;
using System.Security.Cryptography.Pkcs;

namespace Chilkat
{
    public class Crypt2
    {
        private Cert moSigningcert;

        /// <summary>The component's licence check: no key unlocks this stand-in.</summary>
        public bool UnlockComponent(string tcUnlockcode)
        {
            return false;
        }

        public bool SetSigningCert(Cert toCert)
        {
            moSigningcert = toCert;
            return toCert != null && toCert.moCertificate != null && toCert.moCertificate.HasPrivateKey;
        }

        /// <summary>Writes a detached PKCS#7 signature of the input file to the signature file.</summary>
        public bool CreateDetachedSignature(string tcInfile, string tcSigfile)
        {
            if (moSigningcert == null || moSigningcert.moCertificate == null || !File.Exists(tcInfile))
            {
                return false;
            }
            SignedCms loSigned = new SignedCms(new ContentInfo(File.ReadAllBytes(tcInfile)), true);
            loSigned.ComputeSignature(new CmsSigner(moSigningcert.moCertificate));
            File.WriteAllBytes(tcSigfile, loSigned.Encode());
            return true;
        }
    }
}
