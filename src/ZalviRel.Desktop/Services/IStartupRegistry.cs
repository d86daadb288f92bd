namespace ZalviRel.Desktop.Services;

/// <summary>The autostart store <see cref="StartupRegistrar"/> reads and writes.</summary>
internal interface IStartupRegistry
{
    /// <summary>The stored value, or null when there is none.</summary>
    string? Read(string valueName);
    void Write(string valueName, string value);
    void Delete(string valueName);
}
