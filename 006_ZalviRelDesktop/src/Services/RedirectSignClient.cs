namespace ZalviRel.Desktop.Services;

/// <summary>HTTP client of the server's redirect-session endpoints.</summary>
/// <remarks>Left for the redirect issue (10): the server's routes are not settled yet.</remarks>
public sealed class RedirectSignClient : IDisposable
{
    public RedirectSignClient(string serverBaseUrl)
    {
    }

    public Task<RedirectSessionInfoResult> GetSessionInfoAsync(string sessionId, CancellationToken ct) =>
        throw new RedirectSignClientException("Uzaktan imza henüz desteklenmiyor.");

    public Task<RedirectPrepareResult> PrepareAsync(string sessionId, byte[] signerCertificateDer, CancellationToken ct = default) =>
        throw new RedirectSignClientException("Uzaktan imza henüz desteklenmiyor.");

    public Task<RedirectCompleteResult> CompleteAsync(string sessionId, byte[] rawSignature, CancellationToken ct = default) =>
        throw new RedirectSignClientException("Uzaktan imza henüz desteklenmiyor.");

    public void Dispose()
    {
    }
}

/// <summary>An HTTP or API failure of <see cref="RedirectSignClient"/>, with a message for the user.</summary>
public sealed class RedirectSignClientException(string message, Exception? inner = null) : Exception(message, inner);
