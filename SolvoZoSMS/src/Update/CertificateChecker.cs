using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace SolvoZo.SMS.Update
{
    public static class CertificateChecker
    {
        /// <summary>
        /// Returns false instead of throwing when the file has no signature or the embedded
        /// certificate resource is missing; other exceptions propagate.
        /// </summary>
        public static bool CertificatesMatch(string exePath)
        {
            try
            {
                byte[] contents;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolvoZo.SMS.Resources.solvozo.cer"))
                {
                    contents = new byte[s.Length];
                    s.ReadExactly(contents);
                }

                X509Certificate certFromFile = X509Certificate.CreateFromSignedFile(exePath);
                X509Certificate verify = new X509Certificate(contents);

                if (certFromFile.Equals(verify))
                {
                    return true;
                }
                // A certificate whose effective and expiration dates both differ from the embedded
                // one still passes if its subject matches and its chain builds.
                if (certFromFile.GetEffectiveDateString() != verify.GetEffectiveDateString()
                    && certFromFile.GetExpirationDateString() != verify.GetExpirationDateString()
                    && certFromFile.Subject == verify.Subject
                    && ChainIsValid(certFromFile))
                {
                    return true;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            { }
            catch (NullReferenceException)
            { }

            return false;
        }

        private static bool ChainIsValid(X509Certificate certificate)
        {
            using (X509Certificate2 cert = new X509Certificate2(certificate))
            using (X509Chain chain = new X509Chain())
            {
                // An untrusted or incomplete chain makes Build return false.
                return chain.Build(cert);
            }
        }
    }
}
