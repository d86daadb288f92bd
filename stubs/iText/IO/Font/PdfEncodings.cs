// Stand-in for iText 7 (iText.IO.Font.PdfEncodings and iText.IO.Font.Constants.StandardFonts):
// the encoding and font names PdfFontFactory takes.
namespace iText.IO.Font
{
    public static class PdfEncodings
    {
        /// <summary>Two-byte glyph identifiers, so any character of the font can be shown.</summary>
        public const string IDENTITY_H = "Identity-H";
    }
}

namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";
    }
}
