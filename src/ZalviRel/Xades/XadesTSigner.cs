/*
 * Turns a XAdES-B document into XAdES-T. It hashes the canonical ds:SignatureValue element, sends
 * that imprint to an ITimestampClient, and embeds the returned token. AddTimestampAsync runs the
 * steps in a fixed order: parse the bytes, compute the imprint from the unmodified document, await
 * the token, then add the new elements to that same XmlDocument and serialise it. The imprint must
 * be taken before injection because both steps work on the one document instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ZalviRel.Timestamping;

namespace ZalviRel.Xades;

/// <summary>
/// Adds a signature timestamp to a finished XAdES-B signature and produces XAdES-T bytes.
/// Implements ETSI EN 319 132-1 §5.2.10.1 / ETSI TS 101 903 §7.3.
/// </summary>
/// <remarks>
/// <para>
/// The timestamp imprint is computed over the exclusive canonical form (C14N) of the
/// <c>&lt;ds:SignatureValue&gt;</c> element within the enveloped signature, element tags included.
/// </para>
/// <para>
/// The resulting <c>&lt;xades:SignatureTimeStamp&gt;</c> is injected into a new
/// <c>UnsignedProperties / UnsignedSignatureProperties</c> container appended to the existing
/// <c>&lt;xades:QualifyingProperties&gt;</c> element. The return bytes are the modified
/// document serialised as UTF-8 without a byte order mark.
/// </para>
/// </remarks>
public static class XadesTSigner
{
    /// <summary>
    /// Namespace used both to find QualifyingProperties and to create every new unsigned element,
    /// so the lookup and the output always agree.
    /// </summary>
    private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

    /// <summary>Adds an RFC 3161 timestamp to a XAdES-B signature and returns XAdES-T bytes.</summary>
    /// <param name="xadesBesBytes">
    /// Exact bytes returned by <see cref="XadesSigner.Sign"/>. Must not be null.
    /// </param>
    /// <param name="timestampClient">Client to request the timestamp from.</param>
    /// <param name="imprintHashAlgorithm">
    /// Hash algorithm for the imprint. Defaults to <see cref="HashAlgorithmName.SHA256"/>.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The XAdES-T document as raw XML bytes, ready to persist.</returns>
    public static async Task<byte[]> AddTimestampAsync(
        byte[] xadesBesBytes,
        ITimestampClient timestampClient,
        HashAlgorithmName? imprintHashAlgorithm = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xadesBesBytes);
        ArgumentNullException.ThrowIfNull(timestampClient);

        // A null algorithm falls back to SHA256. The same name goes to the hash and to the
        // timestamp request, so the algorithm declared in the request matches the imprint bytes.
        var imprintHash = imprintHashAlgorithm ?? HashAlgorithmName.SHA256;

        // PreserveWhitespace keeps text nodes exactly as they were. Whitespace is part of the
        // canonical form, so dropping it would change the digests of signed content.
        var doc = LoadDocument(xadesBesBytes);
        var imprint = ComputeSignatureValueImprint(doc, imprintHash);

        // The document is untouched until the token arrives. If the client throws or the token is
        // cancelled, no output bytes are produced.
        var tstBytes = await timestampClient
            .RequestTokenAsync(imprint, imprintHash, cancellationToken)
            .ConfigureAwait(false);

        // Injection comes after the imprint, so the new unsigned elements never feed into the
        // hashed SignatureValue.
        InjectSignatureTimeStamp(doc, tstBytes);
        return SaveDocument(doc);
    }

    // ── Imprint computation ───────────────────────────────────────────────────

    /// <summary>
    /// Canonicalises the <c>&lt;ds:SignatureValue&gt;</c> element and hashes the result.
    /// Public so callers can compute and verify the imprint independently.
    /// </summary>
    public static byte[] ComputeSignatureValueImprint(
        XmlDocument signedXadesDoc,
        HashAlgorithmName imprintHashAlgorithm)
    {
        ArgumentNullException.ThrowIfNull(signedXadesDoc);

        const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
        // Only the first SignatureValue in document order is used. In a document with several
        // signatures, only that one is timestamped.
        var nodes = signedXadesDoc.GetElementsByTagName("SignatureValue", DsNs);
        // A missing element throws InvalidOperationException instead of hashing nothing.
        if (nodes.Count == 0 || nodes[0] is not XmlElement sigValueEl)
        {
            throw new InvalidOperationException(
                "Cannot time-stamp: no <ds:SignatureValue> element found in the XAdES document.");
        }

        var canonicalBytes = CanonicalizeElement(sigValueEl);
        return ComputeHash(canonicalBytes, imprintHashAlgorithm);
    }

    // ── XML injection ─────────────────────────────────────────────────────────

    private static void InjectSignatureTimeStamp(XmlDocument doc, byte[] timestampToken)
    {
        // Only the first QualifyingProperties is used. The new UnsignedProperties is added as its
        // last child, without looking for an existing one.
        var qpNodes = doc.GetElementsByTagName("QualifyingProperties", XadesNamespace);
        if (qpNodes.Count == 0 || qpNodes[0] is not XmlElement qualifyingProperties)
        {
            throw new InvalidOperationException(
                "Cannot time-stamp: no <xades:QualifyingProperties> element found in the XAdES document.");
        }

        // Build: UnsignedProperties → UnsignedSignatureProperties → SignatureTimeStamp
        var unsignedProps = doc.CreateElement("xades", "UnsignedProperties", XadesNamespace);
        var unsignedSigProps = doc.CreateElement("xades", "UnsignedSignatureProperties", XadesNamespace);
        var sigTimeStamp = doc.CreateElement("xades", "SignatureTimeStamp", XadesNamespace);
        // The Id is "xades-ts-" plus the first 8 hex digits of a new GUID in N format, so it
        // differs on every call. For example, a GUID whose N form starts 3f2a91c0 gives
        // xades-ts-3f2a91c0.
        sigTimeStamp.SetAttribute("Id", $"xades-ts-{Guid.NewGuid().ToString("N")[..8]}");

        // CanonicalizationMethod inside SignatureTimeStamp
        var canonMethod = doc.CreateElement("ds", "CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
        // Declares exclusive C14N, the same transform that CanonicalizeElement applies, so a
        // reader can reproduce the imprint input.
        canonMethod.SetAttribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#");
        sigTimeStamp.AppendChild(canonMethod);

        // EncapsulatedTimeStamp: the timestamp token as base64 text
        var encapTs = doc.CreateElement("xades", "EncapsulatedTimeStamp", XadesNamespace);
        // The client's token bytes are stored unchanged as base64 text.
        encapTs.InnerText = Convert.ToBase64String(timestampToken);
        sigTimeStamp.AppendChild(encapTs);

        unsignedSigProps.AppendChild(sigTimeStamp);
        unsignedProps.AppendChild(unsignedSigProps);
        // Children are built bottom-up, and the finished subtree joins the document in this one
        // final append.
        qualifyingProperties.AppendChild(unsignedProps);
    }

    // ── C14N / hash helpers ───────────────────────────────────────────────────

    internal static byte[] CanonicalizeElement(XmlElement element)
    {
        // Isolate the element in a fresh document so exclusive C14N can resolve
        // inherited namespace declarations correctly.
        var isolatedDoc = new XmlDocument { PreserveWhitespace = true };
        // ImportNode copies the element and its descendants into the new document. The caller's
        // document is not changed.
        isolatedDoc.AppendChild(isolatedDoc.ImportNode(element, deep: true));

        var transform = new XmlDsigExcC14NTransform();
        transform.LoadInput(isolatedDoc);
        // Requesting a Stream from the transform yields the canonical octets, which are then
        // copied into a byte array.
        using var output = (Stream)transform.GetOutput(typeof(Stream));
        using var ms = new MemoryStream();
        output.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Only SHA256, SHA384 and SHA512 are accepted, matched on HashAlgorithmName.Name. Any other
    /// name throws NotSupportedException while the imprint is computed, before any timestamp
    /// request is sent.
    /// </summary>
    private static byte[] ComputeHash(byte[] data, HashAlgorithmName hash)
    {
        using HashAlgorithm h = hash.Name switch
        {
            "SHA256" => SHA256.Create(),
            "SHA384" => SHA384.Create(),
            "SHA512" => SHA512.Create(),
            _ => throw new NotSupportedException($"Unsupported imprint hash algorithm: {hash.Name}"),
        };
        return h.ComputeHash(data);
    }

    // ── Document load / save ──────────────────────────────────────────────────

    private static XmlDocument LoadDocument(byte[] xmlBytes)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        using var ms = new MemoryStream(xmlBytes);
        // DTD processing is prohibited, so input containing a DOCTYPE fails with XmlException
        // instead of loading.
        using var reader = XmlReader.Create(ms, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
        });
        doc.Load(reader);
        return doc;
    }

    private static byte[] SaveDocument(XmlDocument doc)
    {
        using var ms = new MemoryStream();
        // The writer is disposed in its own block before ToArray so that all buffered output
        // reaches the stream. The XML declaration is kept.
        using (var writer = XmlWriter.Create(ms, new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            Indent = false,
            OmitXmlDeclaration = false,
        }))
        {
            doc.Save(writer);
        }
        return ms.ToArray();
    }
}
