/*
 * Exercises PAdES signing and verification on a small one-page PDF built by PdfComposer. The
 * private Sign helper runs PadesSigner over a read-only stream of the input with
 * TestCertificates.Signer. Each test passes the signed bytes to PadesVerifier and checks the
 * verdict: level, revision count, field names, the timestamp, and the status for tampered,
 * malformed and unsigned input. Tests that tamper edit a freshly signed array and never the shared
 * Unsigned bytes.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ZalviRel.Abstractions;
using ZalviRel.Pades;
using ZalviRel.Tests.Timestamping;
using ZalviRel.Timestamping;
using ZalviRel.Validation;

namespace ZalviRel.Tests.Pades;

public class PadesTests
{
    /// <summary>
    /// Composed once and shared by all tests; Sign reads it through a read-only stream, so signing
    /// never alters it.
    /// </summary>
    private static readonly byte[] Unsigned = PdfComposer.ComposeFromText("Sözleşme", "Tutar: 3 × 40\n\nİmza yeri");

    /// <summary>
    /// Returns the input plus the signer's incremental update; when options is null it signs with
    /// default PadesSignerOptions.
    /// </summary>
    private static byte[] Sign(byte[] pdf, PadesSignerOptions? options = null)
    {
        using var input = new MemoryStream(pdf, writable: false);
        using var output = new MemoryStream();
        new PadesSigner(options ?? new PadesSignerOptions())
            .Sign(input, output, new X509CertificateSigner(TestCertificates.Signer));
        return output.ToArray();
    }

    [Fact]
    public void Composed_a4_pdf_reads_back_with_symbols_turkish_letters_and_blank_lines()
    {
        var pdf = PdfComposer.ComposeFromText("Ölçüm × ° ≈", "3 × 4 m, 20 °C ≈ 293 K\n\nğüş İĞÜŞ ıi\r\nson satır");

        using var document = PdfDocument.Open(pdf);
        var page = Assert.Single(document.GetPages());
        // 595 by 842 points is the A4 page size in PDF user units.
        Assert.Equal((595d, 842d), (page.Width, page.Height));
        // A blank line is kept as a line holding a no-break space.
        Assert.Equal(["Ölçüm × ° ≈", "3 × 4 m, 20 °C ≈ 293 K", "\u00A0", "ğüş İĞÜŞ ıi", "son satır"],
            ContentOrderTextExtractor.GetText(page).Split('\n'));
    }

    [Fact]
    public void Bb_signature_is_valid_and_covers_the_whole_document()
    {
        var signed = Sign(Unsigned, new PadesSignerOptions { Reason = "Onay İmzası", Location = "Ankara" });

        var result = new PadesVerifier().Verify(signed);

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(("PAdES-B-B", true), (result.Level, result.LastRevisionCoveredBySignature));
        var signature = Assert.Single(result.Signatures);
        Assert.Equal(("ZalviRelSignature", "ETSI.CAdES.detached", true),
            (signature.FieldName, signature.SubFilter, signature.CoversWholeDocument));
        Assert.Equal(("Onay İmzası", "Ankara"), (signature.Reason, signature.Location));
        Assert.NotNull(signature.SignatureDate);
    }

    [Fact]
    public void Signing_again_adds_a_valid_second_signature_under_a_free_name()
    {
        // Signing the already signed output gives two signatures. The first field name is already
        // taken, so the second signature must get a new one.
        var result = new PadesVerifier().Verify(Sign(Sign(Unsigned)));

        Assert.True(result.IsValid, result.ErrorMessage);
        // The original file and one incremental update per signature.
        Assert.Equal(3, result.TotalRevisions);
        // The first signature stops at revision 2. The update appended by the second signature
        // means the first no longer covers the whole document, yet it stays valid.
        Assert.Collection(result.Signatures,
            first => Assert.Equal(("ZalviRelSignature", 2, false, true),
                (first.FieldName, first.Revision, first.CoversWholeDocument, first.IsValid)),
            second => Assert.Equal(("ZalviRelSignature2", 3, true, true),
                (second.FieldName, second.Revision, second.CoversWholeDocument, second.IsValid)));
    }

    [Fact]
    public void Bt_signature_carries_a_valid_signature_timestamp()
    {
        // The signer asks this client for a signature timestamp, which lifts the level from B-B to
        // B-T; the client is disposed when the test ends.
        using var tsa = new HttpTimestampClient(new TimestampClientOptions(TrustServicesStandIn.Server.TsaUrl));

        var result = new PadesVerifier().Verify(Sign(Unsigned, new PadesSignerOptions { TimestampClient = tsa }));

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal("PAdES-B-T", result.Level);
        var timestamp = Assert.Single(Assert.Single(result.Signatures).Cms!.Signers).Timestamp;
        Assert.True(timestamp is { MessageImprintValid: true, TsaSignatureValid: true });
        Assert.Equal(TrustServicesStandIn.Pki.Tsa.Thumbprint, timestamp.TsaCertificate?.Thumbprint);
    }

    [Fact]
    public void Changed_byte_inside_the_signed_range_invalidates_the_signature()
    {
        var signed = Sign(Unsigned);
        // A digit of the document's creation date, in the first signed range.
        signed[signed.AsSpan().IndexOf("(D:"u8) + 3]++;

        // Only one signed byte changed and the file still parses, so the expected status is
        // ContentMismatch rather than Malformed.
        var result = new PadesVerifier().Verify(signed);

        Assert.False(result.IsValid);
        Assert.Equal(ValidationStatus.ContentMismatch, result.Status);
    }

    [Fact]
    public void Unsigned_entry_after_the_contents_value_inside_the_byte_range_gap_is_malformed()
    {
        var signed = Sign(Unsigned);
        // The placeholder's last zero padding becomes a further entry: /Contents <...00>/Note(unsigned)/X<<>>
        var extra = ">/Note(unsigned)/X<<>"u8;
        // The overwrite keeps the file length unchanged, so the ByteRange offsets still line up
        // and only the contents of the gap differ.
        int contentsAt = signed.AsSpan().IndexOf("/Contents <"u8);
        // The search starts at the /Contents key. The hex string holds only hex digits, so the
        // first '>' after it is its closing bracket; adding contentsAt turns the slice index back
        // into a file offset.
        int closing = signed.AsSpan(contentsAt).IndexOf((byte)'>') + contentsAt;
        // The 21 bytes of extra end just before that bracket and overwrite the last 21 padding
        // digits; the original '>' then closes the inner dictionary.
        extra.CopyTo(signed.AsSpan(closing - extra.Length));

        var result = new PadesVerifier().Verify(signed);

        Assert.Equal(ValidationStatus.Malformed, result.Status);
    }

    [Fact]
    public void Bytes_that_are_not_a_pdf_and_an_unsigned_pdf_are_malformed_with_a_reason()
    {
        var notPdf = new PadesVerifier().Verify(Encoding.UTF8.GetBytes("plain text, not a PDF"));
        var unsigned = new PadesVerifier().Verify(Unsigned);

        Assert.Equal(ValidationStatus.Malformed, notPdf.Status);
        // Bytes that cannot be parsed report the parser failure under this prefix. A PDF that
        // parses but has no signature field is also Malformed.
        Assert.StartsWith("Cannot parse PDF: ", notPdf.ErrorMessage);
        Assert.Equal(ValidationStatus.Malformed, unsigned.Status);
        Assert.Contains("no signature field", unsigned.ErrorMessage);
    }
}
