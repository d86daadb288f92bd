namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Request body for the relay-compatible signature-completion endpoint.
/// </summary>
/// <param name="RawSignature">Raw PKCS#7/CAdES signature from the signing process.</param>
public sealed record RedirectSignCompleteRequest(string RawSignature);
