/*
 * Builds the certificate chain for a leaf once, in the constructor, and exposes each element as a
 * CertificateNode with its own status text. Revocation checks and certificate downloads are off,
 * so only certificates already on this machine are used, and the chain may stop short of a root.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>
/// A certificate's chain, leaf to root, as this machine can build it; a chain that does not
/// reach a trusted root carries a warning.
/// </summary>
public sealed class CertificateChainViewModel : ViewModelBase
{
    public ObservableCollection<CertificateNode> Chain { get; } = new();
    public string? ChainWarning { get; }

    public CertificateChainViewModel(X509Certificate2 leaf)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        // When Build fails, the elements it did find are still listed below. The warning joins the
        // distinct, trimmed chain-status messages.
        if (!chain.Build(leaf))
            ChainWarning = string.Join(" ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct());
        foreach (var element in chain.ChainElements)
            Chain.Add(CertificateNode.From(element));
    }
}

/// <summary>One certificate of a chain.</summary>
public sealed record CertificateNode(
    string Subject, string Issuer, DateTime NotBefore, DateTime NotAfter,
    string Thumbprint, string KeyInfo, string Status, bool IsRoot)
{
    internal static CertificateNode From(X509ChainElement element)
    {
        var c = element.Certificate;
        // An element with no status entries shows "Geçerli"; otherwise its status messages are
        // joined with spaces.
        var status = element.ChainElementStatus.Length == 0
            ? "Geçerli"
            : string.Join(" ", element.ChainElementStatus.Select(s => s.StatusInformation.Trim()));
        // KeyInfo is the algorithm's friendly name plus the RSA key size, else the ECDSA size,
        // else nothing. IsRoot is true when the subject and issuer names are byte-identical, that
        // is, self-issued.
        return new CertificateNode(c.Subject, c.Issuer, c.NotBefore, c.NotAfter, c.Thumbprint,
            $"{c.PublicKey.Oid.FriendlyName} {c.PublicKey.GetRSAPublicKey()?.KeySize ?? c.PublicKey.GetECDsaPublicKey()?.KeySize}",
            status, c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData));
    }
}
