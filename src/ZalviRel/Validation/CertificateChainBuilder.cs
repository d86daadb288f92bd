/*
 * Walks from a leaf certificate up through its issuers, one step at a time, by asking an
 * ICertificateResolver about the most recently added certificate. Each answer becomes the next
 * link in a CertificateChain. The resolver alone decides the path. The builder only applies the
 * stop conditions and the depth cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRel.Validation;

/// <summary>
/// Builds a certificate chain from a leaf certificate by repeatedly asking a
/// <see cref="ICertificateResolver"/> for the issuer of each intermediate.
/// </summary>
/// <remarks>
/// <para>
/// .NET's <see cref="X509Chain"/> does its own chain building, but it relies on intermediates
/// being either supplied via <see cref="X509ChainPolicy.ExtraStore"/> (a flat list) or discoverable
/// through the system trust store and AIA fetching. For environments where the issuer is known
/// only via a stable resolver — a signing-folder pattern, an enterprise PKI listing,
/// a website‑per‑provider mapping — a dedicated resolver is the cleanest fit.
/// </para>
/// <para>
/// Walking stops at a self-signed certificate, as soon as the resolver returns null (no further
/// issuer available), when the resolver returns a certificate already in the chain, or when the
/// chain has reached the configured maximum depth. The leaf itself is always included in the result
/// and counts towards that depth.
/// </para>
/// </remarks>
public sealed class CertificateChainBuilder
{
    private readonly ICertificateResolver _resolver;
    /// <summary>
    /// This is the cap on the number of certificates in the result, leaf included. With the default
    /// of 10, the resolver is called at most 9 times.
    /// </summary>
    private readonly int _maxDepth;

    public CertificateChainBuilder(ICertificateResolver resolver, int maxDepth = 10)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        // A depth of at least 1 is required because the leaf alone fills one slot. With maxDepth 1
        // the loop never runs and the chain is just the leaf.
        if (maxDepth < 1) throw new ArgumentOutOfRangeException(nameof(maxDepth));
        _resolver = resolver;
        _maxDepth = maxDepth;
    }

    public async Task<CertificateChain> BuildAsync(X509Certificate2 leaf, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(leaf);

        var chain = new List<X509Certificate2> { leaf };
        var current = leaf;

        // Count is checked before resolving, so the cap counts certificates, not resolver calls.
        // With maxDepth 3 and a resolver that never stops, the result is the leaf plus two
        // issuers.
        while (chain.Count < _maxDepth)
        {
            // Self-signed = issuer is the subject itself (root terminates the chain).
            if (IsSelfSigned(current)) break;

            var issuer = await _resolver.ResolveIssuerAsync(current, cancellationToken).ConfigureAwait(false);
            // A null issuer ends the walk quietly. The returned chain may then stop short of a
            // self-signed certificate, and nothing in the result marks that.
            if (issuer is null) break;
            // Defensive: if the resolver returns the same cert (or a logical cycle), break.
            if (chain.Any(c => c.Thumbprint == issuer.Thumbprint)) break;

            // This line is reached only after the thumbprint check, so each certificate appears
            // once. A cycle such as A, B, A stops with the chain [A, B].
            chain.Add(issuer);
            current = issuer;
        }

        return new CertificateChain(chain);
    }

    /// <summary>
    /// Compares the encoded subject and issuer names byte for byte without checking any signature.
    /// Any certificate whose two names match therefore ends the walk.
    /// </summary>
    private static bool IsSelfSigned(X509Certificate2 cert) =>
        cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData);
}
