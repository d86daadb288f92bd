namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Error response payload for relay-compatible endpoints.
/// </summary>
/// <param name="Error">Stable relay error code.</param>
/// <param name="Message">Human-readable error message.</param>
public sealed record RedirectSignErrorResponse(string Error, string Message);
