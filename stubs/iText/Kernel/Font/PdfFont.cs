// Stand-in for iText 7 (iText.Kernel.Font.PdfFont and PdfFontFactory): a font handle for the
// layout Document. The font file is handed to PDFsharp, which embeds a subset of it.
using iText.IO.Font;
using iText.IO.Font.Constants;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.WPFonts;

namespace iText.Kernel.Font
{
    /// <summary>A font PDFsharp knows under <see cref="FamilyName"/>, with how it is encoded.</summary>
    public class PdfFont
    {
        internal PdfFont(string familyName, XPdfFontOptions options)
        {
            FamilyName = familyName;
            Options = options;
        }

        internal string FamilyName { get; }

        internal XPdfFontOptions Options { get; }

        internal XFont At(double size) => new(FamilyName, size, XFontStyleEx.Regular, Options);
    }

    public static class PdfFontFactory
    {
        /// <summary>PDFsharp always embeds, so every strategy embeds a subset of the font.</summary>
        public enum EmbeddingStrategy
        {
            PREFER_EMBEDDED,
        }

        /// <summary>Loads a TrueType file; throws now when it is not a usable font.</summary>
        public static PdfFont CreateFont(string fontProgram, string encoding, EmbeddingStrategy embeddingStrategy)
        {
            string family = FontFiles.Register(fontProgram, File.ReadAllBytes(fontProgram));
            var font = new PdfFont(family, new XPdfFontOptions(encoding == PdfEncodings.IDENTITY_H
                ? PdfSharp.Pdf.PdfFontEncoding.Unicode
                : PdfSharp.Pdf.PdfFontEncoding.WinAnsi));
            _ = font.At(12).Metrics;
            return font;
        }

        /// <summary>
        /// A standard font. PDFsharp has no built-in fonts, so Helvetica is drawn with the Segoe WP
        /// face that PDFsharp ships.
        /// </summary>
        public static PdfFont CreateFont(string fontProgram)
        {
            if (fontProgram != StandardFonts.HELVETICA)
            {
                throw new ArgumentException($"Font '{fontProgram}' is not a standard font of this stand-in.");
            }

            return new PdfFont(FontFiles.Register(fontProgram, FontDataHelper.SegoeWP),
                new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.WinAnsi));
        }
    }

    /// <summary>PDFsharp's font resolver, serving the font files registered by name.</summary>
    internal sealed class FontFiles : IFontResolver
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> Faces = new();

        static FontFiles() => GlobalFontSettings.FontResolver ??= new FontFiles();

        public static string Register(string name, byte[] data)
        {
            Faces.TryAdd(name, data);
            return name;
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            Faces.ContainsKey(familyName) ? new FontResolverInfo(familyName) : null;

        public byte[]? GetFont(string faceName) => Faces.TryGetValue(faceName, out byte[]? data) ? data : null;
    }
}
