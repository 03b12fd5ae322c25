// Stand-in for CERTENROLLLib, the interop of Windows' CertEnroll COM library (certenroll.dll), holding the members
// that 003 Utils/CryptoHelper calls. Each class creates the CertEnroll object by its ProgID and hands every call on
// to it through IDispatch. There is no COM under Mono: there the ProgID lookup throws and nothing is created.
using System;
using System.Reflection;

namespace CERTENROLLLib
{
    /// <summary>
    /// Each enum keeps only a few members of the CertEnroll enum of the same name. The members kept
    /// have the same numbers, which Invoke passes on as integers.
    /// </summary>
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }

    public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1, XCN_AT_SIGNATURE = 2 }

    [Flags]
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1, XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2 }

    public enum ObjectIdGroupId { XCN_CRYPT_ANY_GROUP_ID = 0, XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }

    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }

    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }

    public enum X509CertificateEnrollmentContext { ContextUser = 1, ContextMachine = 2 }

    public enum EncodingType { XCN_CRYPT_STRING_BASE64HEADER = 0, XCN_CRYPT_STRING_BASE64 = 1 }

    [Flags]
    public enum InstallResponseRestrictionFlags { AllowNone = 0, AllowNoOutstandingRequest = 1, AllowUntrustedCertificate = 2, AllowUntrustedRoot = 4 }

    public enum PFXExportOptions { PFXExportEEOnly = 0, PFXExportChainNoRoot = 1, PFXExportChainWithRoot = 2 }

    /// <summary>A CertEnroll object reached by late binding; wrapped arguments are passed as their objects, enums as numbers.</summary>
    public abstract class CertEnrollObject
    {
        internal readonly object Com;

        protected CertEnrollObject(string progId)
        {
            Com = Activator.CreateInstance(Type.GetTypeFromProgID(progId, true));
        }

        protected CertEnrollObject(object com)
        {
            Com = com;
        }

        protected object Invoke(string name, BindingFlags flags, params object[] args)
        {
            var values = Array.ConvertAll(args, a => a is CertEnrollObject o ? o.Com : a is Enum ? Convert.ToInt32(a) : a);
            return Com.GetType().InvokeMember(name, flags, null, Com, values);
        }

        protected object Call(string name, params object[] args) => Invoke(name, BindingFlags.InvokeMethod, args);

        protected void Set(string name, object value) => Invoke(name, BindingFlags.SetProperty, value);
    }

    public class CX500DistinguishedName : CertEnrollObject
    {
        public CX500DistinguishedName() : base("X509Enrollment.CX500DistinguishedName.1") { }

        public void Encode(string name, X500NameFlags flags) => Call("Encode", name, flags);
    }

    public class CX509PrivateKey : CertEnrollObject
    {
        public CX509PrivateKey() : base("X509Enrollment.CX509PrivateKey.1") { }

        /// <summary>
        /// These properties can only be set here, while CertEnroll's interop also lets them be
        /// read.
        /// </summary>
        public string ProviderName { set => Set("ProviderName", value); }
        public bool MachineContext { set => Set("MachineContext", value); }
        public int Length { set => Set("Length", value); }
        public X509KeySpec KeySpec { set => Set("KeySpec", value); }
        public X509PrivateKeyExportFlags ExportPolicy { set => Set("ExportPolicy", value); }

        public void Create() => Call("Create");
    }

    public class CObjectId : CertEnrollObject
    {
        public CObjectId() : base("X509Enrollment.CObjectId.1") { }

        public void InitializeFromAlgorithmName(ObjectIdGroupId groupId, ObjectIdPublicKeyFlags keyFlags, AlgorithmFlags algFlags, string algorithmName)
            => Call("InitializeFromAlgorithmName", groupId, keyFlags, algFlags, algorithmName);

        public void InitializeFromValue(string value) => Call("InitializeFromValue", value);
    }

    public class CObjectIds : CertEnrollObject
    {
        public CObjectIds() : base("X509Enrollment.CObjectIds.1") { }

        public void Add(CObjectId value) => Call("Add", value);
    }

    /// <summary>
    /// The constructor is protected, so a plain extension cannot be made here, unlike CertEnroll's
    /// interop, where a CX509Extension can be created and initialized directly.
    /// </summary>
    public class CX509Extension : CertEnrollObject
    {
        protected CX509Extension(string progId) : base(progId) { }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public CX509ExtensionEnhancedKeyUsage() : base("X509Enrollment.CX509ExtensionEnhancedKeyUsage.1") { }

        public void InitializeEncode(CObjectIds usages) => Call("InitializeEncode", usages);
    }

    public class CX509Extensions : CertEnrollObject
    {
        /// <summary>
        /// Only the request's X509Extensions property creates this wrapper, unlike CertEnroll's
        /// interop, where a CX509Extensions collection can also be created on its own.
        /// </summary>
        internal CX509Extensions(object com) : base(com) { }

        public void Add(CX509Extension extension) => Call("Add", extension);
    }

    public class CX509CertificateRequestCertificate : CertEnrollObject
    {
        public CX509CertificateRequestCertificate() : base("X509Enrollment.CX509CertificateRequestCertificate.1") { }

        public CX500DistinguishedName Subject { set => Set("Subject", value); }
        public CX500DistinguishedName Issuer { set => Set("Issuer", value); }
        public DateTime NotBefore { set => Set("NotBefore", value); }
        public DateTime NotAfter { set => Set("NotAfter", value); }
        public CObjectId HashAlgorithm { set => Set("HashAlgorithm", value); }
        public CX509Extensions X509Extensions => new CX509Extensions(Invoke("X509Extensions", BindingFlags.GetProperty));

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, CX509PrivateKey privateKey, string templateName)
            => Call("InitializeFromPrivateKey", context, privateKey, templateName);

        public void Encode() => Call("Encode");
    }

    public interface IX509Enrollment2
    {
        string CertificateFriendlyName { set; }

        void InitializeFromRequest(CX509CertificateRequestCertificate request);

        string CreateRequest(EncodingType encoding);

        void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password);

        string CreatePFX(string password, PFXExportOptions exportOptions, EncodingType encoding);
    }

    public class CX509Enrollment : CertEnrollObject, IX509Enrollment2
    {
        public CX509Enrollment() : base("X509Enrollment.CX509Enrollment.1") { }

        public string CertificateFriendlyName { set => Set("CertificateFriendlyName", value); }

        public void InitializeFromRequest(CX509CertificateRequestCertificate request) => Call("InitializeFromRequest", request);

        public string CreateRequest(EncodingType encoding) => (string)Call("CreateRequest", encoding);

        public void InstallResponse(InstallResponseRestrictionFlags restrictions, string response, EncodingType encoding, string password)
            => Call("InstallResponse", restrictions, response, encoding, password);

        public string CreatePFX(string password, PFXExportOptions exportOptions, EncodingType encoding)
            => (string)Call("CreatePFX", password, exportOptions, encoding);
    }
}
