/*
 * Normalizes a requested signature format name and sends the content bytes to a CAdES, PAdES or
 * XAdES signer, returning the signed result as a byte array. SignAsync is the entry point.
 * IsKnownFormat uses the same trimming and lower-casing, so callers can reject a format before
 * they obtain a signer, and both accept the same nine names. Each private helper creates a new
 * signer object per call, so requests share no state. Format-specific inputs are checked only on
 * the paths that need them: a timestamp client for cades-t and a document URI for xades-detached.
 */
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Pades;
using ZalviRel.Timestamping;
using ZalviRel.Xades;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Köprü isteğindeki imza biçimini ilgili imzalayıcıya (CAdES, PAdES, XAdES) eşler.
/// 'xades-detached' biçimi için 'documentUri' zorunludur.
/// </summary>
public static class BridgeSigningPipeline
{
    public static async Task<byte[]> SignAsync(
        byte[] content,
        string format,
        ISigner signer,
        ITimestampClient? tsa = null,
        string? documentUri = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(signer);

        // A null format becomes an empty string and falls to the default case; for example "
        // CAdES-T " becomes "cades-t".
        var f = (format ?? "").Trim().ToLowerInvariant();

        switch (f)
        {
            case "cades":
            case "cades-bes":
                return SignCadesBes(content, signer);

            case "cades-t":
                // RequireTsa runs as an argument, before SignCadesTAsync is entered, so a missing
                // timestamp client fails before any signer is created.
                return await SignCadesTAsync(content, signer, RequireTsa(tsa, f), cancellationToken).ConfigureAwait(false);

            case "pades":
            case "pades-bb":
                // Unlike cades-t, the timestamp client is optional here and is passed through
                // unchanged, possibly null.
                return SignPadesBb(content, signer, tsa);

            case "xades":
            case "xades-bb":
                return SignXadesBb(content, signer);

            case "xades-enveloping":
                return SignXadesEnveloping(content, signer);

            case "xades-detached":
                return SignXadesDetached(content, signer, documentUri);

            default:
                // The message quotes the caller's original, unnormalized format string.
                throw new NotSupportedException(
                    $"Bridge için bilinmeyen imza biçimi: '{format}'. Desteklenen: cades-bes, cades-t, pades-bb, xades-bb, xades-enveloping, xades-detached.");
        }
    }


    /// <summary>
    /// Biçimin köprü tarafından desteklenip desteklenmediğini, imzalayıcı gerekmeden denetler.
    /// </summary>
    public static bool IsKnownFormat(string format)
    {
        // This must stay in step with the case labels in SignAsync. A true result does not mean
        // signing will succeed, since cades-t still needs a TSA and xades-detached still needs a
        // document URI.
        var f = (format ?? "").Trim().ToLowerInvariant();

        if (f is "pades" or "pades-bb") return true;

        return f switch
        {
            "cades" or "xades" or "cades-bes" or "cades-t" or "xades-bb" or
            "xades-enveloping" or "xades-detached" => true,
            _ => false
        };
    }

    private static byte[] SignCadesBes(byte[] content, ISigner signer)
    {
        return new CadesSigner().Sign(content, signer);
    }

    private static async Task<byte[]> SignCadesTAsync(
        byte[] content, ISigner signer, ITimestampClient tsa, CancellationToken ct)
    {
        return await new CadesTSigner(tsa).SignAsync(content, signer, ct).ConfigureAwait(false);
    }

    private static byte[] SignPadesBb(byte[] content, ISigner signer, ITimestampClient? tsa)
    {
        // The input is wrapped read-only, and the signer writes into a separate stream whose full
        // contents are returned.
        using var src = new MemoryStream(content, writable: false);
        using var dst = new MemoryStream();

        var opts = new PadesSignerOptions { TimestampClient = tsa };
        new PadesSigner(opts).Sign(src, dst, signer);

        return dst.ToArray();
    }

    private static byte[] SignXadesBb(byte[] content, ISigner signer)
    {
        return new XadesSigner().Sign(content, signer);
    }

    private static byte[] SignXadesEnveloping(byte[] content, ISigner signer)
    {
        return new XadesSigner().SignEnveloping(content, signer);
    }

    private static byte[] SignXadesDetached(byte[] content, ISigner signer, string? documentUri)
    {
        // Null, empty and whitespace-only URIs are all rejected before any signing work starts.
        if (string.IsNullOrWhiteSpace(documentUri))
            throw new InvalidOperationException(
                "'xades-detached' biçimi için documentUri zorunludur; istek gövdesinde belirtilmemiş.");

        return new XadesSigner().SignDetached(content, documentUri, signer);
    }

    private static ITimestampClient RequireTsa(ITimestampClient? tsa, string format) => tsa
        ?? throw new InvalidOperationException(
            $"'{format}' biçimi zaman damgası gerektiriyor; istek bağlamı TSA içermiyor.");
}
