using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.X509;
using ZalviRel.Internal;

namespace ZalviRel.Cades;

/// <summary>
/// Builds the ESS signing-certificate-v2 value: one ESSCertIDv2 holding the certificate hash under
/// the given algorithm and the issuer and serial, as CadesVerifier checks it.
/// </summary>
internal static class SigningCertificateV2Attribute
{
    public static SigningCertificateV2 Build(X509Certificate2 certificate, HashAlgorithmName hashAlgorithm)
    {
        var bcCert = BouncyCastleInterop.ToBcCertificate(certificate);
        var certHash = BouncyCastleInterop.ComputeHash(certificate.RawData, hashAlgorithm);
        var algorithm = new AlgorithmIdentifier(new DerObjectIdentifier(BouncyCastleInterop.GetDigestOid(hashAlgorithm)));
        var issuerSerial = new IssuerSerial(
            new GeneralNames(new GeneralName(bcCert.IssuerDN)),
            new DerInteger(bcCert.SerialNumber));
        return new SigningCertificateV2(new[] { new EssCertIDv2(algorithm, certHash, issuerSerial) });
    }
}
