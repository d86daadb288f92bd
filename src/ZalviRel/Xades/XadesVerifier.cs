/*
 * Checks one enveloped XMLDSig signature and reports every outcome as a SignatureValidationResult
 * instead of throwing. Verify parses the bytes, picks the first ds:Signature, and loads it into
 * XadesAwareSignedXml. It then takes the first X509 certificate from KeyInfo, checks the signature
 * against it, and adds the hash of the signature method and any xades:SigningTime. Parse and load
 * failures become Malformed, a missing certificate becomes SigningCertificateMissing, and a false
 * or throwing check becomes SignatureInvalid.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using ZalviRel.Validation;

namespace ZalviRel.Xades;

/// <summary>
/// Verifier for XAdES-style signatures produced by <see cref="XadesSigner"/> (or any XAdES enveloped signature).
/// Reads the standard XMLDSig <c>&lt;Signature&gt;</c> element, verifies it via
/// <see cref="SignedXml.CheckSignature(System.Security.Cryptography.X509Certificates.X509Certificate2, bool)"/> under its embedded certificate, and surfaces the embedded XAdES metadata.
/// </summary>
/// <remarks>
/// <para>
/// The signing certificate is carried <em>inside</em> the signature itself
/// (in <c>&lt;ds:KeyInfo&gt;/&lt;X509Data&gt;/&lt;X509Certificate&gt;</c>),
/// so this verifier extracts the cert from <c>KeyInfo</c> directly.
/// </para>
/// <para>
/// The verify wires <see cref="XadesAwareSignedXml.GetIdElement"/> to additionally search for
/// <c>&lt;xades:SignedProperties&gt;</c> by its <c>Id</c> attribute when the base lookup
/// finds no element for a reference.
/// </para>
/// </remarks>
public sealed class XadesVerifier
{
    public SignatureValidationResult Verify(byte[] xmlBytes)
    {
        // Null and zero-length input are both reported as Malformed before any parsing.
        if (xmlBytes is null || xmlBytes.Length == 0)
        {
            return SignatureValidationResult.Malformed("Input is empty.");
        }

        var doc = new XmlDocument { PreserveWhitespace = true };
        try
        {
            using var ms = new System.IO.MemoryStream(xmlBytes);
            // DTDs are prohibited. A document containing one raises XmlException, which the catch
            // below turns into a Malformed result.
            using var reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            doc.Load(reader);
        }
        catch (Exception ex) when (ex is XmlException or System.IO.IOException)
        {
            return SignatureValidationResult.Malformed($"Cannot parse XML: {ex.Message}");
        }

        // The signer root is whatever element carries the xmldsig <Signature> child.
        // We search the whole doc rather than assuming a specific root name.
        var sigNodes = doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
        if (sigNodes.Count == 0)
        {
            return SignatureValidationResult.Malformed("No <Signature> element in the http://www.w3.org/2000/09/xmldsig# namespace.");
        }

        // Only the first Signature in document order is verified, and any later signatures are
        // ignored.
        var sigElement = (XmlElement)sigNodes[0]!;

        var xml = new XadesAwareSignedXml(doc);
        try
        {
            xml.LoadXml(sigElement);
        }
        catch (Exception ex) when (ex is CryptographicException or XmlException)
        {
            return SignatureValidationResult.Malformed($"Cannot load <Signature> element: {ex.Message}");
        }

        // The first X509Certificate2 found in KeyInfo is used, so when several are embedded, the
        // first one listed decides the check.
        var cert = ExtractCertFromKeyInfo(xml.KeyInfo);
        if (cert is null)
        {
            return new SignatureValidationResult(
                IsValid: false,
                Status: ValidationStatus.SigningCertificateMissing,
                Signers: Array.Empty<SignerValidationInfo>(),
                ErrorMessage: "ds:KeyInfo does not embed an X509Certificate.");
        }

        bool ok;
        try
        {
            // With verifySignatureOnly set to false, SignedXml checks the certificate as well as
            // the signature. A false result and a thrown CryptographicException both end as
            // SignatureInvalid.
            ok = xml.CheckSignature(cert, verifySignatureOnly: false);
        }
        catch (CryptographicException ex)
        {
            // The certificate is disposed here because no result carries it. On the normal path it
            // is handed to SignerValidationInfo instead.
            cert.Dispose();
            return new SignatureValidationResult(
                IsValid: false,
                Status: ValidationStatus.SignatureInvalid,
                Signers: Array.Empty<SignerValidationInfo>(),
                ErrorMessage: $"CheckSignature threw: {ex.Message}");
        }

        // A missing SignedInfo or method becomes an empty string, which HashFromSignatureMethod
        // maps to SHA256 like any unrecognised URI.
        var hashAlg = HashFromSignatureMethod(xml.SignedInfo?.SignatureMethod ?? "");

        // SigningTime is searched across the whole document, not just inside the verified
        // Signature. Absent or unparsable text yields null.
        var xadesSigningTime = TryExtractSigningTime(doc);

        // Both the digest flag and the signature flag take the single CheckSignature result,
        // because SignedXml checks the references and the signature value in one call.
        var info = new SignerValidationInfo(
            SignerCertificate: cert,
            DigestAlgorithm: hashAlg,
            MessageDigestValid: ok,
            SignatureValid: ok,
            SigningCertificateReferenceValid: true,
            SigningTime: xadesSigningTime,
            Timestamp: null,
            LongTermData: null);

        return new SignatureValidationResult(
            IsValid: ok,
            Status: ok ? ValidationStatus.Valid : ValidationStatus.SignatureInvalid,
            Signers: new[] { info },
            ErrorMessage: null);
    }

    private static X509Certificate2? ExtractCertFromKeyInfo(KeyInfo? keyInfo)
    {
        if (keyInfo is null) return null;
        foreach (var item in keyInfo)
        {
            // The pattern requires a non-empty certificate collection. Empty X509Data clauses are
            // skipped and the search moves on to the next KeyInfo clause.
            if (item is KeyInfoX509Data x509 && x509.Certificates is { Count: > 0 } certs)
            {
                foreach (var c in certs)
                {
                    if (c is X509Certificate2 cert)
                    {
                        return cert;
                    }
                }
            }
        }

        return null;
    }

    private static DateTimeOffset? TryExtractSigningTime(XmlDocument doc)
    {
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
        // SigningTime lives in the XAdES namespace, so the XPath uses the registered prefix.
        var node = doc.SelectSingleNode("//xades:SigningTime", ns);
        var text = node?.InnerText;
        // TryParse without a format provider uses the current culture. Empty text and rejected
        // text both give null rather than an error.
        return text is not null && text.Length > 0 && DateTimeOffset.TryParse(text, out var t) ? t : null;
    }

    /// <summary>
    /// Only the three RSA-SHA2 method URIs are mapped. Every other string, including the empty
    /// string, is reported as SHA256.
    /// </summary>
    internal static HashAlgorithmName HashFromSignatureMethod(string signatureMethod) =>
        signatureMethod switch
        {
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" => HashAlgorithmName.SHA256,
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384" => HashAlgorithmName.SHA384,
            "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };

    // ----- Custom SignedXml override to resolve <xades:SignedProperties Id="…"> -----

    private sealed class XadesAwareSignedXml : SignedXml
    {
        public XadesAwareSignedXml(XmlDocument document) : base(document) { }

        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            // First: standard generic resolution (handles <Reference URI="#…"> over normal Id/wsu:Id).
            var hit = base.GetIdElement(document, idValue);
            // A match from the base lookup always wins. The SignedProperties search runs only when
            // that lookup finds nothing.
            if (hit is not null) return hit;

            // Fallback: search for a <xades:SignedProperties Id="…"> matching the reference.
            if (document is null) return null;

            // Compares the Id attribute exactly and returns the first matching SignedProperties in
            // document order.
            var nodes = document.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
            foreach (XmlNode node in nodes)
            {
                if (node is XmlElement el && el.HasAttribute("Id") && el.GetAttribute("Id") == idValue)
                {
                    return el;
                }
            }

            return null;
        }
    }
}
