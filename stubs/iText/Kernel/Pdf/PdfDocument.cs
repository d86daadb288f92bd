// Stand-in for iText 7 (iText.Kernel.Pdf.PdfDocument): over a PdfReader it parses the whole file
// with PdfPig; over a PdfWriter it is a new PDFsharp document, saved to the writer's stream when
// disposed.
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;

namespace iText.Kernel.Pdf;

public class PdfDocument : IDisposable
{
    private readonly PdfReader? _reader;
    private readonly PdfWriter? _writer;
    private readonly UglyToad.PdfPig.PdfDocument? _source;
    private bool _disposed;

    /// <summary>Parses the PDF from the reader's stream; throws when it is not a readable PDF.</summary>
    public PdfDocument(PdfReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        _reader = reader;
        Bytes = reader.ReadAll();
        _source = UglyToad.PdfPig.PdfDocument.Open(Bytes, ParsingOptions.LenientParsingOff);
    }

    public PdfDocument(PdfWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _writer = writer;
        Target = new PdfSharp.Pdf.PdfDocument();
    }

    /// <summary>The file as read.</summary>
    internal byte[] Bytes { get; } = [];

    /// <summary>The document being composed (writer side only).</summary>
    internal PdfSharp.Pdf.PdfDocument? Target { get; }

    internal Structure Structure => Source.Structure;

    internal IPdfTokenScanner Scanner => Source.Structure.TokenScanner;

    private UglyToad.PdfPig.PdfDocument Source =>
        _source ?? throw new InvalidOperationException("The document was opened for writing.");

    public PdfCatalog GetCatalog() =>
        new(new PdfDictionary(Structure.Catalog.CatalogDictionary, Scanner));

    /// <summary>The entry of a dictionary, with an indirect reference resolved.</summary>
    internal T? Get<T>(DictionaryToken dictionary, NameToken key) where T : class, IToken =>
        dictionary.TryGet(key, out IToken? token) ? PdfObject.Resolve(token, Scanner) as T : null;

    /// <summary>
    /// The AcroForm fields that have a name, fully qualified, with the field type inherited from
    /// their parents; widgets without /T belong to their parent field.
    /// </summary>
    internal IEnumerable<AcroField> GetFields()
    {
        DictionaryToken? form = Get<DictionaryToken>(Structure.Catalog.CatalogDictionary, NameToken.AcroForm);
        ArrayToken? fields = form is null ? null : Get<ArrayToken>(form, NameToken.Fields);
        return fields is null ? [] : Walk(fields, "", null, []);
    }

    private IEnumerable<AcroField> Walk(ArrayToken kids, string prefix, NameToken? inheritedType,
        HashSet<IndirectReference> seen)
    {
        foreach (IToken kid in kids.Data)
        {
            IndirectReference? reference = (kid as IndirectReferenceToken)?.Data;
            if ((reference is { } r && !seen.Add(r))
                || PdfObject.Resolve(kid, Scanner) is not DictionaryToken field
                || Get<IDataToken<string>>(field, NameToken.T) is not { } partialName)
            {
                continue;
            }

            string name = prefix + partialName.Data;
            NameToken? type = Get<NameToken>(field, NameToken.Ft) ?? inheritedType;
            yield return new AcroField(name, reference, field, type is not null && type.Equals(NameToken.Sig));

            if (Get<ArrayToken>(field, NameToken.Kids) is { } children)
            {
                foreach (AcroField child in Walk(children, name + ".", type, seen))
                {
                    yield return child;
                }
            }
        }
    }

    /// <summary>
    /// Where each revision ends: after every <c>%%EOF</c> marker and its line end. An incremental
    /// update adds one; the first-page trailer of a linearized file (<c>startxref 0</c>) ends none.
    /// </summary>
    internal IReadOnlyList<long> GetRevisionEnds()
    {
        var ends = new List<long>();
        ReadOnlySpan<byte> marker = "%%EOF"u8;
        for (int at = Bytes.AsSpan().IndexOf(marker); at >= 0;)
        {
            long end = at + marker.Length;
            while (end < Bytes.Length && Bytes[end] is (byte)'\r' or (byte)'\n')
            {
                end++;
            }

            int startxref = Bytes.AsSpan(0, at).LastIndexOf("startxref"u8);
            if (startxref < 0 || System.Text.Encoding.ASCII.GetString(Bytes, startxref + 9, at - startxref - 9).Trim() != "0")
            {
                ends.Add(end);
            }

            int next = Bytes.AsSpan(at + marker.Length).IndexOf(marker);
            at = next < 0 ? -1 : at + marker.Length + next;
        }

        return ends;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (Target is not null)
        {
            Target.Save(_writer!.Stream, _writer.CloseStream);
        }

        _source?.Dispose();
        _reader?.Dispose();
    }
}

/// <summary>A named AcroForm field: its full name, its object reference when indirect, and its dictionary.</summary>
internal sealed record AcroField(string Name, IndirectReference? Reference, DictionaryToken Dictionary, bool IsSignature);
