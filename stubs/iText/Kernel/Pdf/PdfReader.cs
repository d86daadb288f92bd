// Stand-in for iText 7 (iText.Kernel.Pdf.PdfReader and PdfWriter): the input and output ends of a
// PdfDocument. Parsing is PdfPig's and writing PDFsharp's, inside PdfDocument.
namespace iText.Kernel.Pdf;

public class PdfReader : IDisposable
{
    private readonly Stream _stream;
    private bool _closeStream = true;

    public PdfReader(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
    }

    /// <summary>
    /// PdfPig opens every document that needs no user password, whatever its owner-password
    /// permissions, so reading goes on with or without this flag.
    /// </summary>
    public PdfReader SetUnethicalReading(bool unethicalReading) => this;

    public PdfReader SetCloseStream(bool closeStream)
    {
        _closeStream = closeStream;
        return this;
    }

    /// <summary>The bytes from the stream's position to its end.</summary>
    internal byte[] ReadAll()
    {
        using var copy = new MemoryStream();
        _stream.CopyTo(copy);
        return copy.ToArray();
    }

    public void Dispose()
    {
        if (_closeStream)
        {
            _stream.Dispose();
        }
    }
}

public class PdfWriter
{
    public PdfWriter(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Stream = stream;
    }

    internal Stream Stream { get; }

    internal bool CloseStream { get; private set; } = true;

    public PdfWriter SetCloseStream(bool closeStream)
    {
        CloseStream = closeStream;
        return this;
    }
}
