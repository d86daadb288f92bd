/*
 * Immutable record describing a server certificate's identity, validity window, and default or
 * demo flags.
 */
using System;

namespace ZalviRel.Server.AspNetCore.Certificates;

/// <summary>
/// Positional record: equality compares all nine values.
/// </summary>
public sealed record ServerCertificateInfo(
    string Alias,
    string Subject,
    string Issuer,
    string SerialNumber,
    string Thumbprint,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter,
    bool IsDefault,
    bool IsDemo);
