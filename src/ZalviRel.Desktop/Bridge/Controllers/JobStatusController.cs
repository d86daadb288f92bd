using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ZalviRel.Desktop.Bridge.Webhook;

namespace ZalviRel.Desktop.Bridge.Controllers;

/// <summary>
/// Webhook teslimat işlerinin durumunu sorgulamaya ve başarısız olmuş bir işi
/// manuel olarak yeniden kuyruğa almaya ayrılan
/// denetleyici: <c>GET /api/sign/status?jobId=</c> ve <c>POST /api/sign/retry?jobId=</c>.
/// </summary>
[ApiController]
[Route("api/sign")]
public sealed class JobStatusController : ControllerBase
{
    /// <summary>
    /// The queue is optional; when it is not registered, both endpoints answer 503 before looking
    /// at the job id.
    /// </summary>
    private readonly WebhookQueue? _queue;

    public JobStatusController(WebhookQueue? queue = null)
    {
        _queue = queue;
    }

    [HttpGet("status")]
    public IActionResult GetStatus([FromQuery] string? jobId)
    {
        if (_queue is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "webhook_queue_unavailable" });
        }

        if (string.IsNullOrWhiteSpace(jobId))
        {
            return BadRequest(new { error = "missing_job_id", message = "?jobId= zorunlu." });
        }

        // Load returns null for an unknown id, which maps to 404.
        var job = _queue.Load(jobId);
        if (job is null)
        {
            return NotFound(new { error = "job_not_found", jobId });
        }

        return Ok(BuildResponse(job));
    }

    /// <summary>
    /// Durumu <c>failed</c> olan bir işi aynı <c>jobId</c> ile
    /// yeniden kuyruğa alır. Yalnız durumu <c>failed</c> olan işler kabul edilir; diğer
    /// durumlar için 409 döner.
    /// </summary>
    [HttpPost("retry")]
    public IActionResult Retry([FromQuery] string? jobId)
    {
        if (_queue is null)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new { error = "webhook_queue_unavailable" });
        }

        if (string.IsNullOrWhiteSpace(jobId))
        {
            return BadRequest(new { error = "missing_job_id", message = "?jobId= zorunlu." });
        }

        var job = _queue.Load(jobId);
        if (job is null)
        {
            return NotFound(new { error = "job_not_found", jobId });
        }

        // Only a job in the Failed state can be retried; any other state returns 409 with the
        // current state in lower case. For example, a Queued job yields status "queued".
        if (job.Status != WebhookJobStatus.Failed)
        {
            return Conflict(new
            {
                error = "job_not_retryable",
                jobId,
                status = job.Status.ToString().ToLowerInvariant(),
                message = "Yalnız 'failed' durumundaki işler manuel olarak yeniden denenebilir."
            });
        }

        // The state is checked again inside ManualRetry. A null result means the job changed after
        // Load, so the answer is 409 rather than 404.
        var retried = _queue.ManualRetry(jobId);
        if (retried is null)
        {
            // Yükleme ile yeniden kuyruğa alma arasında iş değişti (örn. eş zamanlı iki retry çağrısı).
            return Conflict(new { error = "retry_failed", jobId });
        }

        return Ok(BuildResponse(retried));
    }

    /// <summary>
    /// Status and retry share this shape, so a client reads the same fields from both. Status names
    /// are lower-cased from the enum name.
    /// </summary>
    private static object BuildResponse(WebhookJob job)
        => new
        {
            jobId = job.JobId,
            status = job.Status.ToString().ToLowerInvariant(),
            attempts = job.Attempts,
            lastAttemptAt = job.LastAttemptAt,
            lastResponseStatus = job.LastResponseStatus,
            nextAttemptAt = job.NextAttemptAt,
            webhookUrl = job.WebhookUrl,
            documentId = job.DocumentId,
            lastError = job.LastError
        };
}
