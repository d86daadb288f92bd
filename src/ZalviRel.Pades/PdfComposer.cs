using iText.IO.Font;
using iText.IO.Font.Constants;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace ZalviRel.Pades;

/// <summary>
/// Builds a minimal, well-formed A4 PDF from plain text: an optional title followed by
/// one paragraph per line.
///
/// Special characters (×, °, ≈) need a Unicode TrueType font. The first one found on
/// the machine, starting with the configured path and then walking the usual
/// Windows/Linux/macOS locations, is used with Identity-H encoding; only if none is
/// usable does it fall back to Helvetica.
/// </summary>
public static class PdfComposer
{
    // Serialises document creation across concurrent callers.
    private static readonly object ComposeLock = new();

    public static byte[] ComposeFromText(string title, string body, string? fontPath = null)
    {
        ArgumentNullException.ThrowIfNull(body);

        // The lock covers the whole build, including font resolution, so only one document is
        // composed at a time.
        lock (ComposeLock)
        {
            using var ms = new MemoryStream();

            var writer = new PdfWriter(ms);
            // The memory stream must stay open after the PDF is closed, because its bytes are read
            // only once the using block ends.
            writer.SetCloseStream(false);

            // Disposing the document and PdfDocument writes the trailer; ms.ToArray must follow
            // this block or the output is incomplete.
            using (var pdf = new PdfDocument(writer))
            using (var document = new Document(pdf, PageSize.A4))
            {
                PdfFont font = ResolveFont(fontPath);
                document.SetFont(font);

                if (!string.IsNullOrWhiteSpace(title))
                {
                    document.Add(new Paragraph(title)
                        .SetFontSize(17)
                        .SetMarginBottom(14));
                }

                // CRLF and lone CR are normalised first so each line break becomes one paragraph
                // and no stray CR remains in the text.
                foreach (string line in body.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    // An empty paragraph would take no height; a no-break space keeps blank lines
                    // visible.
                    document.Add(new Paragraph(line.Length == 0 ? "\u00A0" : line)
                        .SetFontSize(11)
                        .SetMultipliedLeading(1.3f)
                        .SetTextAlignment(TextAlignment.LEFT));
                }
            }

            return ms.ToArray();
        }
    }

    private static PdfFont ResolveFont(string? configuredPath)
    {
        foreach (string candidate in CandidateFontPaths(configuredPath))
        {
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate))
            {
                continue;
            }

            try
            {
                // Identity-H with embedding keeps characters outside Latin-1 renderable; a file
                // that fails to load is skipped rather than failing the compose.
                return PdfFontFactory.CreateFont(candidate, PdfEncodings.IDENTITY_H,
                    PdfFontFactory.EmbeddingStrategy.PREFER_EMBEDDED);
            }
            catch
            {
                // Not a usable TrueType file — try the next candidate.
            }
        }

        return PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
    }

    private static IEnumerable<string> CandidateFontPaths(string? configuredPath)
    {
        // A null configured path is yielded too; ResolveFont skips it through the blank check.
        yield return configuredPath!;

        yield return @"C:\Windows\Fonts\arial.ttf";
        yield return @"C:\Windows\Fonts\segoeui.ttf";
        yield return "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        yield return "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf";
        yield return "/Library/Fonts/Arial.ttf";
    }
}
