// Stand-in for iText 7 (iText.Kernel.Pdf): the PDF object types that ZalviRel.Pades calls,
// wrapping the tokens PdfPig parses. Only the members the callers use are here.
using UglyToad.PdfPig.Tokenization.Scanner;
using UglyToad.PdfPig.Tokens;

namespace iText.Kernel.Pdf;

/// <summary>Base of the PDF object wrappers; holds the PdfPig token behind each.</summary>
public abstract class PdfObject
{
    internal abstract IToken Token { get; }

    /// <summary>Wraps a direct token; indirect references are resolved through the scanner first.</summary>
    internal static PdfObject? Wrap(IToken? token, IPdfTokenScanner? scanner) =>
        Resolve(token, scanner) switch
        {
            NameToken name => new PdfName(name),
            StringToken text => new PdfString(text),
            HexToken hex => new PdfString(hex),
            ArrayToken array => new PdfArray(array, scanner),
            DictionaryToken dictionary => new PdfDictionary(dictionary, scanner),
            _ => null,
        };

    internal static IToken? Resolve(IToken? token, IPdfTokenScanner? scanner) =>
        token is IndirectReferenceToken reference && scanner is not null
            ? scanner.Get(reference.Data)?.Data
            : token;
}

public class PdfDictionary : PdfObject
{
    private readonly Dictionary<NameToken, IToken> _entries;
    private readonly IPdfTokenScanner? _scanner;

    internal PdfDictionary(DictionaryToken token, IPdfTokenScanner? scanner)
    {
        _entries = new Dictionary<NameToken, IToken>(token.Data.Select(
            e => KeyValuePair.Create(NameToken.Create(e.Key), e.Value)));
        _scanner = scanner;
    }

    internal override IToken Token => new DictionaryToken(_entries);

    public PdfName? GetAsName(PdfName key) => Get(key) as PdfName;

    public PdfString? GetAsString(PdfName key) => Get(key) as PdfString;

    public PdfArray? GetAsArray(PdfName key) => Get(key) as PdfArray;

    public PdfDictionary? GetAsDictionary(PdfName key) => Get(key) as PdfDictionary;

    public ICollection<PdfName> KeySet() => _entries.Keys.Select(k => new PdfName(k)).ToList();

    /// <summary>Sets an entry; returns the value it replaced, or null.</summary>
    public PdfObject? Put(PdfName key, PdfObject value)
    {
        PdfObject? previous = Get(key);
        _entries[key.Value] = value.Token;
        return previous;
    }

    private PdfObject? Get(PdfName key) =>
        _entries.TryGetValue(key.Value, out IToken? token) ? Wrap(token, _scanner) : null;
}

public class PdfName : PdfObject
{
    public static readonly PdfName SubFilter = new("SubFilter");
    public static readonly PdfName M = new("M");
    public static readonly PdfName Reason = new("Reason");
    public static readonly PdfName Location = new("Location");
    public static readonly PdfName Name = new("Name");
    public static readonly PdfName ByteRange = new("ByteRange");
    public static readonly PdfName Contents = new("Contents");
    public static readonly PdfName Filter = new("Filter");
    public static readonly PdfName Adobe_PPKLite = new("Adobe.PPKLite");
    public static readonly PdfName ETSI_CAdES_DETACHED = new("ETSI.CAdES.detached");

    internal PdfName(NameToken token) => Token = token;

    /// <param name="name">The name without its leading slash.</param>
    public PdfName(string name) => Token = NameToken.Create(name);

    internal override IToken Token { get; }

    internal NameToken Value => (NameToken)Token;

    /// <summary>The name without its leading slash.</summary>
    public string GetValue() => Value.Data;
}

public class PdfString : PdfObject
{
    internal PdfString(IToken token) => Token = token;

    internal override IToken Token { get; }

    /// <summary>The text, decoded from PDFDocEncoding or from UTF-16BE with its byte-order mark.</summary>
    public string ToUnicodeString() => ((IDataToken<string>)Token).Data;

    /// <summary>The raw bytes of the literal or hex string.</summary>
    public byte[] GetValueBytes() => Token is HexToken hex ? hex.Bytes.ToArray() : ((StringToken)Token).GetBytes();
}

public class PdfArray : PdfObject
{
    private readonly ArrayToken _array;
    private readonly IPdfTokenScanner? _scanner;

    internal PdfArray(ArrayToken array, IPdfTokenScanner? scanner)
    {
        _array = array;
        _scanner = scanner;
    }

    internal override IToken Token => _array;

    public int Size() => _array.Length;

    /// <summary>The elements as integers; throws when one is not an integer.</summary>
    public long[] ToLongArray() => _array.Data.Select(token =>
        Resolve(token, _scanner) is NumericToken { HasDecimalPlaces: false } number
            ? number.Long
            : throw new InvalidCastException($"Array element {token} is not an integer.")).ToArray();
}

public class PdfCatalog
{
    private readonly PdfDictionary _dictionary;

    internal PdfCatalog(PdfDictionary dictionary) => _dictionary = dictionary;

    public PdfDictionary GetPdfObject() => _dictionary;
}
