namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Response returned after a relay session is completed.
/// </summary>
/// <param name="Status">Current session status.</param>
/// <param name="SuccessRedirectUrl">URL to open after successful completion.</param>
/// <param name="ContentType">Optional content type hint.</param>
/// <param name="FileExtension">Optional file extension hint.</param>
/// <param name="ReturnMode">Optional return-mode hint from relay-compatible clients.</param>
/// <param name="Timestamped">Whether the signature is timestamped.</param>
public sealed record RedirectSignCompleteResponse(
    string Status,
    string SuccessRedirectUrl,
    string? ContentType = null,
    string? FileExtension = null,
    string? ReturnMode = null,
    bool Timestamped = false);
