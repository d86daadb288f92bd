/*
 * Tests the XAdES signer in its enveloped, enveloping and detached forms, and XadesVerifier on
 * signed and non-XML input. CheckSignatureOnly checks the signature value and its references with
 * SignedXml directly, leaving out certificate chain trust. XadesPropertiesSignedXml lets those
 * references resolve elements by their Id attribute.
 */
using System.Text;
using System.Xml;
using ZalviRel.Abstractions;
using ZalviRel.Validation;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Core;

public class XadesTests
{
    private static readonly byte[] Xml = Encoding.UTF8.GetBytes("<invoice id=\"7\"><total>12.50</total></invoice>");

    /// <summary>
    /// A new X509CertificateSigner is built on every read, over the same test certificate.
    /// </summary>
    private static ISigner Signer => new X509CertificateSigner(TestCertificates.Signer);

    [Fact]
    public void Enveloped_signature_is_found_with_its_signed_properties()
    {
        var signed = new XadesSigner().Sign(Xml, Signer);

        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(signed));
        // Enveloped means the signature goes inside the existing document, so the root element is
        // still invoice.
        Assert.Equal("invoice", doc.DocumentElement!.LocalName);
        var result = new XadesVerifier().Verify(signed);
        var info = Assert.Single(result.Signers);
        Assert.Equal(TestCertificates.Signer.Thumbprint, info.SignerCertificate.Thumbprint);
        // A signing time is reported only if the SignedProperties were written and read back.
        Assert.NotNull(info.SigningTime);
        // The chain check uses the machine's trust, and this self-signed root is not trusted.
        Assert.False(result.IsValid);
    }

    [Fact]
    public void Enveloping_and_detached_signatures_cover_their_content()
    {
        var enveloping = new XadesSigner().SignEnveloping(Encoding.UTF8.GetBytes("plain text"), Signer);
        Assert.Single(new XadesVerifier().Verify(enveloping).Signers);
        // The verifier finds one signer, but trust fails on the chain, so the signature itself is
        // checked separately here.
        Assert.True(CheckSignatureOnly(enveloping));

        var detached = new XadesSigner().SignDetached(Xml, "invoice.xml", Signer);
        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(detached));
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        var digest = doc.SelectSingleNode("//ds:Reference[@URI='invoice.xml']/ds:DigestValue", ns)!.InnerText;
        // The reference digest equals a plain SHA-256 of the input bytes, so the detached
        // reference uses no transform that would change the bytes before hashing.
        Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(Xml)), digest);
    }

    [Fact]
    public void Signature_value_checks_out_and_breaks_on_tampering()
    {
        var signed = new XadesSigner().Sign(Xml, Signer);
        Assert.True(CheckSignatureOnly(signed));

        // Changing the signed total changes the enveloped document's digest, so the reference
        // check must fail.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("12.50", "99.50"));
        Assert.False(CheckSignatureOnly(tampered));
    }

    [Fact]
    public void Non_xml_input_is_malformed()
    {
        var result = new XadesVerifier().Verify(Encoding.UTF8.GetBytes("not xml"));
        Assert.Equal(ValidationStatus.Malformed, result.Status);
    }

    private static bool CheckSignatureOnly(byte[] signed)
    {
        // Whitespace must be kept because it is part of the canonicalized bytes, and losing it
        // would change the digests.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(Encoding.UTF8.GetString(signed));
        var xml = new XadesPropertiesSignedXml(doc);
        // The first ds:Signature element in document order is the one checked. The cast throws if
        // none exists.
        xml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0]!);
        // With verifySignatureOnly true, SignedXml checks the signature and references against
        // this certificate's key and skips checking the certificate itself.
        return xml.CheckSignature(TestCertificates.Signer, verifySignatureOnly: true);
    }

    /// <summary>
    /// When the base lookup returns null, any element whose Id attribute equals the value is used.
    /// A Reference to an Id the base lookup does not match, such as the signed properties, still
    /// resolves.
    /// </summary>
    private sealed class XadesPropertiesSignedXml(XmlDocument doc) : System.Security.Cryptography.Xml.SignedXml(doc)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue) =>
            base.GetIdElement(document, idValue)
            ?? document?.SelectSingleNode($"//*[@Id='{idValue}']") as XmlElement;
    }
}
