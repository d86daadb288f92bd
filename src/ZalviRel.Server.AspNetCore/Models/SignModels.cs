namespace ZalviRel.Server.AspNetCore.Models;

/// <summary>
/// Error response payload of the server-side signing endpoints.
/// </summary>
/// <param name="Error">Stable error code.</param>
/// <param name="Message">Human-readable error message.</param>
public sealed record SignErrorResponse(string Error, string Message);

/// <summary>
/// Response of server-side CAdES signing.
/// </summary>
/// <param name="SignedContent">The CMS signature, Base64.</param>
/// <param name="Container">Always "CAdES".</param>
/// <param name="Profile">BES, T or ESXLong.</param>
/// <param name="CertificateThumbprint">Thumbprint of the server certificate that signed.</param>
/// <param name="CertificateSubject">Subject of that certificate.</param>
public sealed record SignCadesResponse(
    string SignedContent,
    string Container,
    string Profile,
    string CertificateThumbprint,
    string CertificateSubject);

/// <summary>
/// Request body for server-side XAdES signing.
/// </summary>
/// <param name="Content">XML (or, for enveloping and detached, any content) to sign, Base64.</param>
/// <param name="CertificateAlias">Optional server certificate alias; the registry default when omitted.</param>
/// <param name="Variant">Enveloped (default), Enveloping or Detached.</param>
/// <param name="DigestAlgorithm">SHA256 (default), SHA384 or SHA512.</param>
/// <param name="DocumentUri">The URI the Reference records; required for Detached.</param>
public sealed record SignXadesRequest(
    string Content,
    string? CertificateAlias = null,
    string? Variant = null,
    string? DigestAlgorithm = null,
    string? DocumentUri = null);

/// <summary>
/// Response of server-side XAdES signing.
/// </summary>
/// <param name="SignedContent">The signed XML, Base64.</param>
/// <param name="Container">Always "XAdES".</param>
/// <param name="Variant">Enveloped, Enveloping or Detached.</param>
/// <param name="CertificateThumbprint">Thumbprint of the server certificate that signed.</param>
/// <param name="CertificateSubject">Subject of that certificate.</param>
public sealed record SignXadesResponse(
    string SignedContent,
    string Container,
    string Variant,
    string CertificateThumbprint,
    string CertificateSubject);

/// <summary>
/// Request body for upgrading a CAdES-BES signature to CAdES-T.
/// </summary>
/// <param name="CadesBes">The CAdES-BES CMS, Base64; exactly one signer.</param>
/// <param name="ImprintHashAlgorithm">Timestamp imprint hash: SHA256 (default), SHA384 or SHA512.</param>
public sealed record TimestampRequest(string CadesBes, string? ImprintHashAlgorithm = null);

/// <summary>
/// Response of the timestamp upgrade.
/// </summary>
/// <param name="CadesT">The CAdES-T CMS, Base64.</param>
/// <param name="Profile">Always "CAdES-T".</param>
public sealed record TimestampResponse(string CadesT, string Profile);
