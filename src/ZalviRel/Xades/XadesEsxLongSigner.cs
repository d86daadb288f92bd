/*
 * Extends an XML signature to a long-term form that carries its own validation data. The document
 * is loaded with whitespace preserved, and a SignatureTimeStamp is added through the timestamp
 * client if none exists. The signer chain is then built and checked, and revocation data is
 * collected for that chain and for the TSA certificate chain. All of that data is de-duplicated
 * and matched to each certificate, and only the entries actually used are written. References are
 * appended to the unsigned properties before they are timestamped together with the signature
 * value and every SignatureTimeStamp; the certificate and revocation values follow, and the
 * document is serialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ZalviRel.Abstractions;
using ZalviRel.Cades.Internal;
using ZalviRel.Exceptions;
using ZalviRel.Internal;
using ZalviRel.Revocation;
using ZalviRel.Timestamping;
using ZalviRel.Validation;

using System.Xml;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;

namespace ZalviRel.Xades;

/// <summary>
/// Produces XAdES-EPES-T (signature + signature timestamp) and upgrades it to XAdES-X-L by
/// collecting the full certificate chain, CRLs and OCSP responses, referencing them under a
/// SigAndRefsTimeStamp and embedding them in the unsigned properties. Either <c>SignAsync</c>
/// runs the whole flow, or <c>UpgradeAsync</c> upgrades an existing signature.
/// </summary>
public sealed class XadesEsxLongSigner
{
    /// <summary>
    /// Namespace for every xades: element this class creates or searches for; Ds is the XML-DSig
    /// namespace for ds: elements.
    /// </summary>
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>OCSP id-pkix-ocsp-nocheck: certificates carrying it need no revocation data.</summary>
    private static readonly DerObjectIdentifier OcspNoCheckOid = new("1.3.6.1.5.5.7.48.1.5");

    /// <summary>id-pkix-ocsp-basic (RFC 6960) – OID of the OCSP response byte container.</summary>
    private static readonly DerObjectIdentifier OcspBasicOid = new("1.3.6.1.5.5.7.48.1.1");

    private readonly XadesSignerOptions _options;
    private readonly CertificateChainBuilder _chainBuilder;
    private readonly IRevocationCollector _revocationCollector;
    private readonly ITimestampClient _timestampClient;
    /// <summary>
    /// Hash used for both timestamp imprints, the SignatureTimeStamp added in UpgradeAsync and the
    /// SigAndRefsTimeStamp, so both requests use one algorithm.
    /// </summary>
    private readonly HashAlgorithmName _timestampImprintHash;

    public XadesEsxLongSigner(
        ICertificateResolver certificateResolver,
        IRevocationCollector revocationCollector,
        ITimestampClient timestampClient,
        XadesSignerOptions? options = null,
        HashAlgorithmName? timestampImprintHash = null)
    {
        ArgumentNullException.ThrowIfNull(certificateResolver);
        ArgumentNullException.ThrowIfNull(revocationCollector);
        ArgumentNullException.ThrowIfNull(timestampClient);

        _options = options ?? new XadesSignerOptions();
        // This single builder is also handed to TsaMaterialCollector, so the TSA chain is resolved
        // through the same certificate resolver as the signer chain.
        _chainBuilder = new CertificateChainBuilder(certificateResolver, 10);
        _revocationCollector = revocationCollector;
        _timestampClient = timestampClient;
        // Without an explicit imprint hash, the certificate digest algorithm from the options is
        // reused; it must be SHA256, SHA384 or SHA512, or ComputeHash throws later.
        _timestampImprintHash = timestampImprintHash ?? _options.CertDigestAlgorithm;
    }

    /// <summary>Full flow: sign (EPES + timestamp) and immediately upgrade to X-L.</summary>
    public async Task<byte[]> SignAsync(byte[] xmlContent, ISigner signer, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xmlContent);
        ArgumentNullException.ThrowIfNull(signer);

        // The copy is rebuilt from RawData, the DER certificate only, so it carries no private
        // key; it is disposed in finally, which leaves the caller's signer certificate untouched.
        var certSnapshot = new X509Certificate2(signer.Certificate.RawData);
        try
        {
            // The signed bytes go straight to UpgradeAsync, which adds a SignatureTimeStamp itself
            // when the signed output has none.
            var enveloped = new XadesSigner(_options).Sign(xmlContent, signer);
            return await UpgradeAsync(enveloped, certSnapshot, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            certSnapshot.Dispose();
        }
    }

    /// <summary>
    /// Upgrades an existing XAdES-EPES-T signature without the individual revocation data
    /// to X-L. If the document does not yet carry a <c>SignatureTimeStamp</c>, it is added via TSA.
    /// </summary>
    public async Task<byte[]> UpgradeAsync(
        byte[] xadesBytes, X509Certificate2 signerCertificate, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xadesBytes);
        ArgumentNullException.ThrowIfNull(signerCertificate);

        var doc = LoadDocument(xadesBytes);
        // Any SignatureTimeStamp anywhere in the document counts as present, so no second
        // timestamp is requested.
        if (FindSignatureTimeStamp(doc) is null)
        {
            xadesBytes = await XadesTSigner.AddTimestampAsync(
                    xadesBytes, _timestampClient, _timestampImprintHash, cancellationToken)
                .ConfigureAwait(false);
            // Reloaded because the timestamped bytes are a new document, and every later lookup
            // must see the added SignatureTimeStamp.
            doc = LoadDocument(xadesBytes);
        }

        var chain = await _chainBuilder.BuildAsync(signerCertificate, cancellationToken).ConfigureAwait(false);
        // The chain is checked before any revocation data is requested, so a failing chain stops
        // the upgrade before collection starts.
        LongTermChainGuard.RequireReachesRoot(chain);
        var dataSet = await _revocationCollector.CollectAsync(chain, cancellationToken).ConfigureAwait(false);

        // When no EncapsulatedTimeStamp can be read, the TSA contributes an empty chain and empty
        // revocation data, and only the signer path is covered.
        var tsaToken = ReadTimestampToken(doc);
        var tsaMaterial = tsaToken is null
            ? TsaMaterial.Empty
            : await new TsaMaterialCollector(_chainBuilder, _revocationCollector).CollectAsync(tsaToken, cancellationToken).ConfigureAwait(false);
        var tsaChainCerts = tsaMaterial.Chain;
        var tsaDataSet = tsaMaterial.DataSet;

        // Signer-path and TSA-path CRLs are merged and de-duplicated on their hex DER, so
        // byte-identical CRLs appear once; each is then parsed once, and a malformed entry throws
        // here.
        var allCrlItems = dataSet.Crls.Concat(tsaDataSet.Crls)
            .DistinctBy(Convert.ToHexString)
            .Select(b => (Der: b, List: CertificateList.GetInstance(Asn1Object.FromByteArray(b))))
            .ToArray();
        // OCSP entries are BasicOCSPResponse DER, not a full OCSPResponse, which is why they are
        // wrapped with WrapOcspResponse before being digested or embedded.
        var allOcspItems = dataSet.OcspResponses.Concat(tsaDataSet.OcspResponses)
            .DistinctBy(Convert.ToHexString)
            .Select(b => (Der: b, Response: BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(b))))
            .ToArray();

        // Certificates shipped inside OCSP responses (BasicOcspResponse.Certs) let the responder
        // chain be resolved; they are embedded together with the CA and TSA paths.
        var ocspEmbeddedCertificates = allOcspItems
            .Where(o => o.Response.Certs is not null)
            .SelectMany(o => o.Response.Certs!.OfType<Asn1Encodable>())
            .Select(e => new X509Certificate2(X509CertificateStructure.GetInstance(e.ToAsn1Object()).GetEncoded(Asn1Encodable.Der)))
            .ToArray();

        // Skip(1) drops Certificates[0], the signer certificate, from embedding; DistinctBy keeps
        // the first certificate per thumbprint, so a CA shared by the signer and TSA paths is
        // embedded once.
        var certsToEmbed = chain.Certificates.Skip(1)
            .Concat(ocspEmbeddedCertificates)
            .Concat(tsaChainCerts)
            .DistinctBy(c => c.Thumbprint)
            .ToArray();

        // Revocation data for the signer certificate and every embedded certificate
        // (signing path and TSA path) go into a single RevocationValues element.
        IEnumerable<X509Certificate2> candidateCerts = new[] { chain.Certificates[0] }.Concat(certsToEmbed);

        // These lists accumulate across all candidates and become the only revocation data
        // written; collected entries that match no candidate are dropped.
        var usedCrls = new List<(byte[] Der, CertificateList List)>();
        var usedOcsps = new List<(byte[] Der, BasicOcspResponse Response)>();

        foreach (var candidate in candidateCerts)
        {
            SelectRevocationFor(candidate, allCrlItems, allOcspItems, usedCrls, usedOcsps);
        }

        // These elements are always appended. Running the upgrade twice on the same document adds
        // a second set of refs and values. Reference elements come before value elements here,
        // with the SigAndRefsTimeStamp over them (XAdES-X) between the two.
        var unsigned = FindOrCreateUnsignedSignatureProperties(doc);
        // The appended nodes are kept because the timestamp must cover exactly these elements as
        // they sit in the document.
        var certificateRefs = unsigned.AppendChild(BuildCompleteCertificateRefs(doc, certsToEmbed))!;
        var revocationRefs = unsigned.AppendChild(BuildCompleteRevocationRefs(doc, usedCrls, usedOcsps))!;
        // Must run after both reference elements are appended and before the value elements,
        // giving refs, timestamp, values in document order.
        unsigned.AppendChild(await BuildSigAndRefsTimeStampAsync(doc, certificateRefs, revocationRefs, cancellationToken).ConfigureAwait(false));
        unsigned.AppendChild(BuildCertificateValues(doc, certsToEmbed));
        unsigned.AppendChild(BuildRevocationValues(doc, usedCrls, usedOcsps));

        return SaveDocument(doc);
    }

    /// <summary>
    /// Selects the revocation data that cover <paramref name="target"/>: for OCSP responses it verifies
    /// the CertID match (issuer name hash + serial), otherwise the Issuer fallback is used
    /// (all CRLs of the issuer). A CRL is added only once for the whole document
    /// even among different certificate paths.
    /// </summary>
    private static void SelectRevocationFor(
        X509Certificate2 target,
        (byte[] Der, CertificateList List)[] crls,
        (byte[] Der, BasicOcspResponse Response)[] ocsps,
        List<(byte[] Der, CertificateList List)> usedCrls,
        List<(byte[] Der, BasicOcspResponse Response)> usedOcsps)
    {
        // Parsed with BouncyCastle so issuer and subject names are compared with ASN.1 name
        // equivalence rather than as strings.
        var x509 = X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(target.RawData));
        var isSelfIssued = x509.Issuer.Equivalent(x509.Subject);
        var isOcspNoCheck = x509.TbsCertificate.Extensions?.GetExtension(OcspNoCheckOid) is not null;
        // A root or self-issued certificate, or one marked ocsp-nocheck, gets no revocation data
        // and raises no error.
        if (isSelfIssued || isOcspNoCheck)
        {
            return;
        }

        // A response matches if any of its SingleResponses names this certificate, so a response
        // covering several certificates is selected for each of them.
        var matchingOcsps = ocsps.Where(o =>
                o.Response.TbsResponseData.Responses.OfType<Asn1Encodable>()
                    .Select(r => SingleResponse.GetInstance(r.ToAsn1Object()))
                    .Any(sr => MatchesCertId(sr.CertId, x509)))
            .ToArray();
        if (matchingOcsps.Length > 0)
        {
            // Once any OCSP response matches, CRLs are not considered for this certificate at all.
            foreach (var ocsp in matchingOcsps)
            {
                // Byte-wise comparison against everything already selected prevents the same
                // response being added twice when it covers two certificates of the document.
                if (!usedOcsps.Any(u => u.Der.SequenceEqual(ocsp.Der)))
                {
                    usedOcsps.Add(ocsp);
                }
            }

            return;
        }

        // The CRL fallback matches on issuer name only: every CRL from the certificate's issuer is
        // taken, whether or not it lists this serial.
        var matchingCrls = crls.Where(c => c.List.Issuer.Equivalent(x509.Issuer)).ToArray();
        if (matchingCrls.Length > 0)
        {
            foreach (var crl in matchingCrls)
            {
                if (!usedCrls.Any(u => u.Der.SequenceEqual(crl.Der)))
                {
                    usedCrls.Add(crl);
                }
            }

            return;
        }

        // With neither OCSP nor CRL matched, the certificate fails only if it advertises a CRL
        // distribution point or OCSP URL; a certificate with neither is left without revocation
        // data silently.
        if (target.GetCrlDistributionPointUrls().Count > 0 || target.GetOcspResponderUrls().Count > 0)
        {
            throw new LongTermDataException(
                $"No revocation data (CRL/OCSP) could be collected for '{target.Subject}' although it advertises revocation endpoints. XAdES X-L requires the revocation status of the whole path embedded — check CRL/OCSP endpoint reachability from this host.");
        }
    }

    /// <summary>Verifies that the OCSP CertID refers to the given certificate: issuerNameHash of the issuer name
    /// and serial number (RFC 6960 §4.1.1 definition). Accepted hash OIDs: SHA-1, SHA-256, SHA-384, SHA-512.</summary>
    private static bool MatchesCertId(CertID certId, X509CertificateStructure target)
    {
        // The serial is compared first; a certificate with serial 5 never matches a CertID for
        // serial 6, whatever the hash.
        if (!certId.SerialNumber.Value.Equals(target.SerialNumber.Value))
        {
            return false;
        }

        // The issuer name hash is computed over the DER issuer name in the certificate; the
        // CertID's issuer key hash is never compared.
        var issuerNameEncoded = target.Issuer.GetEncoded(Asn1Encodable.Der);
        // An unlisted hash OID yields null, and the CertID then simply does not match rather than
        // throwing.
        var computed = certId.HashAlgorithm.Algorithm.Id switch
        {
            "1.3.14.3.2.26" => SHA1.HashData(issuerNameEncoded),
            "2.16.840.1.101.3.4.2.1" => SHA256.HashData(issuerNameEncoded),
            "2.16.840.1.101.3.4.2.2" => SHA384.HashData(issuerNameEncoded),
            "2.16.840.1.101.3.4.2.3" => SHA512.HashData(issuerNameEncoded),
            _ => null
        };

        return computed is not null && computed.AsSpan().SequenceEqual(certId.IssuerNameHash.GetOctets());
    }

    private XmlElement BuildCompleteCertificateRefs(XmlDocument doc, IEnumerable<X509Certificate2> certs)
    {
        var refs = doc.CreateElement("xades", "CompleteCertificateRefs", XadesNs);
        var certRefs = doc.CreateElement("xades", "CertRefs", XadesNs);
        refs.AppendChild(certRefs);

        foreach (var cert in certs)
        {
            var certRef = doc.CreateElement("xades", "Cert", XadesNs);
            certRefs.AppendChild(certRef);
            // The digest covers the whole DER certificate and uses the options'
            // CertDigestAlgorithm, the same one BuildDigestAlgAndValue uses everywhere.
            certRef.AppendChild(BuildDigestAlgAndValue(doc, "CertDigest", cert.RawData));

            var issuerSerial = doc.CreateElement("xades", "IssuerSerial", XadesNs);
            certRef.AppendChild(issuerSerial);
            var issuerName = doc.CreateElement("ds", "X509IssuerName", Ds);
            // The issuer text is .NET's distinguished-name string, while CRL issuers below use
            // BouncyCastle's ToString, so the two formats can differ.
            issuerName.InnerText = cert.IssuerName.Name;
            issuerSerial.AppendChild(issuerName);
            var serial = doc.CreateElement("ds", "X509SerialNumber", Ds);
            // SerialNumber is big-endian hex, and a hex parse treats a set high bit as negative;
            // the "00" prefix keeps it positive, so serial "80" yields 128 instead of -128,
            // written in decimal.
            serial.InnerText = BigInteger.Parse("00" + cert.SerialNumber, NumberStyles.HexNumber).ToString();
            issuerSerial.AppendChild(serial);
        }

        return refs;
    }

    private XmlElement BuildCompleteRevocationRefs(
        XmlDocument doc,
        List<(byte[] Der, CertificateList List)> usedCrls,
        List<(byte[] Der, BasicOcspResponse Response)> usedOcsps)
    {
        var refs = doc.CreateElement("xades", "CompleteRevocationRefs", XadesNs);

        // An empty group is omitted, so CompleteRevocationRefs can be an empty element when no
        // revocation data was used.
        if (usedCrls.Count > 0)
        {
            var crlRefs = doc.CreateElement("xades", "CRLRefs", XadesNs);
            refs.AppendChild(crlRefs);
            foreach (var (der, list) in usedCrls)
            {
                var crlRef = doc.CreateElement("xades", "CRLRef", XadesNs);
                crlRefs.AppendChild(crlRef);
                crlRef.AppendChild(BuildDigestAlgAndValue(doc, "DigestAlgAndValue", der));
                var identifier = doc.CreateElement("xades", "CRLIdentifier", XadesNs);
                crlRef.AppendChild(identifier);
                var issuer = doc.CreateElement("xades", "Issuer", XadesNs);
                issuer.InnerText = list.Issuer.ToString();
                identifier.AppendChild(issuer);
                var issueTime = doc.CreateElement("xades", "IssueTime", XadesNs);
                // ThisUpdate is converted to UTC and written to whole seconds with a trailing Z,
                // in the invariant culture.
                issueTime.InnerText = list.ThisUpdate.ToDateTime().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                identifier.AppendChild(issueTime);
            }
        }

        if (usedOcsps.Count > 0)
        {
            var ocspRefs = doc.CreateElement("xades", "OCSPRefs", XadesNs);
            refs.AppendChild(ocspRefs);
            foreach (var (der, basic) in usedOcsps)
            {
                var ocspRef = doc.CreateElement("xades", "OCSPRef", XadesNs);
                ocspRefs.AppendChild(ocspRef);
                var identifier = doc.CreateElement("xades", "OCSPIdentifier", XadesNs);
                ocspRef.AppendChild(identifier);
                // The responder is identified either by name or by key hash, following the
                // response's own choice.
                identifier.AppendChild(BuildResponderId(doc, basic.TbsResponseData.ResponderID));
                var producedAt = doc.CreateElement("xades", "ProducedAt", XadesNs);
                producedAt.InnerText = basic.TbsResponseData.ProducedAt.ToDateTime().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                identifier.AppendChild(producedAt);
                // The digest is taken over the wrapped OCSPResponse, the same bytes
                // BuildRevocationValues embeds, so a verifier can match each ref to its value.
                ocspRef.AppendChild(BuildDigestAlgAndValue(doc, "DigestAlgAndValue", WrapOcspResponse(der)));
            }
        }

        return refs;
    }

    private XmlElement BuildCertificateValues(XmlDocument doc, IEnumerable<X509Certificate2> certs)
    {
        var values = doc.CreateElement("xades", "CertificateValues", XadesNs);
        // Certificates are written in the same order as CompleteCertificateRefs, since both
        // receive certsToEmbed.
        foreach (var cert in certs)
        {
            var encoded = doc.CreateElement("xades", "EncapsulatedX509Certificate", XadesNs);
            encoded.InnerText = Convert.ToBase64String(cert.RawData);
            values.AppendChild(encoded);
        }

        return values;
    }

    private XmlElement BuildRevocationValues(
        XmlDocument doc,
        List<(byte[] Der, CertificateList List)> usedCrls,
        List<(byte[] Der, BasicOcspResponse Response)> usedOcsps)
    {
        var values = doc.CreateElement("xades", "RevocationValues", XadesNs);

        if (usedCrls.Count > 0)
        {
            var crlValues = doc.CreateElement("xades", "CRLValues", XadesNs);
            values.AppendChild(crlValues);
            // The original DER of each CRL is embedded unchanged, matching the bytes its CRLRef
            // digest was taken over.
            foreach (var (der, _) in usedCrls)
            {
                var encoded = doc.CreateElement("xades", "EncapsulatedCRLValue", XadesNs);
                encoded.InnerText = Convert.ToBase64String(der);
                crlValues.AppendChild(encoded);
            }
        }

        if (usedOcsps.Count > 0)
        {
            var ocspValues = doc.CreateElement("xades", "OCSPValues", XadesNs);
            values.AppendChild(ocspValues);
            foreach (var (der, _) in usedOcsps)
            {
                var encoded = doc.CreateElement("xades", "EncapsulatedOCSPValue", XadesNs);
                // Each BasicOCSPResponse is wrapped as a successful OCSPResponse before Base64
                // encoding.
                encoded.InnerText = Convert.ToBase64String(WrapOcspResponse(der));
                ocspValues.AppendChild(encoded);
            }
        }

        return values;
    }

    /// <summary>
    /// XAdES-X (ETSI TS 101 903 §7.5.1): a timestamp over the exclusive canonical forms of
    /// ds:SignatureValue, every SignatureTimeStamp and the two reference elements, concatenated in
    /// that order.
    /// </summary>
    private async Task<XmlElement> BuildSigAndRefsTimeStampAsync(
        XmlDocument doc, XmlNode certificateRefs, XmlNode revocationRefs, CancellationToken cancellationToken)
    {
        using var input = new MemoryStream();
        // Only the first ds:SignatureValue is covered, but every SignatureTimeStamp in the
        // document is, in document order, followed by the two reference elements.
        var covered = doc.GetElementsByTagName("SignatureValue", Ds).OfType<XmlElement>().Take(1)
            .Concat(doc.GetElementsByTagName("SignatureTimeStamp", XadesNs).OfType<XmlElement>())
            .Append((XmlElement)certificateRefs)
            .Append((XmlElement)revocationRefs);
        foreach (var element in covered)
        {
            // The canonical forms are concatenated with no separators, so any change in order or
            // content changes the imprint.
            input.Write(XadesTSigner.CanonicalizeElement(element));
        }

        // The imprint is hashed with _timestampImprintHash, and the same algorithm is named in the
        // request, so the token's imprint algorithm matches this hash.
        var token = await _timestampClient
            .RequestTokenAsync(ComputeHash(input.ToArray(), _timestampImprintHash), _timestampImprintHash, cancellationToken)
            .ConfigureAwait(false);
        var timeStamp = doc.CreateElement("xades", "SigAndRefsTimeStamp", XadesNs);
        var method = doc.CreateElement("ds", "CanonicalizationMethod", Ds);
        // The URI declares exclusive canonicalization, which a verifier must use to rebuild the
        // concatenated input.
        method.SetAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
        timeStamp.AppendChild(method);
        var encapsulated = doc.CreateElement("xades", "EncapsulatedTimeStamp", XadesNs);
        encapsulated.InnerText = Convert.ToBase64String(token);
        timeStamp.AppendChild(encapsulated);
        return timeStamp;
    }

    private XmlElement BuildDigestAlgAndValue(XmlDocument doc, string elementName, byte[] data)
    {
        var element = doc.CreateElement("xades", elementName, XadesNs);
        var method = doc.CreateElement("ds", "DigestMethod", Ds);
        // DigestMethodUri throws for an unsupported algorithm before any hashing, so the element
        // is never half-built.
        method.SetAttribute("Algorithm", DigestMethodUri(_options.CertDigestAlgorithm));
        element.AppendChild(method);
        var value = doc.CreateElement("ds", "DigestValue", Ds);
        value.InnerText = Convert.ToBase64String(ComputeHash(data, _options.CertDigestAlgorithm));
        element.AppendChild(value);
        return element;
    }

    private static XmlElement BuildResponderId(XmlDocument doc, ResponderID responderId)
    {
        var element = doc.CreateElement("xades", "ResponderID", XadesNs);
        // The cast assumes ResponderID encodes as a tagged object.
        var obj = (Asn1TaggedObject)responderId.ToAsn1Object();
        // ResponderID CHOICE: [1] byName (context tag 1) / [2] byKey (context tag 2).
        if (obj.TagNo == 1)
        {
            var byName = doc.CreateElement("xades", "ByName", XadesNs);
            byName.InnerText = X509Name.GetInstance(obj.GetBaseObject()).ToString();
            element.AppendChild(byName);
        }
        else
        {
            var byKey = doc.CreateElement("xades", "ByKey", XadesNs);
            // ByKey carries the raw key-hash octets from the response, Base64 encoded.
            byKey.InnerText = Convert.ToBase64String(Asn1OctetString.GetInstance(obj.GetBaseObject()).GetOctets());
            element.AppendChild(byKey);
        }

        return element;
    }

    /// <summary>Wraps a BasicOCSPResponse into an OCSPResponse container (responseStatus = successful).</summary>
    internal static byte[] WrapOcspResponse(byte[] basicOcspResponseDer)
    {
        // The container uses the fixed status "successful" and the id-pkix-ocsp-basic type,
        // whatever the content; the same wrapper feeds both refs and values.
        var container = new OcspResponse(
            new OcspResponseStatus(OcspResponseStatus.Successful),
            new ResponseBytes(OcspBasicOid, new DerOctetString(basicOcspResponseDer)));
        return container.GetEncoded(Asn1Encodable.Der);
    }

    private static XmlElement? FindSignatureTimeStamp(XmlDocument doc)
    {
        var nodes = doc.GetElementsByTagName("SignatureTimeStamp", XadesNs);
        // Only the first match in document order is returned; callers test just for presence.
        return nodes.Count > 0 ? nodes[0] as XmlElement : null;
    }

    /// <summary>Reads the token of the EncapsulatedTimeStamp – its TSA certificate is needed for TSA revocation.</summary>
    private static byte[]? ReadTimestampToken(XmlDocument doc)
    {
        // The first EncapsulatedTimeStamp in document order is used, which is the
        // SignatureTimeStamp token when it precedes any other timestamp element.
        var encapNodes = doc.GetElementsByTagName("EncapsulatedTimeStamp", XadesNs);
        if (encapNodes.Count == 0 || encapNodes[0] is not XmlElement encap)
        {
            return null;
        }

        // Surrounding whitespace is trimmed before Base64 decoding.
        return Convert.FromBase64String(encap.InnerText.Trim());
    }

    private static XmlElement FindOrCreateUnsignedSignatureProperties(XmlDocument doc)
    {
        var unsignedProps = doc.GetElementsByTagName("UnsignedSignatureProperties", XadesNs);
        // An existing element is reused, so new properties are appended after any already present.
        if (unsignedProps.Count > 0 && unsignedProps[0] is XmlElement existing)
        {
            return existing;
        }

        var qualifying = doc.GetElementsByTagName("QualifyingProperties", XadesNs);
        // Without QualifyingProperties there is nowhere to attach unsigned properties, so the
        // upgrade stops with an error.
        if (qualifying.Count == 0 || qualifying[0] is not XmlElement qp)
        {
            throw new InvalidOperationException("Cannot upgrade: no <xades:QualifyingProperties> element found in the XAdES document.");
        }

        var unsignedProperties = doc.CreateElement("xades", "UnsignedProperties", XadesNs);
        var signatureProperties = doc.CreateElement("xades", "UnsignedSignatureProperties", XadesNs);
        unsignedProperties.AppendChild(signatureProperties);
        // The new UnsignedProperties is appended as the last child of the first
        // QualifyingProperties.
        qp.AppendChild(unsignedProperties);
        return signatureProperties;
    }

    /// <summary>
    /// Names are matched exactly, so SHA1 or any other name throws NotSupportedException.
    /// </summary>
    internal static string DigestMethodUri(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA256" => "http://www.w3.org/2001/04/xmlenc#sha256",
        "SHA384" => "http://www.w3.org/2001/04/xmldsig-more#sha384",
        "SHA512" => "http://www.w3.org/2001/04/xmlenc#sha512",
        _ => throw new NotSupportedException($"Unsupported digest algorithm: {hash.Name}")
    };

    /// <summary>
    /// Supports the same three algorithms as DigestMethodUri and throws in the same cases.
    /// </summary>
    private static byte[] ComputeHash(byte[] data, HashAlgorithmName hash)
    {
        using HashAlgorithm algorithm = hash.Name switch
        {
            "SHA256" => SHA256.Create(),
            "SHA384" => SHA384.Create(),
            "SHA512" => SHA512.Create(),
            _ => throw new NotSupportedException($"Unsupported digest algorithm: {hash.Name}")
        };

        return algorithm.ComputeHash(data);
    }

    private static XmlDocument LoadDocument(byte[] xmlBytes)
    {
        // Preserving whitespace keeps the signed content byte-identical; dropping it would alter
        // the signed elements and break verification.
        var doc = new XmlDocument { PreserveWhitespace = true };
        using var input = new MemoryStream(xmlBytes);
        // Prohibiting DTDs makes a document with a DOCTYPE fail with an XmlException rather than
        // being processed.
        using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        doc.Load(reader);
        return doc;
    }

    private static byte[] SaveDocument(XmlDocument doc)
    {
        using var output = new MemoryStream();
        // The output is UTF-8 without a byte-order mark, not indented (indenting would change
        // signed whitespace), and written with an XML declaration.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            OmitXmlDeclaration = false
        }))
        {
            // The writer is disposed before ToArray, so all buffered output is flushed into the
            // stream first.
            doc.Save(writer);
        }

        return output.ToArray();
    }
}
