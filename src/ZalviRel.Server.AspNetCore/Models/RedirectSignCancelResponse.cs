namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Response returned after a relay session is canceled.
/// </summary>
/// <param name="Status">Current session status.</param>
public sealed record RedirectSignCancelResponse(string Status);
