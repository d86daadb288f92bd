namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Köprü için süreç genelinde paylaşılan çalışma zamanı nesneleri.
/// </summary>
public static class BridgeRuntime
{
    /// <summary>
    /// A single instance is shared by the whole process, so anything recorded through it is visible
    /// to every caller.
    /// </summary>
    public static BridgeAuditService Audit { get; } = new();
}
