using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using iText.Kernel.Pdf;
using iText.Signatures;

namespace ZalviRel.Pades;

/// <summary>
/// Picks a PDF signature-field name that does not already carry a signature,
/// so "add a new signature" adds another widget instead of replacing an
/// existing one.
/// </summary>
internal static class SignatureFieldNaming
{
    /// <summary>Upper bound for numbered candidates before falling back to a GUID suffix.</summary>
    private const int MaxAttempts = 1000;

    /// <param name="pdf">The document as written so far.</param>
    /// <param name="requested">The caller's <see cref="PadesSignerOptions.FieldName"/> base.</param>
    /// <returns><paramref name="requested"/> when it is free, otherwise the first free <c>base2</c>, <c>base3</c>, ….</returns>
    public static string ResolveFree(byte[] pdf, string requested)
    {
        try
        {
            using var reader = new PdfReader(new MemoryStream(pdf, writable: false));
            using var doc = new PdfDocument(reader);
            return Resolve(SignedNames(doc), requested);
        }
        catch (Exception ex) when (ex is not ArgumentNullException)
        {
            // Unreadable as a PDF: renaming cannot help.
            return requested;
        }
    }

    /// <summary>
    /// Overload for the incremental path, which hands over a stream rather than
    /// byte arrays. Reads from wherever the stream is positioned and leaves it
    /// where it found it.
    /// </summary>
    public static string ResolveFree(Stream pdf, string requested)
    {
        // Without seeking the reader cannot reach the cross-reference table, and the position
        // could not be restored afterwards.
        if (!pdf.CanSeek)
        {
            return requested;
        }

        long start = pdf.Position;
        try
        {
            var reader = new PdfReader(pdf);
            // The caller owns the stream, so disposing the document must not close it.
            reader.SetCloseStream(false);
            using var doc = new PdfDocument(reader);
            return Resolve(SignedNames(doc), requested);
        }
        catch (Exception ex) when (ex is not ArgumentNullException)
        {
            return requested;
        }
        finally
        {
            // Runs on success and failure alike, so the caller can keep reading or writing from
            // the same position.
            pdf.Position = start;
        }
    }

    /// <summary>
    /// Ordinal comparison, so "sig" and "Sig" count as different names.
    /// </summary>
    private static HashSet<string> SignedNames(PdfDocument doc) =>
        new HashSet<string>(new SignatureUtil(doc).GetSignatureNames(), StringComparer.Ordinal);

    private static string Resolve(HashSet<string> taken, string requested)
    {
        if (!taken.Contains(requested))
        {
            return requested;
        }

        // Numbering starts at 2 because the bare name is the first; with "Sig" taken, "Sig2"
        // through "Sig999" are tried.
        for (int i = 2; i < MaxAttempts; i++)
        {
            string candidate = requested + i.ToString(CultureInfo.InvariantCulture);
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        // Past the numbered range, eight hex characters of a fresh GUID make a collision with an
        // existing name unlikely, though this candidate is not checked against the taken set.
        return requested + Guid.NewGuid().ToString("N")[..8];
    }
}
