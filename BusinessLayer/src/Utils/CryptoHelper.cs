using CERTENROLLLib;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BusinessLayer.Utils
{
    public static class CryptoHelper
    {
        #region WinAPI

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertOpenStore(Int32 storeProvider, Int32 encodingType,
                              Int32 hcryptProv, Int32 flags, string pvPara);

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr CertEnumCertificatesInStore(
            IntPtr storeProvider, IntPtr prevCertContext);

        [DllImport("CRYPT32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CertCloseStore(
            IntPtr storeProvider, Int32 flags);

        #endregion

        #region Methods
        /// <summary>
        /// Creates a machine-context 2048-bit signing key and a self-signed SHA256 certificate,
        /// writes it as a PFX to pfxPath, then removes it from the LocalMachine store so only the
        /// file and returned object remain.
        /// </summary>
        public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, string passwordString, string pfxPath)
        {
            // create DN for subject and issuer
            var name = new CX500DistinguishedName();
            name.Encode(subjectName, X500NameFlags.XCN_CERT_NAME_STR_NONE);

            // create a new private key for the certificate
            CX509PrivateKey privateKey = new CX509PrivateKey();
            privateKey.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
            privateKey.MachineContext = true;
            privateKey.Length = 2048;
            privateKey.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
            // Plaintext export is required, otherwise CreatePFX and Export below could not include
            // the private key.
            privateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
            privateKey.Create();

            // Use the SHA256 hashing algorithm
            var hashobj = new CObjectId();
            hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

            var oid = new CObjectId();
            // This OID is the code-signing extended key usage.
            oid.InitializeFromValue("1.3.6.1.5.5.7.3.3");

            // Create the collection of OIDs and add the previously created OID to it
            var oidlist = new CObjectIds();
            oidlist.Add(oid);

            // Create an extension with the OID collection
            var eku = new CX509ExtensionEnhancedKeyUsage();
            eku.InitializeEncode(oidlist);

            // Create the self signing request
            var cert = new CX509CertificateRequestCertificate();
            // Machine context must agree with privateKey.MachineContext set above.
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, privateKey, "");

            cert.Subject = name;
            cert.Issuer = name; // the issuer and the subject are the same
            // Validity starts when the certificate is made and lasts as long as the span between
            // these constant dates.
            DateTime notBefore = DateTime.Now;
            cert.NotBefore = notBefore;
            cert.NotAfter = notBefore.Add(new DateTime(2020, 2, 2) - new DateTime(2016, 6, 6));
            cert.X509Extensions.Add((CX509Extension)eku);
            cert.HashAlgorithm = hashobj;
            cert.Encode();

            IX509Enrollment2 enroll = ((IX509Enrollment2)new CX509Enrollment());
            enroll.InitializeFromRequest(cert);

            // set friendly name
            enroll.CertificateFriendlyName = subjectName;

            // get the encoded request
            string requestString = enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);

            // Install response into the machine key store
            enroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, requestString,
                EncodingType.XCN_CRYPT_STRING_BASE64, passwordString);

            // convert base64 pfx to X509Cert object
            var x509Cert =
                new X509Certificate2(
                    Convert.FromBase64String(enroll.CreatePFX(passwordString, PFXExportOptions.PFXExportChainWithRoot,
                        EncodingType.XCN_CRYPT_STRING_BASE64)), passwordString, X509KeyStorageFlags.Exportable);

            //store pfx file
            byte[] pfxBlob = x509Cert.Export(X509ContentType.Pfx, passwordString);
            System.IO.File.WriteAllBytes(pfxPath, pfxBlob);
            // Removal matches by serial number across the whole LocalMachine My store.
            DeleteCertFromStorage(x509Cert);

            // cert is auto generated THEREFORE SHOULD NOT BE TRUSTED
            return x509Cert;
        }

        /// <summary>
        /// Returns the issuer of the first certificate with a non-blank issuer found in the file,
        /// or null if the file cannot be opened as a store or none qualifies.
        /// </summary>
        public static string GetPublisher(string pathToPfx)
        {
            IntPtr hCertStore;
            X509CertificateCollection certColl = new X509CertificateCollection();

            //Open the file store containing the certificates of the given file
            Int32 encodingType = (Int32)(0x00010000 | 0x00000001);

            // Provider 8 opens a store backed by the given file.
            hCertStore = CertOpenStore(8, encodingType, 0, 0, pathToPfx);

            if (hCertStore != IntPtr.Zero)
            {
                IntPtr pCertCtx = new IntPtr();
                pCertCtx = CertEnumCertificatesInStore(hCertStore, (IntPtr)0);
                int i = 0;

                while (pCertCtx != IntPtr.Zero)
                {
                    // Each context is wrapped before the next enumeration call, which releases the
                    // previous context.
                    certColl.Insert(i++, new X509Certificate(pCertCtx));
                    pCertCtx = CertEnumCertificatesInStore(hCertStore, pCertCtx);
                }

                CertCloseStore(hCertStore, 0);

                foreach (X509Certificate cert in certColl)
                {
                    if (!string.IsNullOrWhiteSpace(cert.Issuer))
                        return cert.Issuer;
                }
            }
            return null;
        }



        /// <summary>
        /// This method deletes any reference to the cert given from the registry and the file system
        /// </summary>
        /// <param name="cert">The cert to delete</param>
        private static void DeleteCertFromStorage(X509Certificate2 cert)
        {
            // The default store name is My.
            X509Store store = new X509Store(
                                    StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                foreach (var c in store.Certificates)
                {
                    if (c.SerialNumber == cert.SerialNumber)
                    {
                        store.Remove(c);
                    }
                }
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Without a password the file is read as a certificate store; with one it is loaded
        /// directly. Any exception yields null.
        /// </summary>
        public static string GetPublisher(string certificateFile, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(certificateFile))
                {
                    return null;
                }

                if (string.IsNullOrEmpty(password))
                {
                    return GetPublisher(certificateFile);
                }

                return new X509Certificate(certificateFile, password)?.Issuer;
            }
            catch
            {

            }

            return null;
        }
        #endregion
    }

}
