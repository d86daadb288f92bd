// Stand-in for iText 7 (iText.Signatures.SignatureUtil): the signed signature fields of a document
// read through PdfPig, and the revisions counted from the file's %%EOF markers.
using iText.Kernel.Pdf;
using UglyToad.PdfPig.Tokens;

namespace iText.Signatures;

public class SignatureUtil
{
    private readonly PdfDocument _document;
    private readonly IReadOnlyList<long> _revisionEnds;
    private readonly Dictionary<string, DictionaryToken> _signatures = new(StringComparer.Ordinal);
    private readonly List<string> _names;

    public SignatureUtil(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
        _revisionEnds = document.GetRevisionEnds();

        // A signature field counts only once it carries its /V signature dictionary.
        foreach (AcroField field in document.GetFields().Where(f => f.IsSignature))
        {
            if (document.Get<DictionaryToken>(field.Dictionary, NameToken.V) is { } value)
            {
                _signatures.TryAdd(field.Name, value);
            }
        }

        // In signing order: the earlier a signature's signed range ends, the earlier it was made.
        _names = _signatures.Keys.OrderBy(SignedLength).ToList();
    }

    /// <summary>The names of the fields that hold a signature, in signing order.</summary>
    public IList<string> GetSignatureNames() => _names;

    /// <summary>The number of revisions: the original file and one per incremental update.</summary>
    public int GetTotalRevisions() => Math.Max(1, _revisionEnds.Count);

    public PdfDictionary GetSignatureDictionary(string name) =>
        new(_signatures[name], _document.Scanner);

    /// <summary>The revision the signature was made in: the one whose end its signed range reaches.</summary>
    public int GetRevision(string name)
    {
        long signedLength = SignedLength(name);
        return Math.Min(GetTotalRevisions(), 1 + _revisionEnds.Count(end => end < signedLength));
    }

    public bool SignatureCoversWholeDocument(string name) => SignedLength(name) == _document.Bytes.Length;

    /// <summary>Where the /ByteRange [a b c d] ends (c + d), or 0 when it cannot be read.</summary>
    private long SignedLength(string name)
    {
        try
        {
            long[] range = GetSignatureDictionary(name).GetAsArray(PdfName.ByteRange)?.ToLongArray() ?? [];
            return range.Length == 4 ? range[2] + range[3] : 0;
        }
        catch (InvalidCastException)
        {
            return 0;
        }
    }
}
