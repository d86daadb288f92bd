namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>POSTs a signed result as its <see cref="WebhookSpec"/> says.</summary>
/// <remarks>Left for the bridge issue (9).</remarks>
public sealed class BridgeWebhookService
{
}

/// <summary>Background delivery of queued webhook jobs, with the spec's retries.</summary>
/// <remarks>Only what start-up needs so far: the delivery loop is left for the bridge issue (9).</remarks>
public sealed class BridgeWebhookDispatcher : IAsyncDisposable
{
    public BridgeWebhookDispatcher(
        WebhookQueue queue,
        BridgeWebhookService service,
        HttpClient? httpClient,
        Action<WebhookDeliveryReport> onAttempt,
        Action<WebhookJob> onTerminalFailure)
    {
    }

    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>Fetches the <see cref="WebhookSpec"/> from a discovery URL.</summary>
/// <remarks>Left for the bridge issue (9).</remarks>
public sealed class WebhookDiscoveryClient
{
    public WebhookDiscoveryClient(HttpClient? httpClient, bool allowInsecure)
    {
    }

    public Task<WebhookSpec> FetchAsync(Uri discoveryUri, CancellationToken ct) =>
        throw new NotImplementedException("Webhook discovery: bridge issue 9.");
}
