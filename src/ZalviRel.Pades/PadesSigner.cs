using iText.Kernel.Pdf;
using iText.Signatures;
using ZalviRel.Abstractions;
using ZalviRel.Cades;

namespace ZalviRel.Pades;

/// <summary>
/// Signs a PDF as PAdES: B-B, or B-T when <see cref="PadesSignerOptions.TimestampClient"/> is set.
///
/// The signature is appended as an incremental update, so earlier signatures stay valid. iText's
/// <see cref="PdfSigner"/> writes the field, the signature dictionary and the /ByteRange; the CMS
/// over those ranges is the core library's detached CAdES-BES.
/// </summary>
public sealed class PadesSigner
{
    private readonly PadesSignerOptions _options;

    public PadesSigner(PadesSignerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>
    /// Reads the PDF from <paramref name="input"/>, from its current position, and writes the signed
    /// PDF to <paramref name="output"/>. Neither stream is closed.
    /// </summary>
    public void Sign(Stream input, Stream output, ISigner signer)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(signer);

        // A name that already carries a signature is not reused, so signing again adds a field.
        string fieldName = SignatureFieldNaming.ResolveFree(input, _options.FieldName);

        var reader = new PdfReader(input);
        // The caller owns the stream.
        reader.SetCloseStream(false);

        // Append mode leaves the bytes of earlier revisions, and with them their signatures, intact.
        var pdfSigner = new PdfSigner(reader, output, new StampingProperties().UseAppendMode());
        pdfSigner.SetFieldName(fieldName);
        pdfSigner.SetReason(_options.Reason);
        pdfSigner.SetLocation(_options.Location);
        pdfSigner.SetContact(_options.ContactInfo);

        // /Contents is reserved at this many bytes; a larger CMS fails the signing.
        pdfSigner.SignExternalContainer(new CadesContainer(_options, signer), _options.ReservedSignatureSize);
    }

    /// <summary>
    /// Supplies the PAdES /Filter and /SubFilter and signs the byte ranges with a detached CAdES
    /// signature, timestamped when a timestamp client is set.
    /// </summary>
    private sealed class CadesContainer : IExternalSignatureContainer
    {
        private readonly PadesSignerOptions _options;
        private readonly ISigner _signer;

        public CadesContainer(PadesSignerOptions options, ISigner signer)
        {
            _options = options;
            _signer = signer;
        }

        public byte[] Sign(Stream data)
        {
            using var ranges = new MemoryStream();
            data.CopyTo(ranges);

            byte[] cms = new CadesSigner(_options.ToCadesOptions()).Sign(ranges.ToArray(), _signer);

            // The signature timestamp (PAdES B-T) goes into the SignerInfo's unsigned attributes.
            // PdfSigner's API is synchronous, so the TSA round trip is waited for here.
            if (_options.TimestampClient is { } tsa)
            {
                cms = CadesTSigner.AddTimestampAsync(cms, tsa, _options.DigestAlgorithm).GetAwaiter().GetResult();
            }

            return cms;
        }

        public void ModifySigningDictionary(PdfDictionary signDic)
        {
            signDic.Put(PdfName.Filter, PdfName.Adobe_PPKLite);
            signDic.Put(PdfName.SubFilter, PdfName.ETSI_CAdES_DETACHED);
        }
    }
}
