using System.Text.Json;

namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Store of webhook delivery jobs, kept on disk (<c>webhook-jobs.json</c>) beside the other settings
/// files so jobs survive a restart. The controllers, the dispatcher and the UI share it; every
/// change happens under one lock and is written through.
/// </summary>
public sealed class WebhookQueue
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly string _filePath;
    private readonly object _lock = new();
    private readonly Dictionary<string, WebhookJob> _jobs = [];

    public WebhookQueue()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DorsaFen", "Sign");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "webhook-jobs.json");
    }

    /// <summary>Reloads the jobs of an earlier session; returns how many are still pending.</summary>
    /// <remarks>A job cut off mid-attempt by the last exit is queued again.</remarks>
    public int RestoreFromDisk()
    {
        lock (_lock)
        {
            if (!File.Exists(_filePath)) return 0;
            List<WebhookJob>? loaded;
            try { loaded = JsonSerializer.Deserialize<List<WebhookJob>>(File.ReadAllText(_filePath), Json); }
            catch (JsonException) { return 0; }
            foreach (var job in loaded ?? [])
            {
                if (job.Status == WebhookJobStatus.Delivering) job.Status = WebhookJobStatus.Queued;
                _jobs[job.JobId] = job;
            }
            return _jobs.Values.Count(j => j.Status == WebhookJobStatus.Queued);
        }
    }

    /// <summary>The job, or null when the id is unknown.</summary>
    public WebhookJob? Load(string jobId)
    {
        lock (_lock) return _jobs.GetValueOrDefault(jobId);
    }

    public void Enqueue(WebhookJob job)
    {
        lock (_lock)
        {
            _jobs.Add(job.JobId, job);
            Save();
        }
    }

    /// <summary>Requeues a failed job; null when it is no longer failed.</summary>
    /// <remarks>The job gets the spec's attempts again.</remarks>
    public WebhookJob? ManualRetry(string jobId)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(jobId, out var job) || job.Status != WebhookJobStatus.Failed) return null;
            (job.Status, job.Attempts, job.NextAttemptAt) = (WebhookJobStatus.Queued, 0, null);
            Save();
            return job;
        }
    }

    /// <summary>Queued jobs whose next attempt is due, marked as delivering.</summary>
    public IReadOnlyList<WebhookJob> TakeDue(DateTimeOffset now)
    {
        lock (_lock)
        {
            var due = _jobs.Values
                .Where(j => j.Status == WebhookJobStatus.Queued && (j.NextAttemptAt ?? DateTimeOffset.MinValue) <= now)
                .ToList();
            if (due.Count == 0) return due;
            foreach (var job in due) job.Status = WebhookJobStatus.Delivering;
            Save();
            return due;
        }
    }

    /// <summary>Applies a change to a job and writes the store.</summary>
    public void Update(WebhookJob job, Action<WebhookJob> change)
    {
        lock (_lock)
        {
            change(job);
            Save();
        }
    }

    private void Save() =>
        File.WriteAllText(_filePath, JsonSerializer.Serialize(_jobs.Values.ToList(), Json));
}
