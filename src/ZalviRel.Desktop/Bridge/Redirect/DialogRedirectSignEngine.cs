/*
 * Runs the interactive part of a redirect sign. Fetching session info goes straight to a
 * short-lived RedirectSignClient. Signing builds a RedirectSignViewModel and dialog on the
 * Avalonia UI thread, then waits for the view model's result through a TaskCompletionSource. The
 * caller's token is wired to vm.Cancel, so a coordinator cancel or shutdown also reaches the
 * dialog. A user cancel is forwarded to the server before returning, and the sign client stays
 * alive until that call finishes.
 */
using ZalviRel.Desktop.Diagnostics;
using ZalviRel.Desktop.ViewModels;
using ZalviRel.Desktop.Views;

namespace ZalviRel.Desktop.Bridge.Redirect;

/// <summary>Real implementation: Avalonia dialog + <see cref="Services.TokenDiscoveryService"/>.</summary>
public sealed class DialogRedirectSignEngine : IRedirectSignEngine
{
    /// <summary>
    /// Read at each SignAsync call rather than once in the constructor; a null answer means the UI
    /// is not ready and yields UI_NOT_READY.
    /// </summary>
    private readonly Func<Services.TokenDiscoveryService?> _discovery;

    public DialogRedirectSignEngine(Func<Services.TokenDiscoveryService?> discovery)
    {
        _discovery = discovery ?? throw new ArgumentNullException(nameof(discovery));
    }

    public async Task<Services.RedirectSessionInfoResult> FetchInfoAsync(string serverBaseUrl, string sessionId, CancellationToken ct)
    {
        // A separate client for each info fetch, disposed as soon as the response arrives; signing
        // creates its own.
        using var client = new Services.RedirectSignClient(serverBaseUrl);
        return await client.GetSessionInfoAsync(sessionId, ct).ConfigureAwait(false);
    }

    public async Task<RedirectResult> SignAsync(string serverBaseUrl, string sessionId,
        Services.RedirectSessionInfoResult info, CancellationToken ct)
    {
        var discovery = _discovery();
        if (discovery is null)
        {
            DesktopLog.Warn("redirect.sign rejected sid=" + LogRedaction.SessionId(sessionId) + ": UI not ready");
            return RedirectResult.Fail("UI_NOT_READY", "Uygulama henüz hazır değil, birkaç saniye sonra tekrar deneyin.");
        }

        var client = new Services.RedirectSignClient(serverBaseUrl);
        // RunContinuationsAsynchronously keeps SignAsync's continuation from running inline on the
        // UI thread inside TrySetResult.
        var completion = new TaskCompletionSource<RedirectSignOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);

        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            RedirectSignDialog? dialog = null;
            try
            {
                var vm = new RedirectSignViewModel(discovery, client, sessionId, info);
                dialog = new RedirectSignDialog { DataContext = vm };
                Foreground.WindowActivator.ShowAndFocus(dialog);
                // Cancelling ct routes to vm.Cancel. The registration is removed as soon as the
                // result arrives, so a later cancel no longer reaches the view model.
                using (ct.Register(() => vm.Cancel()))
                {
                    // ConfigureAwait(true) resumes on the UI thread, so the finally block closes
                    // the dialog there.
                    completion.TrySetResult(await vm.Result.ConfigureAwait(true));
                }
            }
            catch (Exception ex)
            {
                DesktopLog.Error("redirect sign dialog failed", ex);
                completion.TrySetException(ex);
            }
            finally
            {
                if (dialog?.IsVisible == true)
                {
                    dialog.Close();
                }
            }
        });

        try
        {
            var outcome = await completion.Task.ConfigureAwait(false);
            if (outcome.Success)
            {
                DesktopLog.RedirectCertSelected(sessionId, outcome.SignerSubject);
                return RedirectResult.Completed(outcome.SuccessRedirectUrl);
            }
            // Only the exact "user_cancelled" error counts as a cancel; a null error becomes
            // SIGN_FAILED. A cancel also cancels the server's session, so the integrator learns of it.
            if (outcome.Error == "user_cancelled")
                await CancelOnServerAsync(client, sessionId).ConfigureAwait(false);
            return outcome.Error == "user_cancelled"
                ? RedirectResult.Cancelled()
                : RedirectResult.Fail(outcome.Error ?? "SIGN_FAILED", "İmza tamamlanamadı.");
        }
        finally
        {
            // Disposed only here, after the dialog has finished and any server cancel has run,
            // since both use this client.
            client.Dispose();
        }
    }

    /// <summary>A failed server cancel is only logged: the user's cancel stands either way.</summary>
    private static async Task CancelOnServerAsync(Services.RedirectSignClient client, string sessionId)
    {
        try
        {
            await client.CancelAsync(sessionId).ConfigureAwait(false);
        }
        catch (Services.RedirectSignClientException ex)
        {
            DesktopLog.Warn("redirect.cancel on server failed sid=" + LogRedaction.SessionId(sessionId) + ": " + ex.Message);
        }
    }
}
