namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Yerel köprü altyapısının yapılandırması.
/// </summary>
public sealed class BridgeOptions
{
    /// <summary>
    /// When false, none of the port, origin, rate or redirect settings below take effect.
    /// </summary>
    public bool EnableBridge { get; set; } = true;

    /// <summary>Sırayla denenecek loopback portları.</summary>
    public int[] PortRange { get; set; } = new[] { 13013, 13014, 13015 };

    /// <summary>
    /// CORS için izin verilen 'Origin' değerleri.
    /// </summary>
    public List<string> AllowedOrigins { get; set; } = new() { "https://portal.example" };

    /// <summary>Süreç-içi hız sınırı: zaman dilimi başına en fazla istek sayısı.</summary>
    public int RateLimitPerMinute { get; set; } = 60;

    /// <summary>Süreç-içi hız sınırı zaman dilimi.</summary>
    public TimeSpan RateLimitWindow { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Hash rotası için ayrı, daha küçük istek bütçesi (dakika başına).</summary>
    public int HashRateLimitPerMinute { get; set; } = 30;

    /// <summary>Yönlendirmeli imzalama için varsayılan sunucu taban URL'i.</summary>
    public string RedirectServerBaseUrl { get; set; } = "https://api.portal.example";

    /// <summary>
    /// Yönlendirmeli imzalamada izin verilen sunucu host adları.
    /// </summary>
    public List<string> RedirectAllowedServerHosts { get; set; } = new() { "api.portal.example", "portal.example" };
}
