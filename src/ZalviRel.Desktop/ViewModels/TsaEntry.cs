using ZalviRel.Desktop.Services;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>One TSA in the Settings list; the active one is marked with ★.</summary>
public sealed record TsaEntry(TimestampAuthorityConfig Config, bool IsActive)
{
    public string DisplayName => (IsActive ? "★ " : "") + Config.Name;
}
