namespace ZalviRel.Server.RedirectSession;

/// <summary>The requested AdES signature format.</summary>
public enum RedirectSignatureFormat
{
    /// <summary>CAdES flow.</summary>
    Cades,
    /// <summary>XAdES flow.</summary>
    Xades,
}

/// <summary>
/// The requested AdES conformance level.
/// </summary>
public enum RedirectSignatureLevel
{
    /// <summary>CAdES-BES: no timestamp.</summary>
    Bes,
    /// <summary>CAdES-T: requires timestamp.</summary>
    T,
    /// <summary>ES-X Long: requires timestamp + Certificate Values + Revocation Values.</summary>
    EsXLong,
}

/// <summary>The parsed form of the <c>signatureProfile</c> string ("XAdES-BES", "CAdES-T", ...).</summary>
public readonly record struct RedirectSignatureProfile(
    RedirectSignatureFormat Format,
    RedirectSignatureLevel Level,
    string Canonical)
{
    /// <summary>The default when no valid <c>signatureProfile</c> is supplied: CAdES-BES.</summary>
    public static readonly RedirectSignatureProfile Default =
        new(RedirectSignatureFormat.Cades, RedirectSignatureLevel.Bes, "CAdES-BES");

    /// <summary>
    /// ESXLong counts as timestamped too, so timestamp checks should use this rather than comparing
    /// Level with T.
    /// </summary>
    public bool IsTimestamped => Level is RedirectSignatureLevel.T or RedirectSignatureLevel.EsXLong;

    public bool IsLongTerm => Level == RedirectSignatureLevel.EsXLong;

    /// <summary>
    /// Parses a <c>signatureProfile</c> value, tolerating case and the documented short aliases. Blank
    /// input parses to <see cref="Default"/>.
    /// </summary>
    public static bool TryParse(string? value, out RedirectSignatureProfile profile)
    {
        // Null and whitespace-only input both trim to empty, so they succeed with Default instead
        // of failing.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            profile = Default;
            return true;
        }

        // Matching is on the invariant-uppercased text, so "cades-t" and "CAdES-T" both match.
        // Case labels must stay uppercase or they can never match.
        switch (trimmed.ToUpperInvariant())
        {
            case "CADES-BES":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Cades, RedirectSignatureLevel.Bes, "CAdES-BES");
                return true;
            case "CADES-T":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Cades, RedirectSignatureLevel.T, "CAdES-T");
                return true;
            // Three spellings map to one level, and Canonical always holds the single form
            // "CAdES-ESXLong" whichever alias came in.
            case "CADES-ESXLONG" or "CADES-XL" or "CADES-X-LONG":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Cades, RedirectSignatureLevel.EsXLong, "CAdES-ESXLong");
                return true;
            case "XADES-BES":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Xades, RedirectSignatureLevel.Bes, "XAdES-BES");
                return true;
            case "XADES-T":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Xades, RedirectSignatureLevel.T, "XAdES-T");
                return true;
            case "XADES-ESXLONG" or "XADES-XL" or "XADES-X-LONG":
                profile = new RedirectSignatureProfile(RedirectSignatureFormat.Xades, RedirectSignatureLevel.EsXLong, "XAdES-ESXLong");
                return true;
            // Unrecognized input still sets profile to Default, but returns false so the caller
            // can tell it from blank input.
            default:
                profile = Default;
                return false;
        }
    }

    /// <summary>Like <see cref="TryParse"/> but falls back to <see cref="Default"/> on an unrecognized value.</summary>
    public static RedirectSignatureProfile ParseOrDefault(string? value) =>
        TryParse(value, out var profile) ? profile : Default;
}
