/*
 * Builds a XAdES-BES signature and returns the whole resulting document as UTF-8 bytes. Each
 * public method loads or creates an XmlDocument and gives BuildSignature a callback that adds the
 * content Reference. BuildSignature lays out SignedInfo, SignatureValue and KeyInfo, runs that
 * callback, then builds the SignedProperties and references them too. Only after both References
 * carry their digests is canonical SignedInfo handed to ISigner, and its answer fills the
 * SignatureValue element reserved earlier. Reference digests, the certificate digest and the
 * signature method each come from their own XadesSignerOptions setting.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using ZalviRel.Abstractions;
using ZalviRel.Internal;

namespace ZalviRel.Xades;

/// <summary>
/// Produces XAdES-BES signatures (ETSI TS 101 903 v1.3.2) over XMLDSig: enveloped, enveloping or
/// detached. SignedInfo references the content and the <c>xades:SignedProperties</c> (signing time
/// and signing certificate); its exclusive canonical form is signed through <see cref="ISigner"/>,
/// so the key may live in a hardware token.
/// </summary>
public sealed class XadesSigner
{
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    private const string ExcC14N = "http://www.w3.org/2001/10/xml-exc-c14n#";

    private readonly XadesSignerOptions _options;

    public XadesSigner() : this(new XadesSignerOptions())
    {
    }

    public XadesSigner(XadesSignerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>Enveloped: the Signature is appended to the root element of the signed XML document.</summary>
    public byte[] Sign(byte[] xmlContent, ISigner signer)
    {
        ArgumentNullException.ThrowIfNull(xmlContent);
        // Whitespace text nodes are kept because they are part of the canonical form; dropping
        // them on load would make the digest differ from one taken over the original bytes.
        var doc = new XmlDocument { PreserveWhitespace = true };
        // A document that contains a DTD makes Load throw instead of being processed.
        using (var ms = new MemoryStream(xmlContent))
        using (var reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit }))
        {
            doc.Load(reader);
        }

        // The document digest is taken before the Signature is inserted, which is what the
        // enveloped-signature transform gives back on verification.
        var digest = Digest(Canonicalize(doc));
        // URI "" names the whole document, and the enveloped-signature transform tells a verifier
        // to remove this Signature before the exclusive C14N that matches the digest above.
        return BuildSignature(doc, doc.DocumentElement!, signer, (signedInfo, _) =>
            AddReference(signedInfo, "", digest, null, "http://www.w3.org/2000/09/xmldsig#enveloped-signature", ExcC14N));
    }

    /// <summary>Enveloping: the content is carried Base64-encoded in a <c>ds:Object</c> of the Signature.</summary>
    public byte[] SignEnveloping(byte[] content, ISigner signer)
    {
        ArgumentNullException.ThrowIfNull(content);
        var doc = new XmlDocument { PreserveWhitespace = true };
        return BuildSignature(doc, doc, signer, (signedInfo, signature) =>
        {
            // The Object Id is derived from the Signature Id, e.g. "xades-<12 hex digits>-object",
            // so the Reference URI "#xades-<12 hex digits>-object" points into this same
            // Signature.
            var id = signature.GetAttribute("Id") + "-object";
            var obj = doc.CreateElement("ds", "Object", Ds);
            obj.SetAttribute("Id", id);
            obj.SetAttribute("Encoding", "http://www.w3.org/2000/09/xmldsig#base64");
            obj.InnerText = Convert.ToBase64String(content);
            signature.AppendChild(obj);
            // The digest is taken after the Base64 text is set and the Object is in the tree; the
            // Reference has only the C14N transform, since the Object is not inside the signed
            // node.
            AddReference(signedInfo, "#" + id, Digest(Canonicalize(obj)), null, ExcC14N);
        });
    }

    /// <summary>Detached: the Reference records <paramref name="documentUri"/> and the digest of the content bytes.</summary>
    public byte[] SignDetached(byte[] content, string documentUri, ISigner signer)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentException.ThrowIfNullOrWhiteSpace(documentUri);
        var doc = new XmlDocument { PreserveWhitespace = true };
        // The raw content bytes are hashed with no transforms; documentUri is only written into
        // the Reference and is never fetched here.
        return BuildSignature(doc, doc, signer, (signedInfo, _) =>
            AddReference(signedInfo, documentUri, Digest(content), null));
    }

    /// <summary>
    /// parent is the root element for enveloped signing, or the empty document itself, so the
    /// Signature becomes the root. The order of steps matters: both References must be complete
    /// before SignedInfo is canonicalised and signed, and nothing inside SignedInfo may change
    /// afterwards.
    /// </summary>
    private byte[] BuildSignature(XmlDocument doc, XmlNode parent, ISigner signer, Action<XmlElement, XmlElement> addContentReference)
    {
        ArgumentNullException.ThrowIfNull(signer);
        var certificate = signer.Certificate;
        // Twelve hex characters of a fresh GUID give a per-call Id that the Target, the Object Id
        // and the SignedProperties Id are all built from.
        var signatureId = "xades-" + Guid.NewGuid().ToString("N")[..12];

        var signature = doc.CreateElement("ds", "Signature", Ds);
        signature.SetAttribute("Id", signatureId);
        parent.AppendChild(signature);

        var signedInfo = AppendDs(signature, "SignedInfo");
        AppendDs(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", ExcC14N);
        AppendDs(signedInfo, "SignatureMethod").SetAttribute("Algorithm", _options.SignatureMethod);
        var signatureValue = AppendDs(signature, "SignatureValue");
        // KeyInfo holds only the signing certificate and no Reference covers it; the certificate
        // is bound to the signature through the SigningCertificate digest inside SignedProperties
        // instead.
        AppendDs(AppendDs(AppendDs(signature, "KeyInfo"), "X509Data"), "X509Certificate").InnerText =
            Convert.ToBase64String(certificate.RawData);

        addContentReference(signedInfo, signature);

        // QualifyingProperties sit in their own ds:Object; SignedProperties is referenced by Id.
        var qualifying = doc.CreateElement("xades", "QualifyingProperties", XadesNs);
        // Target ties these qualifying properties to this Signature by its Id.
        qualifying.SetAttribute("Target", "#" + signatureId);
        AppendDs(signature, "Object").AppendChild(qualifying);
        var signedProperties = AppendXades(qualifying, "SignedProperties");
        signedProperties.SetAttribute("Id", signatureId + "-signedprops");
        var signedSignatureProperties = AppendXades(signedProperties, "SignedSignatureProperties");
        // UTC time to whole seconds with a literal Z suffix, formatted with the invariant culture
        // so the local calendar cannot change it.
        AppendXades(signedSignatureProperties, "SigningTime").InnerText =
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var cert = AppendXades(AppendXades(signedSignatureProperties, "SigningCertificate"), "Cert");
        var certDigest = AppendXades(cert, "CertDigest");
        // The certificate digest uses CertDigestAlgorithm, which is set independently of the
        // DigestMethod used for the References.
        AppendDs(certDigest, "DigestMethod").SetAttribute("Algorithm", XadesEsxLongSigner.DigestMethodUri(_options.CertDigestAlgorithm));
        AppendDs(certDigest, "DigestValue").InnerText =
            Convert.ToBase64String(BouncyCastleInterop.ComputeHash(certificate.RawData, _options.CertDigestAlgorithm));
        var issuerSerial = AppendXades(cert, "IssuerSerial");
        AppendDs(issuerSerial, "X509IssuerName").InnerText = certificate.Issuer;
        // GetSerialNumber yields the bytes least significant first, which is BigInteger's default
        // order here. isUnsigned keeps a set top bit positive, so bytes 0x00 0x80 give 32768, not
        // -32768.
        AppendDs(issuerSerial, "X509SerialNumber").InnerText =
            new System.Numerics.BigInteger(certificate.GetSerialNumber(), isUnsigned: true).ToString(CultureInfo.InvariantCulture);

        // SignedProperties is digested only once fully built. The Type URI lets a verifier
        // recognise this Reference as the XAdES signed properties.
        AddReference(signedInfo, "#" + signedProperties.GetAttribute("Id"), Digest(Canonicalize(signedProperties)),
            "http://uri.etsi.org/01903#SignedProperties", ExcC14N);

        // The hash passed to ISigner is derived from the same SignatureMethod URI written into
        // SignedInfo, so the signer and the declared algorithm agree.
        signatureValue.InnerText = Convert.ToBase64String(
            signer.Sign(Canonicalize(signedInfo), XadesVerifier.HashFromSignatureMethod(_options.SignatureMethod)));

        using var output = new MemoryStream();
        // No BOM and no indentation, so the writer adds no whitespace nodes that would change the
        // canonical bytes the digests were taken over.
        using (var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
        }))
        {
            doc.Save(writer);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Children are appended in the order XMLDSig requires: Transforms (only when any are given),
    /// then DigestMethod, then DigestValue.
    /// </summary>
    private void AddReference(XmlElement signedInfo, string uri, byte[] digest, string? type, params string[] transforms)
    {
        var reference = AppendDs(signedInfo, "Reference");
        reference.SetAttribute("URI", uri);
        if (type is not null)
        {
            reference.SetAttribute("Type", type);
        }

        if (transforms.Length > 0)
        {
            var transformsElement = AppendDs(reference, "Transforms");
            foreach (var transform in transforms)
            {
                AppendDs(transformsElement, "Transform").SetAttribute("Algorithm", transform);
            }
        }

        AppendDs(reference, "DigestMethod").SetAttribute("Algorithm", _options.DigestMethod);
        AppendDs(reference, "DigestValue").InnerText = Convert.ToBase64String(digest);
    }

    /// <summary>
    /// Only the SHA-384 and SHA-512 URIs pick another hash; every other DigestMethod value hashes
    /// with SHA-256.
    /// </summary>
    private byte[] Digest(byte[] data) => BouncyCastleInterop.ComputeHash(data, _options.DigestMethod switch
    {
        "http://www.w3.org/2001/04/xmldsig-more#sha384" => HashAlgorithmName.SHA384,
        "http://www.w3.org/2001/04/xmlenc#sha512" => HashAlgorithmName.SHA512,
        _ => HashAlgorithmName.SHA256,
    });

    private static XmlElement AppendDs(XmlNode parent, string name) => Append(parent, "ds", name, Ds);

    private static XmlElement AppendXades(XmlNode parent, string name) => Append(parent, "xades", name, XadesNs);

    private static XmlElement Append(XmlNode parent, string prefix, string name, string ns)
    {
        // The parent may be the XmlDocument itself, which has no OwnerDocument, hence the fallback
        // order.
        var doc = parent as XmlDocument ?? parent.OwnerDocument!;
        return (XmlElement)parent.AppendChild(doc.CreateElement(prefix, name, ns))!;
    }

    /// <summary>Exclusive C14N (without comments) of a whole document, or of one element in isolation.</summary>
    private static byte[] Canonicalize(XmlNode node)
    {
        // A single element goes through XadesTSigner.CanonicalizeElement; a whole document goes
        // straight through the exclusive C14N transform and is read back as a stream.
        if (node is XmlElement element)
        {
            return XadesTSigner.CanonicalizeElement(element);
        }

        var transform = new XmlDsigExcC14NTransform();
        transform.LoadInput(node);
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var ms = new MemoryStream();
        output.CopyTo(ms);
        return ms.ToArray();
    }
}
