using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// POSTs a signed result as its <see cref="WebhookSpec"/> says: the auth header, the payload
/// (schema, signed content, the extra fields asked for), the HMAC header and the expected response.
/// </summary>
public sealed class BridgeWebhookService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One delivery attempt; transport failures and a spec whose headers cannot be set come back as an unsuccessful result with status 0.</summary>
    public async Task<WebhookDeliveryResult> DeliverAsync(
        HttpClient http, WebhookSpec spec, string format, string signedContentBase64,
        WebhookDeliveryContext context, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var body = BuildPayload(spec.Payload, format, signedContentBase64, context);
        using var request = new HttpRequestMessage(HttpMethod.Post, spec.WebhookUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };

        try
        {
            AddAuth(request, spec.Auth, context);
            // Lower-case hex HMAC-SHA256 of the body under the spec's secret.
            if (spec.Signing is { } signing)
                request.Headers.TryAddWithoutValidation(signing.HeaderName, Convert.ToHexStringLower(
                    HMACSHA256.HashData(Encoding.UTF8.GetBytes(signing.HmacSecret), Encoding.UTF8.GetBytes(body))));
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var error = CheckResponse(spec.ExpectedResponse, status, text, context.JobId);
            return new WebhookDeliveryResult(error is null, status, sw.ElapsedMilliseconds, error);
        }
        catch (Exception ex) when (ex is HttpRequestException or ArgumentException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new WebhookDeliveryResult(false, 0, sw.ElapsedMilliseconds, ex.Message);
        }
    }

    /// <summary>
    /// The schema, job id, format and signed content, then each extra field the spec names that the
    /// context holds (documentId, signedAt, signer).
    /// </summary>
    private static string BuildPayload(WebhookPayload payload, string format, string signedContentBase64, WebhookDeliveryContext context)
    {
        var fields = new Dictionary<string, object?>
        {
            ["schema"] = payload.Schema,
            ["jobId"] = context.JobId,
            ["format"] = format,
            ["signedContentBase64"] = signedContentBase64,
        };
        foreach (var name in payload.ExtraFields ?? [])
        {
            object? value = name switch
            {
                "documentId" => context.DocumentId,
                "signedAt" => context.SignedAt,
                "signer" => context.Signer,
                _ => null,
            };
            if (value is not null) fields[name] = value;
        }
        return JsonSerializer.Serialize(fields, Json);
    }

    /// <summary>
    /// Type "none" sends nothing; otherwise the token is the static one (token source "static") or
    /// the Authorization header the signing request came with, under the spec's header name; a
    /// "bearer" type gets the "Bearer " prefix it lacks.
    /// </summary>
    private static void AddAuth(HttpRequestMessage request, WebhookAuth auth, WebhookDeliveryContext context)
    {
        if (string.IsNullOrEmpty(auth.Type) || string.Equals(auth.Type, "none", StringComparison.OrdinalIgnoreCase)) return;
        var token = string.Equals(auth.TokenSource, "static", StringComparison.OrdinalIgnoreCase)
            ? auth.StaticTokenKey
            : context.ForwardedAuthorization;
        if (string.IsNullOrEmpty(token)) return;
        if (string.Equals(auth.Type, "bearer", StringComparison.OrdinalIgnoreCase)
            && !token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = "Bearer " + token;
        request.Headers.TryAddWithoutValidation(string.IsNullOrEmpty(auth.HeaderName) ? "Authorization" : auth.HeaderName, token);
    }

    /// <summary>
    /// Null when the answer is what the spec expects: one of its success statuses (any 2xx when it
    /// lists none) and, when it names an echo field, that field of the JSON answer holding the job id.
    /// </summary>
    private static string? CheckResponse(WebhookExpectedResponse expected, int status, string body, string? jobId)
    {
        var ok = expected.SuccessStatus is { Length: > 0 } statuses ? statuses.Contains(status) : status is >= 200 and < 300;
        if (!ok) return $"HTTP {status}";
        if (string.IsNullOrEmpty(expected.EchoField)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(expected.EchoField, out var echo)
                && echo.ValueKind == JsonValueKind.String && echo.GetString() == jobId)
                return null;
        }
        catch (JsonException) { }
        return $"answer does not echo the job id in '{expected.EchoField}'";
    }
}
