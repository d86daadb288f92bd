namespace ZalviRel.Desktop.Bridge;

/// <summary>The running bridge as <c>/api/status</c> reports it.</summary>
public interface IBridgeService
{
    bool IsRunning { get; }

    /// <summary>The bound loopback port; null while stopped.</summary>
    int? Port { get; }
}

/// <summary>Which of the two kinds a <see cref="BridgeAuditEntry"/> records.</summary>
public enum BridgeAuditEntryKind
{
    HttpRequest,
    WebhookDelivery,
}
