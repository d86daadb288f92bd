namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Outcome of a session lookup — distinguishes "session ID never existed / was purged"
/// from "session existed but has expired".
/// </summary>
public enum SessionLookup
{
    /// <summary>Session ID is unknown to the store.</summary>
    NotFound,
    /// <summary>Session was found but has expired.</summary>
    Expired,
    /// <summary>Session was found and is not yet expired.</summary>
    Active,
}
