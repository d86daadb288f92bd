namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// JSON body of <c>POST /v1/verify</c>.
/// </summary>
/// <param name="Content">The signed content (CMS, XML or PDF), Base64; for a detached CAdES, the signed data.</param>
/// <param name="DetachedSignature">Optional detached CMS signature, Base64.</param>
/// <param name="ExpectedFormat">Optional: cades | xades | pades (auto-detected when omitted).</param>
public sealed record VerifyJsonRequest(string Content, string? DetachedSignature = null, string? ExpectedFormat = null);
