namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Store of webhook delivery jobs.
/// </summary>
/// <remarks>Only what start-up needs so far: the on-disk store is left for the bridge issue (9).</remarks>
public sealed class WebhookQueue
{
    /// <summary>Reloads the jobs of an earlier session; returns how many.</summary>
    public int RestoreFromDisk() => 0;

    /// <summary>The job, or null when the id is unknown.</summary>
    public WebhookJob? Load(string jobId) => null;

    public void Enqueue(WebhookJob job) => throw new NotImplementedException("Webhook queue: bridge issue 9.");

    /// <summary>Requeues a failed job; null when it is no longer failed.</summary>
    public WebhookJob? ManualRetry(string jobId) => null;
}
