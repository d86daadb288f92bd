using ZalviRel.Desktop.Diagnostics;

namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Hands bridge sign requests to the desktop: <see cref="RequestSignAsync"/> raises
/// <see cref="IntentReceived"/> with a <see cref="SignIntent"/> whose completion the approval
/// dialog sets, and waits for it within the caller's token.
/// </summary>
public sealed class BridgeIntentService
{
    /// <summary>Raised on the requesting thread; the handler marshals to the UI itself.</summary>
    public event Action<SignIntent>? IntentReceived;

    /// <exception cref="OperationCanceledException">The caller's token fired first.</exception>
    public async Task<SignIntentResult> RequestSignAsync(
        string contentBase64, string format, string? origin, CancellationToken ct, string? documentUri = null)
    {
        var intent = new SignIntent(contentBase64, format, origin ?? "",
            new TaskCompletionSource<SignIntentResult>(TaskCreationOptions.RunContinuationsAsynchronously),
            documentUri);
        DesktopLog.BridgeIntent(intent.Origin, format, intent.ContentLengthBytes);
        IntentReceived?.Invoke(intent);
        var result = await intent.Tcs.Task.WaitAsync(ct).ConfigureAwait(false);
        DesktopLog.BridgeIntentResult(result.Approved, result.Error);
        return result;
    }
}
