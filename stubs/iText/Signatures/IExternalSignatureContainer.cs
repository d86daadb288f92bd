// Stand-in for iText 7 (iText.Signatures.IExternalSignatureContainer): the caller's side of
// PdfSigner.SignExternalContainer.
using iText.Kernel.Pdf;

namespace iText.Signatures;

public interface IExternalSignatureContainer
{
    /// <summary>Returns the signature (the /Contents value) over the signed byte ranges in <paramref name="data"/>.</summary>
    byte[] Sign(Stream data);

    /// <summary>Sets the entries of the signature dictionary that depend on the container, such as /Filter and /SubFilter.</summary>
    void ModifySigningDictionary(PdfDictionary signDic);
}
