using System.Reflection;
using ZalviRel.Pkcs11;

namespace ZalviRel.Desktop.Services;

/// <summary>
/// A PKCS#11 driver on disk: a friendly name and the absolute path to its native library.
/// </summary>
/// <param name="DisplayName">Human-readable driver name.</param>
/// <param name="Path">Absolute filesystem path to the native DLL.</param>
public sealed record DiscoveredDriver(string DisplayName, string Path);

/// <summary>
/// One PKCS#11 slot paired with the driver/module that owns it.
/// </summary>
/// <param name="Module">The <see cref="Pkcs11Module"/> instance that exposed this slot.</param>
/// <param name="Slot">Snapshot of the slot's information at discovery time.</param>
/// <param name="DriverName">Friendly name of the driver that exposed this slot.</param>
/// <param name="DriverPath">Absolute path to the DLL that owns this slot.</param>
public sealed record DiscoveredToken(
    Pkcs11Module Module,
    Pkcs11SlotInfo Slot,
    string DriverName,
    string DriverPath);

/// <summary>
/// Snapshot delta for one polling tick: the current set of tokens, the keys that
/// were added and removed, and whether this is the first snapshot.
/// </summary>
public sealed record TokenChangeEvent(
    IReadOnlyList<DiscoveredToken> Current,
    IReadOnlyList<string> AddedKeys,
    IReadOnlyList<string> RemovedKeys,
    bool IsFirstSnapshot);
