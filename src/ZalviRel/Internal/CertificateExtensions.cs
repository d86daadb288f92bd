/*
 * Collects HTTP and HTTPS URLs from a certificate's CRL Distribution Points and Authority
 * Information Access extensions. .NET certificates are first reparsed into BouncyCastle form. The
 * extension's octet string is then decoded into its ASN.1 structure and scanned in encoded order.
 * Only URI-type general names that parse as absolute http or https URIs are kept, and duplicates
 * are not removed. A missing extension yields an empty list, never null.
 */
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ZalviRel.Internal;

/// <summary>
/// Extracts HTTP(S) endpoints from certificate extensions required for PAdES-B-LT (CRL DP, AIA).
/// </summary>
internal static class CertificateExtensions
{
    /// <summary>
    /// Only this overload checks for null itself; the CA Issuers and OCSP helpers rely on the check
    /// inside ToBcCertificate.
    /// </summary>
    public static IReadOnlyList<Uri> GetCrlDistributionPointUrls(this X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        return ExtractFromCdp(BouncyCastleInterop.ToBcCertificate(certificate));
    }

    /// <summary>
    /// Takes a certificate that is already in BouncyCastle form, so no reparsing happens.
    /// </summary>
    public static IReadOnlyList<Uri> GetCrlDistributionPointUrls(this X509Certificate certificate) => ExtractFromCdp(certificate);

    public static IReadOnlyList<Uri> GetCaIssuersUrls(this X509Certificate2 certificate) => ExtractFromAia(BouncyCastleInterop.ToBcCertificate(certificate), X509ObjectIdentifiers.IdADCAIssuers.Id);

    public static IReadOnlyList<Uri> GetOcspResponderUrls(this X509Certificate2 certificate) => ExtractFromAia(BouncyCastleInterop.ToBcCertificate(certificate), X509ObjectIdentifiers.IdADOcsp.Id);

    private static IReadOnlyList<Uri> ExtractFromCdp(X509Certificate cert)
    {
        var cdpExtension = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
        if (cdpExtension is null)
        {
            return Array.Empty<Uri>();
        }

        // GetExtensionValue returns the OCTET STRING wrapper, and its contents hold the DER of the
        // CRLDistributionPoints sequence, which is why a second decode is needed.
        var cdp = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(cdpExtension.GetOctets()));
        var results = new List<Uri>();
        foreach (var point in cdp.GetDistributionPoints())
        {
            // Points named only relative to the CRL issuer, or with no name at all, are skipped; a
            // null name fails the comparison through the null-conditional.
            if (point.DistributionPointName?.Type != DistributionPointName.FullName)
            {
                continue;
            }

            AddHttpUris((GeneralNames)point.DistributionPointName.Name, results);
        }

        return results;
    }

    private static IReadOnlyList<Uri> ExtractFromAia(X509Certificate cert, string accessMethodOid)
    {
        var aiaExtension = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
        if (aiaExtension is null)
        {
            return Array.Empty<Uri>();
        }

        var aia = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(aiaExtension.GetOctets()));
        var results = new List<Uri>();

        foreach (var ad in aia.GetAccessDescriptions())
        {
            // Both tests are needed because only a URI location is an IA5 string that can be cast
            // to IAsn1String; an OCSP entry with a directoryName location would otherwise fail the
            // cast.
            if (ad.AccessMethod.Id != accessMethodOid || ad.AccessLocation.TagNo != GeneralName.UniformResourceIdentifier)
            {
                continue;
            }

            if (TryParseHttp(((IAsn1String)ad.AccessLocation.Name).GetString(), out var uri))
            {
                results.Add(uri);
            }
        }

        return results;
    }

    private static void AddHttpUris(GeneralNames names, List<Uri> target)
    {
        foreach (var name in names.GetNames())
        {
            if (name.TagNo != GeneralName.UniformResourceIdentifier)
            {
                continue;
            }

            if (TryParseHttp(((IAsn1String)name.Name).GetString(), out var uri))
            {
                target.Add(uri);
            }
        }
    }

    private static bool TryParseHttp(string value, out Uri uri)
    {
        uri = null!;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed))
        {
            return false;
        }

        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        uri = parsed;
        return true;
    }
}
