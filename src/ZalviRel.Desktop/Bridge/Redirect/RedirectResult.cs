/*
 * Immutable redirect outcome; three factories fix Status and choose which optional fields get
 * values.
 */
namespace ZalviRel.Desktop.Bridge.Redirect;

public sealed record RedirectResult(
    bool Success,
    string Status,
    string? Error,
    string? Message,
    string? SuccessRedirectUrl)
{
    public static RedirectResult Completed(string successRedirectUrl) => new(true, "completed", null, null, successRedirectUrl);
    /// <summary>
    /// Cancellation counts as unsuccessful, with error "user_cancelled" and a fixed message but no
    /// redirect URL.
    /// </summary>
    public static RedirectResult Cancelled() => new(false, "cancelled", "user_cancelled", "İmza iptal edildi.", null);
    public static RedirectResult Fail(string error, string message) => new(false, "error", error, message, null);
}
