using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Server.AspNetCore.Models;

namespace ZalviRel.Desktop.Services;

/// <summary>
/// HTTP client of the server's desktop-side redirect-session endpoints under
/// <c>{serverBaseUrl}/session/{id}</c>: the session, <c>prepare</c> with the signer certificate,
/// <c>complete</c> with the raw signature, <c>cancel</c>. Byte fields travel as Base64; the server
/// answers errors as <c>{error, message}</c>.
/// </summary>
public sealed class RedirectSignClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>Started when the prepare answer arrives, so complete can log how long the token took.</summary>
    private readonly Stopwatch _sincePrepare = new();

    public RedirectSignClient(string serverBaseUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverBaseUrl.TrimEnd('/') + "/session/") };
    }

    public async Task<RedirectSessionInfoResult> GetSessionInfoAsync(string sessionId, CancellationToken ct)
    {
        var info = await SendAsync<RedirectSignStatusResponse>(HttpMethod.Get, sessionId, "", null, ct).ConfigureAwait(false);
        return new RedirectSessionInfoResult(info.SessionId, info.Status, info.DocumentName, info.Origin,
            info.SuccessRedirectUrl ?? "", info.CancelRedirectUrl ?? "");
    }

    public async Task<RedirectPrepareResult> PrepareAsync(string sessionId, byte[] signerCertificateDer, CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        var prepared = await SendAsync<RedirectSignPrepareResponse>(HttpMethod.Post, sessionId, "/prepare",
            new RedirectSignPrepareRequest(Convert.ToBase64String(signerCertificateDer)), ct).ConfigureAwait(false);
        DesktopLog.RedirectPrepareDone(sessionId, watch.ElapsedMilliseconds, prepared.Algorithm);
        _sincePrepare.Restart();
        return new RedirectPrepareResult(Convert.FromBase64String(prepared.DataToSign), prepared.Algorithm,
            prepared.DocumentName, prepared.Origin);
    }

    public async Task<RedirectCompleteResult> CompleteAsync(string sessionId, byte[] rawSignature, CancellationToken ct = default)
    {
        // The token signs between the prepare answer and this call.
        DesktopLog.RedirectTokenSignDone(sessionId, _sincePrepare.ElapsedMilliseconds);
        var watch = Stopwatch.StartNew();
        var completed = await SendAsync<RedirectSignCompleteResponse>(HttpMethod.Post, sessionId, "/complete",
            new RedirectSignCompleteRequest(Convert.ToBase64String(rawSignature)), ct).ConfigureAwait(false);
        DesktopLog.RedirectCompleteDone(sessionId, watch.ElapsedMilliseconds);
        return new RedirectCompleteResult(completed.Status, completed.SuccessRedirectUrl);
    }

    /// <summary>Cancels the session on the server, which tells the integrator.</summary>
    public Task CancelAsync(string sessionId, CancellationToken ct = default) =>
        SendAsync<RedirectSignCancelResponse>(HttpMethod.Post, sessionId, "/cancel", new { }, ct);

    /// <summary>
    /// One call; a server error, an unreachable server or an unreadable answer becomes a
    /// <see cref="RedirectSignClientException"/>, while a cancelled <paramref name="ct"/> stays an
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string sessionId, string action, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Uri.EscapeDataString(sessionId) + action);
        if (body is not null)
            request.Content = JsonContent.Create(body);
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                throw new RedirectSignClientException(
                    $"Sunucu isteği reddetti ({error?.Error ?? ((int)response.StatusCode).ToString()}): {error?.Message ?? response.ReasonPhrase}");
            }
            return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false)
                ?? throw new RedirectSignClientException("Sunucudan boş yanıt geldi.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new RedirectSignClientException("Sunucu zamanında yanıt vermedi.");
        }
        catch (HttpRequestException ex)
        {
            throw new RedirectSignClientException("Sunucuya ulaşılamadı: " + ex.Message, ex);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new RedirectSignClientException("Sunucunun yanıtı okunamadı.", ex);
        }
    }

    private static async Task<RedirectSignErrorResponse?> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<RedirectSignErrorResponse>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}

/// <summary>An HTTP or API failure of <see cref="RedirectSignClient"/>, with a message for the user.</summary>
public sealed class RedirectSignClientException(string message, Exception? inner = null) : Exception(message, inner);
