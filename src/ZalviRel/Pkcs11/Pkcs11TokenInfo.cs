namespace ZalviRel.Pkcs11;

/// <summary>
/// Human-readable identity of a PKCS#11 token (smart card).
/// </summary>
public sealed record Pkcs11TokenInfo(
    string Label,
    string ManufacturerId,
    string Model,
    string SerialNumber);
