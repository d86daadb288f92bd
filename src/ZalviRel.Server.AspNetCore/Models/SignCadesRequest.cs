namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Request body for server-side CAdES signing.
/// </summary>
/// <param name="Content">Content to sign, encoded according to the selected profile.</param>
/// <param name="CertificateAlias">Optional certificate alias. When omitted, the installed-token default alias is used.</param>
/// <param name="Profile">Signature profile: Cades (default) or Cms.</param>
/// <param name="Detached">Whether to create a detached signature.</param>
/// <param name="DigestAlgorithm">Digest algorithm name such as sha256.</param>
public sealed record SignCadesRequest(
    string Content,
    string? CertificateAlias = null,
    string? Profile = null,
    bool Detached = false,
    string? DigestAlgorithm = null);
