using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.Kernel.Pdf;
using iText.Signatures;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using ZalviRel.Cades;
using ZalviRel.Validation;

namespace ZalviRel.Pades;

/// <summary>
/// Verifies the signatures and document timestamps inside a PDF.
///
/// iText provides the field tree, the revisions and the signature dictionaries via
/// <see cref="SignatureUtil"/>. Reading the /Contents value and reassembling the
/// ByteRange payload is done by hand against the parsed <see cref="PdfDictionary"/>.
/// </summary>
public sealed class PadesVerifier
{
    /// <summary>
    /// Never throws: empty input and any parse failure both come back as a Malformed result, so
    /// callers only need to inspect the returned verdict.
    /// </summary>
    public PadesValidationResult Verify(byte[] pdf)
    {
        if (pdf is null || pdf.Length == 0)
        {
            return PadesValidationResult.Malformed("Input is empty.");
        }

        // Any exception from iText while opening or walking the document is turned into a
        // Malformed result carrying the exception message.
        try
        {
            return VerifyCore(pdf);
        }
        catch (Exception ex)
        {
            return PadesValidationResult.Malformed($"Cannot parse PDF: {ex.Message}");
        }
    }

    private static PadesValidationResult VerifyCore(byte[] pdf)
    {
        // The stream is read-only over the caller's buffer; the same array is later sliced by
        // hand, so offsets from /ByteRange refer to exactly these bytes.
        using var reader = new PdfReader(new MemoryStream(pdf, writable: false));

        // Read the document even when its owner-password permissions would forbid it.
        reader.SetUnethicalReading(true);

        using var pdfDoc = new PdfDocument(reader);
        var sigUtil = new SignatureUtil(pdfDoc);

        IList<string> fieldNames = sigUtil.GetSignatureNames();
        if (fieldNames.Count == 0)
        {
            return PadesValidationResult.Malformed(
                "The PDF carries no signature field — it is not a signed (PAdES) document.");
        }

        // Reported as-is so a caller can compare each signature's revision against the total and
        // see which ones were followed by incremental updates.
        int totalRevisions = sigUtil.GetTotalRevisions();

        var signatures = new List<PadesSignatureInfo>();
        var timestamps = new List<PadesDocumentTimestampInfo>();

        foreach (string name in fieldNames)
        {
            PdfDictionary sigDict = sigUtil.GetSignatureDictionary(name);
            string? subFilter = sigDict.GetAsName(PdfName.SubFilter)?.GetValue();
            int revision = sigUtil.GetRevision(name);
            bool covers = sigUtil.SignatureCoversWholeDocument(name);

            // A structural error leaves both byte arrays null, which is why the null-forgiving
            // uses below sit only on the success branches.
            var (signedBytes, cmsBytes, structuralError) = ExtractSignedRangeAndCms(pdf, sigDict);
            bool byteRangeOk = structuralError is null;

            // Document timestamps are routed away before CMS verification; their /Contents holds a
            // TimeStampToken, not an approval signature.
            if (IsDocumentTimestamp(subFilter))
            {
                timestamps.Add(byteRangeOk
                    ? VerifyDocumentTimestamp(name, revision, covers, signedBytes!, cmsBytes!)
                    : new PadesDocumentTimestampInfo(name, revision, covers, false, null, structuralError));
                continue;
            }

            if (!byteRangeOk)
            {
                signatures.Add(new PadesSignatureInfo(
                    name, subFilter, revision, covers, false, 0, null, null, null, null,
                    null, structuralError));
                continue;
            }

            SignatureValidationResult cms;
            try
            {
                // The signed range is passed as detached content, so the CMS digest is checked
                // against the rebuilt bytes rather than anything inside the blob.
                cms = new CadesVerifier().Verify(cmsBytes!, signedBytes);
            }
            catch (Exception ex)
            {
                cms = SignatureValidationResult.Malformed($"Embedded CMS could not be verified: {ex.Message}");
            }

            signatures.Add(new PadesSignatureInfo(
                name,
                subFilter,
                revision,
                covers,
                ByteRangeConsistent: true,
                SignedByteCount: signedBytes!.Length,
                SignatureDate: TryParsePdfDate(sigDict.GetAsString(PdfName.M)?.ToUnicodeString()),
                Reason: sigDict.GetAsString(PdfName.Reason)?.ToUnicodeString().NullIfBlank(),
                Location: sigDict.GetAsString(PdfName.Location)?.ToUnicodeString().NullIfBlank(),
                SignerName: sigDict.GetAsString(PdfName.Name)?.ToUnicodeString().NullIfBlank(),
                Cms: cms));
        }

        PadesDssInfo? dss = ReadDss(pdfDoc);
        string level = DetectLevel(signatures, timestamps, dss);

        // Checked over every field, timestamps included, so a trailing document timestamp counts
        // as covering the document.
        bool anyCoversDocument = fieldNames.Any(sigUtil.SignatureCoversWholeDocument);

        // A file holding only document timestamps is never valid, even when every timestamp checks
        // out; the note below explains why.
        bool valid = signatures.Count > 0
            && signatures.All(s => s.IsValid)
            && timestamps.All(t => t.IsValid);

        string? note = signatures.Count == 0
            ? "The PDF contains only document timestamps, no approval signature."
            : null;

        return new PadesValidationResult(
            valid,
            WorstStatus(signatures, timestamps),
            level,
            signatures,
            timestamps,
            dss,
            totalRevisions,
            anyCoversDocument,
            note);
    }

    // ------------------------------------------------------------------
    // ByteRange / /Contents extraction
    // ------------------------------------------------------------------

    /// <summary>
    /// Rebuilds the exact byte sequence the signer hashed, and the CMS blob it claims.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>/ByteRange</b> is [0 a b c]: the signer hashed file[0,a) ++ file[b,b+c). The result
    /// is that prefix and suffix concatenated, with nothing in between.
    /// </para>
    /// <para>
    /// Two strictness checks are kept deliberately, even though some tools emit sloppier
    /// ranges: the first segment must start at offset 0 (otherwise the file has an
    /// unsigned head that nobody hashed), and the gap between the segments must contain
    /// nothing but whitespace around a <c>&lt;hex&gt;</c> or <c>(literal)</c> /Contents
    /// value. Anything else is returned as a structural error.
    /// </para>
    /// <para>
    /// <b>/Contents</b> is a fixed-size placeholder, zero-padded to its declared width.
    /// The CMS blob is the DER structure at its front; the trailing zeros are NOT part of
    /// it. So the DER object's exact length is computed from its header and cut there.
    /// </para>
    /// </remarks>
    private static (byte[]? signedBytes, byte[]? cmsBytes, string? error) ExtractSignedRangeAndCms(
        byte[] pdf, PdfDictionary sigDict)
    {
        PdfArray? byteRange = sigDict.GetAsArray(PdfName.ByteRange);
        if (byteRange is null)
        {
            return (null, null, "Signature dictionary has no /ByteRange.");
        }

        long[] range;
        try
        {
            range = byteRange.ToLongArray();
        }
        catch (Exception ex)
        {
            return (null, null, $"/ByteRange is not a numeric array: {ex.Message}");
        }

        if (range.Length != 4)
        {
            // An odd-length array also lands here; for example five entries report two segments.
            return (null, null, $"/ByteRange must select exactly two segments; found {range.Length / 2}.");
        }

        // A non-zero start would leave the file head outside the hash, so it is rejected rather
        // than tolerated.
        if (range[0] != 0)
        {
            return (null, null, "/ByteRange does not start at offset 0 — the file prefix is unsigned.");
        }

        for (int i = 0; i < range.Length; i += 2)
        {
            // Each offset and length must be non-negative and end inside the file; e.g. [0 100 150
            // 60] needs a file of at least 210 bytes.
            if (range[i] < 0 || range[i + 1] < 0 || range[i] + range[i + 1] > pdf.Length)
            {
                return (null, null, "/ByteRange points outside the file.");
            }
        }

        long gapStart = range[0] + range[1];
        long gapEnd = range[2];

        // Equal values mean an empty gap, which passes here and is then rejected by the gap check
        // because no /Contents value fits.
        if (gapEnd < gapStart)
        {
            return (null, null, "/ByteRange segments overlap or are out of order.");
        }

        PdfString? contents = sigDict.GetAsString(PdfName.Contents);
        if (contents is null)
        {
            return (null, null, "Signature dictionary has no /Contents.");
        }

        // Runs before the CMS is trimmed so that bytes hidden in an unsigned gap fail the
        // signature regardless of whether the CMS parses.
        string? gapError = ValidateGapHoldsOnlyContents(pdf, gapStart, gapEnd, contents.GetValueBytes());
        if (gapError is not null)
        {
            return (null, null, gapError);
        }

        byte[] cms;
        try
        {
            cms = TrimCmsPadding(contents.GetValueBytes());
        }
        catch (Exception ex)
        {
            return (null, null, ex.Message);
        }

        // For [0 100 150 60] this yields 160 bytes: file[0,100) followed by file[150,210).
        var signed = new byte[range[1] + range[3]];
        Array.Copy(pdf, range[0], signed, 0, range[1]);
        Array.Copy(pdf, range[2], signed, range[1], range[3]);

        return (signed, cms, null);
    }

    /// <summary>
    /// Between /ByteRange segment 1 and segment 2 there may be only whitespace and the
    /// /Contents value <paramref name="contents"/>. Returns an error message, or null when the gap is clean.
    /// </summary>
    /// <remarks>
    /// Whitespace at either end of the gap is insignificant to PDF but lies outside the
    /// hashed region, so it is trimmed before the remaining bytes are required to begin
    /// and end like a single <c>&lt;hex&gt;</c> or (literal) value.
    /// </remarks>
    private static string? ValidateGapHoldsOnlyContents(byte[] pdf, long gapStart, long gapEnd, byte[] contents)
    {
        long start = gapStart;
        // The gap is half-open, so the last byte inside it is gapEnd - 1.
        long end = gapEnd - 1;

        while (start <= end && IsPdfWhitespace(pdf[start]))
        {
            start++;
        }

        while (end >= start && IsPdfWhitespace(pdf[end]))
        {
            end--;
        }

        if (start > end)
        {
            return "/ByteRange skips a region that does not contain the /Contents value.";
        }

        byte first = pdf[start];
        byte last = pdf[end];
        // A <hex> value must hold the parsed /Contents value's digits and only whitespace besides;
        // of a (literal) value only the first and last non-whitespace bytes are inspected.
        string digits = first == (byte)'<' && last == (byte)'>'
            ? string.Concat(System.Text.Encoding.ASCII.GetString(pdf, (int)start + 1, (int)(end - start - 1)).Where(c => !IsPdfWhitespace((byte)c)))
            : string.Empty;
        bool looksLikeContents = (first == (byte)'<' && last == (byte)'>'
                                  && string.Equals(digits.Length % 2 == 0 ? digits : digits + "0", Convert.ToHexString(contents), StringComparison.OrdinalIgnoreCase))
                              || (first == (byte)'(' && last == (byte)')');

        if (!looksLikeContents)
        {
            return "/ByteRange skips more than the /Contents value — the file holds bytes "
                 + "that are neither signed nor part of the signature placeholder.";
        }

        return null;
    }

    private static bool IsPdfWhitespace(byte b) =>
        b is 0x00 or 0x09 or 0x0A or 0x0C or 0x0D or 0x20;

    /// <summary>
    /// Returns the CMS DER blob at the front of a zero-padded /Contents placeholder,
    /// i.e. the bytes from the leading tag through the end of the DER structure.
    /// </summary>
    private static byte[] TrimCmsPadding(byte[] padded)
    {
        if (padded.Length < 2 || padded[0] != 0x30)
        {
            throw new InvalidOperationException("Embedded /Contents is not a DER SEQUENCE (not a CMS signature).");
        }

        int headerLength;
        long contentLength;
        // Short form (high bit clear) stores the length directly, e.g. 0x30 0x45 means a 2-byte
        // header and 69 content bytes.
        int b = padded[1];
        if ((b & 0x80) == 0)
        {
            headerLength = 2;
            contentLength = b;
        }
        else
        {
            // Long form: the low seven bits count the length bytes that follow; 0x82 0x1A 0x2B
            // means a 4-byte header and 0x1A2B = 6699 content bytes.
            int lenBytes = b & 0x7F;
            // Zero length bytes would be indefinite length, which has no fixed end to cut at; more
            // than four could overflow the accumulated length.
            if (lenBytes == 0 || lenBytes > 4 || padded.Length < 2 + lenBytes)
            {
                throw new InvalidOperationException("Embedded /Contents has a malformed DER length.");
            }

            headerLength = 2 + lenBytes;
            contentLength = 0;
            for (int i = 0; i < lenBytes; i++)
            {
                contentLength = (contentLength << 8) | padded[2 + i];
            }
        }

        long total = headerLength + contentLength;
        // A declared length past the placeholder means the value was truncated, so no partial blob
        // is returned.
        if (total > padded.Length)
        {
            throw new InvalidOperationException("Embedded /Contents declares more bytes than the placeholder holds.");
        }

        var trimmed = new byte[total];
        Array.Copy(padded, trimmed, total);
        return trimmed;
    }

    // ------------------------------------------------------------------
    // Document timestamps
    // ------------------------------------------------------------------

    private static bool IsDocumentTimestamp(string? subFilter) =>
        string.Equals(subFilter, "ETSI.RFC3161", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A document-timestamp /Contents value is an RFC 3161 TimeStampToken rather than an
    /// approval signature: its message imprint is compared with the hash of the signed
    /// range and the token is validated against the TSA certificate it carries.
    /// </summary>
    private static PadesDocumentTimestampInfo VerifyDocumentTimestamp(
        string name, int revision, bool covers, byte[] signedBytes, byte[] tokenDer)
    {
        try
        {
            var wrapper = new CmsSignedData(tokenDer);
            var token = new TimeStampToken(wrapper);
            TimeStampTokenInfo info = token.TimeStampInfo;

            // An unknown imprint algorithm is reported as an error on the timestamp instead of
            // guessing a hash.
            HashAlgorithmName? hashName = HashNameFromOid(info.HashAlgorithm.Algorithm.Id);
            if (hashName is null)
            {
                return new PadesDocumentTimestampInfo(name, revision, covers, true, null,
                    $"Unsupported timestamp imprint algorithm OID {info.HashAlgorithm.Algorithm.Id}.");
            }

            using HashAlgorithm hasher = CreateHasher(hashName.Value);
            // Constant-time comparison of the token's imprint with the hash of the same bytes the
            // ByteRange selects.
            bool imprintOk = CryptographicOperations.FixedTimeEquals(
                info.GetMessageImprintDigest(), hasher.ComputeHash(signedBytes));

            X509Certificate2? tsaCert = null;
            bool certValid = false;
            try
            {
                // The TSA certificate is looked up among the certificates embedded in the token; a
                // token without a matching one leaves certValid false.
                var candidates = token.GetCertificates().EnumerateMatches(token.SignerID);
                if (candidates.FirstOrDefault() is { } bcCert)
                {
                    tsaCert = new X509Certificate2(bcCert.GetEncoded());
                    // Validate throws on a bad signature or unsuitable certificate, so reaching
                    // the next line means the token verified against this certificate.
                    token.Validate(bcCert);
                    certValid = true;
                }
            }
            catch
            {
                certValid = false;
            }

            // The generation time is treated as UTC and its Kind is forced before wrapping it in
            // an offset.
            var genTime = new DateTimeOffset(DateTime.SpecifyKind(info.GenTime, DateTimeKind.Utc));

            return new PadesDocumentTimestampInfo(
                name, revision, covers, true,
                new TimestampValidationInfo(genTime, hashName.Value, imprintOk, certValid, tsaCert, info.Policy));
        }
        catch (Exception ex)
        {
            return new PadesDocumentTimestampInfo(name, revision, covers, true, null,
                $"Document timestamp token could not be read: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------
    // DSS — what LT / LTA actually mean
    // ------------------------------------------------------------------

    private static PadesDssInfo? ReadDss(PdfDocument pdfDoc)
    {
        PdfDictionary? dss = pdfDoc.GetCatalog().GetPdfObject()
            .GetAsDictionary(new PdfName("DSS"));
        if (dss is null)
        {
            return null;
        }

        PdfDictionary? vri = dss.GetAsDictionary(new PdfName("VRI"));
        // VRI keys are sorted ordinally so the reported list is stable across runs regardless of
        // dictionary order.
        var entries = vri is null
            ? Array.Empty<string>()
            : vri.KeySet().Select(k => k.GetValue()).OrderBy(k => k, StringComparer.Ordinal).ToArray();

        return new PadesDssInfo(
            dss.GetAsArray(new PdfName("Certs"))?.Size() ?? 0,
            dss.GetAsArray(new PdfName("CRLs"))?.Size() ?? 0,
            dss.GetAsArray(new PdfName("OCSPs"))?.Size() ?? 0,
            entries);
    }

    /// <summary>
    /// The reported level is derived from the document's contents, never declared.
    /// </summary>
    private static string DetectLevel(
        IReadOnlyList<PadesSignatureInfo> signatures,
        IReadOnlyList<PadesDocumentTimestampInfo> timestamps,
        PadesDssInfo? dss)
    {
        bool anyTimestampToken = signatures.Any(s => s.Cms?.Signers.Any(x => x.Timestamp is not null) == true);

        // Checked in descending order: an embedded signature timestamp gives T, with a DSS LT,
        // and with a document timestamp besides LTA.
        if (timestamps.Count > 0 && dss is not null && anyTimestampToken)
        {
            return "PAdES-B-LTA";
        }

        if (dss is not null && anyTimestampToken)
        {
            return "PAdES-B-LT";
        }

        return anyTimestampToken ? "PAdES-B-T" : "PAdES-B-B";
    }

    private static ValidationStatus WorstStatus(
        IReadOnlyList<PadesSignatureInfo> signatures,
        IReadOnlyList<PadesDocumentTimestampInfo> timestamps)
    {
        foreach (PadesSignatureInfo s in signatures)
        {
            // A signature without a CMS result is one whose ByteRange failed, which ranks as
            // Malformed ahead of everything else.
            if (s.Cms is null || !s.ByteRangeConsistent)
            {
                return ValidationStatus.Malformed;
            }

            // The first non-valid signature decides the status; later signatures and timestamps
            // are not compared against it.
            if (s.Cms.Status != ValidationStatus.Valid)
            {
                return s.Cms.Status;
            }
        }

        if (!timestamps.All(t => t.IsValid))
        {
            return ValidationStatus.Invalid;
        }

        return ValidationStatus.Valid;
    }

    private static HashAlgorithm CreateHasher(HashAlgorithmName name)
    {
        if (name == HashAlgorithmName.SHA512)
        {
            return SHA512.Create();
        }

        if (name == HashAlgorithmName.SHA384)
        {
            return SHA384.Create();
        }

        if (name == HashAlgorithmName.SHA1)
        {
            return SHA1.Create();
        }

        // SHA-256 is the fallback, but callers only reach it with a name from HashNameFromOid.
        return SHA256.Create();
    }

    private static HashAlgorithmName? HashNameFromOid(string oid) => oid switch
    {
        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        _ => null,
    };

    /// <summary>
    /// PDF dates are <c>D:YYYYMMDDHHmmSS</c> with an optional <c>+HH'mm'</c> /
    /// <c>-HH'mm'</c> / <c>Z</c> offset and any suffix may be omitted. Returns null rather
    /// than throwing — a malformed /M must not fail the whole verification.
    /// </summary>
    internal static DateTimeOffset? TryParsePdfDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string s = value.Trim();
        if (s.StartsWith("D:", StringComparison.Ordinal))
        {
            s = s[2..];
        }

        // Year is mandatory; month/day/time default to January 1st midnight.
        if (s.Length < 4 || !int.TryParse(s.AsSpan(0, 4), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int year))
        {
            return null;
        }

        static int Part(string t, int offset, int fallback)
        {
            if (t.Length < offset + 2)
            {
                return fallback;
            }

            return int.TryParse(t.AsSpan(offset, 2), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        int month = Part(s, 4, 1);
        int day = Part(s, 6, 1);
        int hour = Part(s, 8, 0);
        int minute = Part(s, 10, 0);
        int second = Part(s, 12, 0);

        TimeSpan offset = TimeSpan.Zero;
        // An offset sign at position 14 needs all six date and time pairs present; a shorter
        // string is read as UTC.
        if (s.Length >= 15 && (s[14] == '+' || s[14] == '-'))
        {
            int sign = s[14] == '-' ? -1 : 1;
            int offHour = Part(s, 15, 0);
            // Offset minutes sit after the apostrophe, e.g. "+05'30'" puts "30" at positions 18
            // and 19.
            int offMinute = s.Length >= 20 && int.TryParse(s.AsSpan(18, 2),
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int m)
                    ? m
                    : 0;

            // An out-of-range offset is dropped and the time is kept as UTC instead of rejecting
            // the whole date.
            if (offHour <= 14 && offMinute < 60)
            {
                offset = new TimeSpan(sign * offHour, sign * offMinute, 0);
            }
        }

        try
        {
            // Impossible components such as month 13 or February 30 throw here and become null.
            return new DateTimeOffset(year, month, day, hour, minute, second, offset);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

internal static class PadesVerifierStringExtensions
{
    public static string? NullIfBlank(this string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}
