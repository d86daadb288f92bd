// Stand-in for iText 7 (iText.Layout.Document, iText.Layout.Element.Paragraph and
// iText.Layout.Properties.TextAlignment): flowing paragraphs onto pages with word wrap and page
// breaks, drawn with PDFsharp.
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using PdfSharp.Drawing;

namespace iText.Layout
{
    /// <summary>Lays each added paragraph out at once, below the previous one, inside 36 pt margins.</summary>
    public class Document : IDisposable
    {
        private const double Margin = 36;

        private readonly PdfDocument _pdf;
        private readonly PageSize _pageSize;
        private PdfFont? _font;
        private XGraphics? _page;
        private double _y;

        public Document(PdfDocument pdfDoc, PageSize pageSize)
        {
            ArgumentNullException.ThrowIfNull(pdfDoc);
            _pdf = pdfDoc;
            _pageSize = pageSize;
        }

        public Document SetFont(PdfFont font)
        {
            _font = font;
            return this;
        }

        public Document Add(Paragraph paragraph)
        {
            XFont font = (_font ?? PdfFontFactory.CreateFont(IO.Font.Constants.StandardFonts.HELVETICA))
                .At(paragraph.FontSize);
            double lineHeight = paragraph.FontSize * paragraph.Leading;

            _y += paragraph.MarginTop;
            foreach (string line in Wrap(paragraph.Text, font))
            {
                if (_page is null || _y + lineHeight > _pageSize.Height - Margin)
                {
                    NewPage();
                }

                // The baseline sits where the font's ascent, centred in the line height, puts it.
                double baseline = _y + (lineHeight - paragraph.FontSize) / 2
                    + paragraph.FontSize * font.Metrics.Ascent / font.Metrics.UnitsPerEm;
                _page!.DrawString(line, font, XBrushes.Black, Margin, baseline, XStringFormats.BaseLineLeft);
                _y += lineHeight;
            }

            _y += paragraph.MarginBottom;
            return this;
        }

        /// <summary>Breaks the text into lines that fit between the margins, at spaces where it can.</summary>
        private IEnumerable<string> Wrap(string text, XFont font)
        {
            double width = _pageSize.Width - 2 * Margin;
            using XGraphics measure = XGraphics.CreateMeasureContext(
                new XSize(_pageSize.Width, _pageSize.Height), XGraphicsUnit.Point, XPageDirection.Downwards);

            string line = "";
            foreach (string word in text.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (measure.MeasureString(candidate, font).Width <= width)
                {
                    line = candidate;
                    continue;
                }

                if (line.Length > 0)
                {
                    yield return line;
                }

                // A word wider than the line is cut where it overflows.
                line = word;
                while (line.Length > 1 && measure.MeasureString(line, font).Width > width)
                {
                    int fit = line.Length - 1;
                    while (fit > 1 && measure.MeasureString(line[..fit], font).Width > width)
                    {
                        fit--;
                    }

                    yield return line[..fit];
                    line = line[fit..];
                }
            }

            yield return line;
        }

        private void NewPage()
        {
            _page?.Dispose();
            PdfSharp.Pdf.PdfPage page = _pdf.Target!.AddPage();
            page.Width = XUnit.FromPoint(_pageSize.Width);
            page.Height = XUnit.FromPoint(_pageSize.Height);
            _page = XGraphics.FromPdfPage(page);
            _y = Margin;
        }

        /// <summary>Finishes the last page and closes the PdfDocument, which writes the file.</summary>
        public void Dispose()
        {
            _page?.Dispose();
            _page = null;
            _pdf.Dispose();
        }
    }
}

namespace iText.Layout.Element
{
    using iText.Layout.Properties;

    /// <summary>A block of text; the defaults are iText's: 12 pt, leading 1.35 × size, 4 pt margins.</summary>
    public class Paragraph
    {
        public Paragraph(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            Text = text;
        }

        internal string Text { get; }

        internal float FontSize { get; private set; } = 12;

        internal float Leading { get; private set; } = 1.35f;

        internal float MarginTop => 4;

        internal float MarginBottom { get; private set; } = 4;

        public Paragraph SetFontSize(float fontSize)
        {
            FontSize = fontSize;
            return this;
        }

        public Paragraph SetMarginBottom(float value)
        {
            MarginBottom = value;
            return this;
        }

        public Paragraph SetMultipliedLeading(float leading)
        {
            Leading = leading;
            return this;
        }

        /// <summary>Text is always set flush left; that is the one alignment there is.</summary>
        public Paragraph SetTextAlignment(TextAlignment alignment) => this;
    }
}

namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
    }
}
