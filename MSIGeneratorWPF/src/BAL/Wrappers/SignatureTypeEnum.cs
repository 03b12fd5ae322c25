/*
 * Names three signing choices: none, a provided certificate, or self-signed.
 */
namespace MSIGeneratorWPF.BAL.Wrappers
{
  public enum SignatureTypeEnum
    {
        NoSignature,
        CertificateProvided,
        SelfSigned
    }
}
