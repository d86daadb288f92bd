/* ----------------------------------------------------------------------
 * Unified webhook trigger spec — C# DTOs.
 * ---------------------------------------------------------------------- */

namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Retry and Signing default to null, so a spec can be built from the first five values alone, and
/// code that reads a spec must handle either being absent.
/// </summary>
public sealed record WebhookSpec(
    string Version,
    string WebhookUrl,
    WebhookAuth Auth,
    WebhookPayload Payload,
    WebhookExpectedResponse ExpectedResponse,
    WebhookRetry? Retry = null,
    WebhookSigning? Signing = null);

public sealed record WebhookAuth(
    string Type,
    string TokenSource,
    string HeaderName,
    string StaticTokenKey);

public sealed record WebhookPayload(
    string Schema,
    string[] ExtraFields);

/// <summary>
/// SuccessStatus holds an array of status codes rather than a single one.
/// </summary>
public sealed record WebhookExpectedResponse(
    int[] SuccessStatus,
    string EchoField);

/// <summary>
/// MaxAttempts is nullable, so a retry block can list backoff delays without giving an attempt
/// count.
/// </summary>
public sealed record WebhookRetry(
    int? MaxAttempts,
    int[] BackoffSeconds);

public sealed record WebhookSigning(
    string HmacSecret,
    string HeaderName);
