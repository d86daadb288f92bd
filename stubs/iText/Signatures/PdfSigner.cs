// Stand-in for iText 7 (iText.Signatures.PdfSigner): signs a PDF in an incremental update, read
// with PdfPig and written as plain PDF syntax, so the original bytes and earlier signatures stay
// as they are. Only the external-container way of signing that ZalviRel.Pades uses is here.
using System.Globalization;
using System.Text;
using iText.Kernel.Pdf;
using Structure = UglyToad.PdfPig.Structure;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace iText.Signatures;

public class PdfSigner
{
    /// <summary>Width of each /ByteRange number in the placeholder, filled in once the offsets are known.</summary>
    private const int RangeDigits = 10;

    private readonly PdfDocument _document;
    private readonly Stream _output;
    private readonly DateTimeOffset _signDate = DateTimeOffset.Now;
    private readonly Dictionary<IndirectReference, IToken> _objects = new();
    private long _nextObjectNumber;
    private string _fieldName = "Signature1";
    private string? _reason;
    private string? _location;
    private string? _contact;

    public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
    {
        ArgumentNullException.ThrowIfNull(outputStream);
        ArgumentNullException.ThrowIfNull(properties);
        if (!properties.AppendMode)
        {
            throw new NotSupportedException("This stand-in signs in append mode only (StampingProperties.UseAppendMode).");
        }

        _document = new PdfDocument(reader);
        _output = outputStream;
    }

    public PdfSigner SetFieldName(string fieldName)
    {
        _fieldName = fieldName;
        return this;
    }

    public PdfSigner SetReason(string? reason)
    {
        _reason = reason;
        return this;
    }

    public PdfSigner SetLocation(string? location)
    {
        _location = location;
        return this;
    }

    public PdfSigner SetContact(string? contact)
    {
        _contact = contact;
        return this;
    }

    /// <summary>
    /// Appends the signature field and dictionary with /Contents reserved at
    /// <paramref name="estimatedSize"/> bytes, lets the container sign the byte ranges, writes its
    /// answer into the reservation and the whole file to the output stream.
    /// </summary>
    public void SignExternalContainer(IExternalSignatureContainer externalSignatureContainer, int estimatedSize)
    {
        ArgumentNullException.ThrowIfNull(externalSignatureContainer);
        try
        {
            Structure structure = _document.Structure;
            // iText can append a signature to an encrypted PDF opened with its password; here any
            // /Encrypt entry in the trailer makes signing throw.
            if (structure.Trailer.EncryptionToken is not null)
            {
                throw new NotSupportedException("This stand-in cannot append to an encrypted PDF.");
            }

            _nextObjectNumber = structure.Trailer.Size;
            var signature = new PdfDictionary(new DictionaryToken(
                new Dictionary<NameToken, IToken> { [NameToken.Type] = NameToken.Sig }), null);
            externalSignatureContainer.ModifySigningDictionary(signature);
            IndirectReference signatureRef = NewObject();
            AddField(structure.Trailer.Root, structure.Catalog.CatalogDictionary, signatureRef);

            using var file = new MemoryStream();
            file.Write(_document.Bytes);
            if (_document.Bytes.Length > 0 && _document.Bytes[^1] is not ((byte)'\n' or (byte)'\r'))
            {
                file.WriteByte((byte)'\n');
            }

            var offsets = new SortedDictionary<long, (IndirectReference Ref, long Offset)>();
            foreach ((IndirectReference reference, IToken token) in _objects)
            {
                offsets[reference.ObjectNumber] = (reference, file.Position);
                WriteObject(file, reference, token);
            }

            offsets[signatureRef.ObjectNumber] = (signatureRef, file.Position);
            (long rangeAt, long contentsAt) = WriteSignature(file, signatureRef, (DictionaryToken)signature.Token, estimatedSize);
            WriteXref(file, offsets, structure);

            // [0 a b c]: everything but the /Contents value, from '<' through '>'.
            byte[] bytes = file.ToArray();
            long contentsEnd = contentsAt + 2L * estimatedSize + 2;
            string range = $"[0 {contentsAt} {contentsEnd} {bytes.Length - contentsEnd}]";
            Encoding.ASCII.GetBytes(range.PadRight(4 * (RangeDigits + 1) + 1)).CopyTo(bytes, rangeAt);

            byte[] signed = [.. bytes.AsSpan(0, (int)contentsAt), .. bytes.AsSpan((int)contentsEnd)];
            byte[] contents = externalSignatureContainer.Sign(new MemoryStream(signed, writable: false));
            if (contents.Length > estimatedSize)
            {
                throw new IOException($"Not enough space: the signature is {contents.Length} bytes, "
                    + $"{estimatedSize} were reserved.");
            }

            Encoding.ASCII.GetBytes(Convert.ToHexString(contents)).CopyTo(bytes, contentsAt + 1);
            _output.Write(bytes);
        }
        finally
        {
            _document.Dispose();
        }
    }

    /// <summary>
    /// Fills an unsigned signature field of that name, or adds an invisible one on the first page;
    /// the AcroForm gets /SigFlags 3 (signatures exist, append only).
    /// </summary>
    private void AddField(IndirectReference catalogRef, DictionaryToken catalog, IndirectReference signatureRef)
    {
        IToken? formEntry = catalog.TryGet(NameToken.AcroForm, out IToken? entry) ? entry : null;
        DictionaryToken form = _document.Get<DictionaryToken>(catalog, NameToken.AcroForm)
            ?? new DictionaryToken(new Dictionary<NameToken, IToken>());

        AcroField? existing = _document.GetFields().FirstOrDefault(f => f.Name == _fieldName);
        if (existing is not null)
        {
            if (!existing.IsSignature || existing.Dictionary.ContainsKey(NameToken.V) || existing.Reference is null)
            {
                throw new InvalidOperationException($"Field '{_fieldName}' is not an unsigned signature field.");
            }

            _objects[existing.Reference.Value] = existing.Dictionary.With(NameToken.V, Ref(signatureRef));
        }
        else
        {
            IndirectReference pageRef = FirstPage(catalog);
            var page = (DictionaryToken)_document.Structure.GetObject(pageRef).Data;
            IndirectReference fieldRef = NewObject();
            _objects[fieldRef] = new DictionaryToken(new Dictionary<NameToken, IToken>
            {
                [NameToken.Type] = NameToken.Annot,
                [NameToken.Subtype] = NameToken.Widget,
                [NameToken.Ft] = NameToken.Sig,
                [NameToken.T] = TextString(_fieldName),
                [NameToken.V] = Ref(signatureRef),
                [NameToken.Rect] = new ArrayToken([NumericToken.Zero, NumericToken.Zero, NumericToken.Zero, NumericToken.Zero]),
                [NameToken.F] = new NumericToken(132),
                [NameToken.P] = Ref(pageRef),
            });
            _objects[pageRef] = page.With(NameToken.Annots, Append(page, NameToken.Annots, fieldRef));
            form = form.With(NameToken.Fields, Append(form, NameToken.Fields, fieldRef));
        }

        form = form.With(NameToken.SigFlags, NumericToken.Three);
        if (formEntry is IndirectReferenceToken formRef)
        {
            _objects[formRef.Data] = form;
        }
        else
        {
            _objects[catalogRef] = catalog.With(NameToken.AcroForm, form);
        }
    }

    /// <summary>
    /// The array under <paramref name="key"/> with <paramref name="item"/> added. An array that is an
    /// object of its own is rewritten under its number, and the reference to it is returned.
    /// </summary>
    private IToken Append(DictionaryToken dictionary, NameToken key, IndirectReference item)
    {
        ArrayToken array = _document.Get<ArrayToken>(dictionary, key) ?? new ArrayToken([]);
        var grown = new ArrayToken([.. array.Data, Ref(item)]);
        if (dictionary.TryGet(key, out IToken? entry) && entry is IndirectReferenceToken arrayRef)
        {
            _objects[arrayRef.Data] = grown;
            return arrayRef;
        }

        return grown;
    }

    private IndirectReference FirstPage(DictionaryToken catalog)
    {
        IToken node = catalog.Data[NameToken.Pages.Data];
        while (_document.Get<ArrayToken>((DictionaryToken)PdfObject.Resolve(node, _document.Scanner)!, NameToken.Kids)
            is { Length: > 0 } kids)
        {
            node = kids[0];
        }

        return node is IndirectReferenceToken page
            ? page.Data
            : throw new InvalidOperationException("The document has no page object to hold the signature widget.");
    }

    private IndirectReference NewObject() => new(_nextObjectNumber++, 0);

    private static IndirectReferenceToken Ref(IndirectReference reference) => new(reference);

    /// <summary>A PDF text string: literal when ASCII, else UTF-16BE with its byte-order mark.</summary>
    private static IToken TextString(string text) => text.All(char.IsAscii)
        ? new StringToken(text, StringToken.Encoding.Iso88591)
        : new HexToken(Convert.ToHexString([0xFE, 0xFF, .. Encoding.BigEndianUnicode.GetBytes(text)]).AsSpan());

    private static void WriteObject(Stream file, IndirectReference reference, IToken token)
    {
        WriteAscii(file, $"{reference.ObjectNumber} {reference.Generation} obj\n");
        TokenWriter.Instance.WriteToken(token, file);
        WriteAscii(file, "\nendobj\n");
    }

    /// <summary>
    /// Writes the signature dictionary with /M, /Reason, /Location, /ContactInfo and the two
    /// placeholders; returns where the /ByteRange array and the /Contents value start.
    /// </summary>
    private (long RangeAt, long ContentsAt) WriteSignature(Stream file, IndirectReference reference,
        DictionaryToken signature, int estimatedSize)
    {
        var entries = new Dictionary<NameToken, IToken>(signature.Data.Select(
            e => KeyValuePair.Create(NameToken.Create(e.Key), e.Value)))
        {
            [NameToken.M] = TextString(PdfDate(_signDate)),
        };
        foreach ((NameToken key, string? value) in new[]
            { (NameToken.Reason, _reason), (NameToken.Location, _location), (NameToken.ContactInfo, _contact) })
        {
            if (value is not null)
            {
                entries[key] = TextString(value);
            }
        }

        WriteAscii(file, $"{reference.ObjectNumber} {reference.Generation} obj\n<<");
        foreach ((NameToken key, IToken value) in entries)
        {
            TokenWriter.Instance.WriteToken(key, file);
            TokenWriter.Instance.WriteToken(value, file);
        }

        WriteAscii(file, "/ByteRange ");
        long rangeAt = file.Position;
        WriteAscii(file, new string(' ', 4 * (RangeDigits + 1) + 1) + " /Contents ");
        long contentsAt = file.Position;
        WriteAscii(file, "<" + new string('0', 2 * estimatedSize) + ">>>\nendobj\n");
        return (rangeAt, contentsAt);
    }

    /// <summary>The cross-reference section of the update and its trailer, pointing back at the previous one.</summary>
    private void WriteXref(Stream file, SortedDictionary<long, (IndirectReference Ref, long Offset)> offsets, Structure structure)
    {
        long xrefAt = file.Position;
        var xref = new StringBuilder("xref\n");
        long[] numbers = offsets.Keys.ToArray();
        for (int start = 0, end; start < numbers.Length; start = end)
        {
            for (end = start + 1; end < numbers.Length && numbers[end] == numbers[end - 1] + 1; end++)
            {
            }

            xref.Append(CultureInfo.InvariantCulture, $"{numbers[start]} {end - start}\n");
            for (int i = start; i < end; i++)
            {
                (IndirectReference reference, long offset) = offsets[numbers[i]];
                xref.Append(CultureInfo.InvariantCulture, $"{offset:D10} {reference.Generation:D5} n\r\n");
            }
        }

        WriteAscii(file, xref.Append("trailer\n").ToString());
        var trailer = new Dictionary<NameToken, IToken>
        {
            [NameToken.Size] = new NumericToken(Math.Max(_nextObjectNumber, structure.Trailer.Size)),
            [NameToken.Root] = Ref(structure.Trailer.Root),
            [NameToken.Prev] = new NumericToken(PreviousXref()),
        };
        if (structure.Trailer.Info is { } info)
        {
            trailer[NameToken.Info] = info;
        }

        if (structure.Trailer.Identifier is { Count: > 0 } id)
        {
            trailer[NameToken.Id] = new ArrayToken(id.Cast<IToken>().ToArray());
        }

        TokenWriter.Instance.WriteToken(new DictionaryToken(trailer), file);
        WriteAscii(file, $"\nstartxref\n{xrefAt}\n%%EOF\n");
    }

    /// <summary>The offset the original file's last <c>startxref</c> names.</summary>
    private long PreviousXref()
    {
        byte[] bytes = _document.Bytes;
        int at = bytes.AsSpan().LastIndexOf("startxref"u8) + "startxref".Length;
        string tail = Encoding.ASCII.GetString(bytes, at, Math.Min(32, bytes.Length - at)).TrimStart();
        return long.Parse(new string(tail.TakeWhile(char.IsAsciiDigit).ToArray()), CultureInfo.InvariantCulture);
    }

    private static string PdfDate(DateTimeOffset date) =>
        date.ToString("'D:'yyyyMMddHHmmss", CultureInfo.InvariantCulture)
        + (date.Offset < TimeSpan.Zero ? "-" : "+")
        + date.Offset.ToString("hh\\'mm\\'", CultureInfo.InvariantCulture);

    private static void WriteAscii(Stream file, string text) => file.Write(Encoding.ASCII.GetBytes(text));
}
