using System.Net.Http.Json;
using System.Text.Json;

namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Fetches the <see cref="WebhookSpec"/> from a discovery URL (GET, JSON). Only https unless
/// <c>allowInsecure</c>; which hosts may be asked is the caller's check.
/// </summary>
public sealed class WebhookDiscoveryClient(HttpClient? httpClient, bool allowInsecure)
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <exception cref="WebhookSecurityException">The URL is not https.</exception>
    /// <exception cref="WebhookDiscoveryException">The fetch failed or the answer is no spec.</exception>
    public async Task<WebhookSpec> FetchAsync(Uri discoveryUri, CancellationToken ct)
    {
        if (discoveryUri.Scheme != Uri.UriSchemeHttps && !allowInsecure)
            throw new WebhookSecurityException("Discovery URL must use https: " + discoveryUri);

        WebhookSpec? spec;
        try
        {
            using var response = await (httpClient ?? SharedHttp).GetAsync(discoveryUri, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            spec = await response.Content.ReadFromJsonAsync<WebhookSpec>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new WebhookDiscoveryException("Discovery failed: " + ex.Message, ex);
        }

        if (spec is null || spec.Auth is null || spec.Payload is null || spec.ExpectedResponse is null
            || !Uri.TryCreate(spec.WebhookUrl, UriKind.Absolute, out _))
            throw new WebhookDiscoveryException("Discovery answer is not a webhook spec (webhookUrl, auth, payload, expectedResponse).");
        return spec;
    }
}
