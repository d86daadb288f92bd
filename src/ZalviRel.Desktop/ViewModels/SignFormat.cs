namespace ZalviRel.Desktop.ViewModels;

/// <summary>Signature format of a queued file, chosen from its extension.</summary>
public enum SignFormat
{
    Cades,
    Pades,
    Xades,
}
