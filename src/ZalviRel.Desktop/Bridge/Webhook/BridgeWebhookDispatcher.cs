namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Background delivery of queued webhook jobs: every due job is POSTed, failures are retried after
/// the spec's backoff until its attempts run out. <c>onAttempt</c> hears of every attempt,
/// <c>onTerminalFailure</c> of a job that failed for good.
/// </summary>
public sealed class BridgeWebhookDispatcher : IAsyncDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly WebhookQueue _queue;
    private readonly BridgeWebhookService _service;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Action<WebhookDeliveryReport> _onAttempt;
    private readonly Action<WebhookJob> _onTerminalFailure;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public BridgeWebhookDispatcher(
        WebhookQueue queue,
        BridgeWebhookService service,
        HttpClient? httpClient,
        Action<WebhookDeliveryReport> onAttempt,
        Action<WebhookJob> onTerminalFailure)
    {
        _queue = queue;
        _service = service;
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _onAttempt = onAttempt;
        _onTerminalFailure = onTerminalFailure;
    }

    /// <summary>Starts the loop on the thread pool; it ends when <paramref name="ct"/> fires or on dispose.</summary>
    public Task RunAsync(CancellationToken ct)
    {
        var token = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token).Token;
        return _loop = Task.Run(() => LoopAsync(token), CancellationToken.None);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                foreach (var job in _queue.TakeDue(DateTimeOffset.UtcNow))
                    await DeliverAsync(job, ct).ConfigureAwait(false);
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A job cut off mid-attempt stays "delivering" on disk and is queued again at the next start.
        }
    }

    private async Task DeliverAsync(WebhookJob job, CancellationToken ct)
    {
        var context = new WebhookDeliveryContext(job.JobId, job.DocumentId, job.EnqueuedAt, ForwardedAuthorization: job.ForwardedAuthorization);
        var result = await _service.DeliverAsync(_http, job.Spec, job.Format, job.SignedContentBase64 ?? "", context, ct).ConfigureAwait(false);

        // Without a retry section there is one attempt; without MaxAttempts, one more than the backoffs.
        var retry = job.Spec.Retry;
        var backoff = retry?.BackoffSeconds ?? [];
        var maxAttempts = retry is null ? 1 : retry.MaxAttempts ?? backoff.Length + 1;
        var now = DateTimeOffset.UtcNow;
        var failed = false;
        _queue.Update(job, j =>
        {
            j.Attempts++;
            (j.LastAttemptAt, j.LastResponseStatus, j.LastError) = (now, result.WebhookStatus, result.Error);
            if (result.Success)
                (j.Status, j.NextAttemptAt) = (WebhookJobStatus.Delivered, null);
            else if (j.Attempts >= maxAttempts)
                (j.Status, j.NextAttemptAt, failed) = (WebhookJobStatus.Failed, null, true);
            else
                (j.Status, j.NextAttemptAt) = (WebhookJobStatus.Queued,
                    now.AddSeconds(backoff.Length == 0 ? 0 : backoff[Math.Min(j.Attempts, backoff.Length) - 1]));
        });

        _onAttempt(new WebhookDeliveryReport(job, result));
        if (failed) _onTerminalFailure(job);
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        if (_ownsHttp) _http.Dispose();
        _stop.Dispose();
    }
}
