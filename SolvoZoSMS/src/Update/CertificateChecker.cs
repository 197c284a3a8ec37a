/*
 * Decides whether an executable at a given path is signed with the certificate embedded in this
 * assembly's resources, or with a certificate that stands in for it. CertificatesMatch reads the
 * embedded certificate and the file's signing certificate, then calls SignatureIsValid so Windows
 * confirms the signature covers the file's contents. Only after that does it compare certificates,
 * calling ChainIsValid only when the two certificates are not equal. Unsigned files, a missing
 * resource or a failed signature check all give false rather than an exception.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SolvoZo.SMS.Update
{
    public static class CertificateChecker
    {
        public static bool CertificatesMatch(string exePath)
        {
            try
            {
                byte[] contents;
                // If the resource is absent the stream is null, so reading its Length throws a
                // NullReferenceException, which the catch below turns into false.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolvoZo.SMS.Resources.solvozo.cer"))
                {
                    contents = new byte[s.Length];
                    s.ReadExactly(contents);
                }

                // An unsigned file makes this throw a CryptographicException, so the method
                // returns false.
                X509Certificate certFromFile = X509Certificate.CreateFromSignedFile(exePath);
                X509Certificate verify = new X509Certificate(contents);

                // The certificate read from the file counts only when the file's signature holds.
                if (!SignatureIsValid(exePath))
                {
                    return false;
                }

                // A certificate equal to the embedded one is accepted immediately and skips the
                // chain check.
                if (certFromFile.Equals(verify))
                {
                    return true;
                }
                // A different certificate still passes when both its start and end dates differ
                // from the embedded one's, its subject string is identical, and it builds a chain.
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
            // The chain is built under the default policy and its result is returned directly;
            // both objects are disposed afterwards.
            using (X509Certificate2 cert = new X509Certificate2(certificate))
            using (X509Chain chain = new X509Chain())
            {
                return chain.Build(cert);
            }
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_CHOICE_FILE = 1;

        /// <summary>
        /// Asks Windows whether the file's Authenticode signature is intact and matches its contents.
        /// </summary>
        private static bool SignatureIsValid(string path)
        {
            IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // cbStruct carries the struct's size, which the native call reads before using the
                // rest of the fields.
                Marshal.StructureToPtr(new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path }, fileInfo, false);
                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = WTD_UI_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfo,
                };
                // Only a zero status counts as a valid signature; any nonzero result gives false.
                return WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
            }
            finally
            {
                // StructureToPtr made an unmanaged copy of the path string, which this releases
                // before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
                Marshal.FreeHGlobal(fileInfo);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Sequential layout keeps the fields in the order the native function expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
