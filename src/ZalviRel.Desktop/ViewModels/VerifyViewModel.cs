/*
 * Backs the verification screen: the user picks a file, VerifyAsync checks it on a worker thread,
 * and the outcome appears as a summary, a validity flag and one row per signer. The file extension
 * chooses the verifier: .pdf goes to PAdES, .xml to XMLDSig/XAdES, and anything else to CAdES with
 * an optional detached content file. Each verifier computes off the UI thread and posts its
 * results through Dispatcher.UIThread, because the observable properties and Signers are bound to
 * the view. VerifySignerInfo is the immutable row type, with display helpers for the signer name,
 * timestamp and chain.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Xml;
using ZalviRel.Cades;
using ZalviRel.Desktop.Services;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using ZalviRel.Pades;
using ZalviRel.Validation;

namespace ZalviRel.Desktop.ViewModels;

/// <summary>Native CAdES + PAdES + XMLDSig doğrulama (.pdf uzantısı PAdES).</summary>
public partial class VerifyViewModel : ViewModelBase
{
    /// <summary>
    /// Cleared when the file changes and at the start of every verification, then filled only from
    /// UI-thread posts.
    /// </summary>
    public ObservableCollection<VerifySignerInfo> Signers { get; } = [];
    /// <summary>
    /// Status-bar callback supplied by the owner; every user-facing message in this class goes
    /// through it.
    /// </summary>
    private readonly Action<string> _setStatus;

    [ObservableProperty] private string? _filePath;
    [ObservableProperty] private string? _detachedContentPath;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private bool _isValid;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isBusy;

    public VerifyViewModel(Action<string> setStatus) => _setStatus = setStatus;

    [RelayCommand]
    private void SetFile(string? path)
    {
        FilePath = path;
        // A stale report would otherwise stay on screen for a file that has
        // not been (re)verified yet.
        Signers.Clear();
        HasResult = false;
        Summary = null;
    }

    /// <summary>Opens the native certificate-details view for a signer.</summary>
    [RelayCommand]
    private void ShowCertificate(VerifySignerInfo? signer)
    {
        if (signer?.Certificate is null)
        {
            _setStatus("Sertifika verisi yok.");
            return;
        }
        if (!CertificateViewer.IsSupported)
        {
            _setStatus("Sertifika görüntüleyici yalnız Windows'ta destekleniyor.");
            return;
        }
        if (!CertificateViewer.Show(signer.Certificate, 0))
        {
            _setStatus("Sertifika görüntülenemedi.");
        }
    }

    [RelayCommand]
    private async Task VerifyAsync()
    {
        // A missing or deleted file is rejected before any state changes, so the previous result
        // stays on screen.
        if (FilePath is null || !File.Exists(FilePath))
        {
            _setStatus("Dosya seçin.");
            return;
        }

        // IsBusy is set and Signers cleared on the calling thread before the worker starts; IsBusy
        // is always reset in finally.
        IsBusy = true;
        _setStatus("Doğrulanıyor...");
        Signers.Clear();

        try
        {
            // Lower-cased, so "report.PDF" and "report.pdf" both take the PAdES path; an unknown
            // or empty extension falls through to CAdES.
            var ext = Path.GetExtension(FilePath).ToLowerInvariant();
            await Task.Run(() =>
            {
                if (ext == ".pdf")
                {
                    VerifyPdf(FilePath);
                    return;
                }
                if (ext == ".xml")
                {
                    VerifyXml(FilePath);
                    return;
                }
                VerifyCades(FilePath, DetachedContentPath);
            });
            // Reached only when the verifier returned without throwing; its summary and verdict
            // arrive separately through its own UI post.
            HasResult = true;
        }
        catch (Exception ex)
        {
            // Any exception from the worker, rethrown by await, becomes the summary and forces an
            // invalid verdict.
            Summary = $"Hata: {ex.Message}";
            IsValid = false;
            HasResult = true;
        }
        finally
        {
            IsBusy = false;
            // Keep the verdict in the sticky status bar
            // (posted behind the verifier's own post of IsValid, so it reads the new verdict).
            Dispatcher.UIThread.Post(() =>
                _setStatus(!HasResult ? "Hazır." : IsValid ? "Doğrulama: geçerli" : "Doğrulama: geçersiz"));
        }
    }

    private void VerifyCades(string path, string? detached)
    {
        var content = File.ReadAllBytes(path);
        // The detached file is used only when a path is set and the file exists; otherwise the
        // signature file is verified as self-contained.
        var result = detached is not null && File.Exists(detached)
            ? new CadesVerifier().Verify(content, File.ReadAllBytes(detached))
            : new CadesVerifier().Verify(content);

        // Only the computed result crosses to the UI thread; the bound properties and the
        // collection are touched there.
        Dispatcher.UIThread.Post(() =>
        {
            IsValid = result.IsValid;
            Summary = result.IsValid
                ? $"CAdES geçerli ({result.Status})"
                : $"CAdES geçersiz: {result.Status}";
            foreach (var s in result.Signers)
                Signers.Add(MapSigner(s));
        });
    }

    private void VerifyPdf(string path)
    {
        var verifier = new PadesVerifier();
        var result = verifier.Verify(File.ReadAllBytes(path));

        // A CMS's certificate is taken from PadesSignatureInfo.Cms below.
        var infos = new List<VerifySignerInfo>();
        // A signature without a parsed CMS adds no signer rows but still counts in the summary.
        // Each CMS signer row carries the document-wide level and DSS.
        foreach (var sig in result.Signatures)
        {
            if (sig.Cms is null)
                continue;
            foreach (var s in sig.Cms.Signers)
                infos.Add(MapSigner(s, result.Level, result.Dss));
        }

        // Rows are built off-thread into a local list and added in a single post.
        Dispatcher.UIThread.Post(() =>
        {
            IsValid = result.IsValid;
            Summary = BuildPdfSummary(result);
            foreach (var info in infos)
                Signers.Add(info);
        });
    }

    /// <summary>
    /// Maps a CMS signer onto the view-model row; <paramref name="padesLevel"/> is
    /// supplied for PAdES signatures.
    /// </summary>
    internal static VerifySignerInfo MapSigner(
        SignerValidationInfo s,
        string? padesLevel = null,
        PadesDssInfo? dss = null)
    {
        var ltv = s.LongTermData;
        // The signer's own long-term data comes first. Failing that, a DSS with at least one CRL
        // or OCSP response gives "DSS'te mevcut", otherwise "-". Example: no long-term data and a
        // DSS with 2 CRLs and 0 OCSP responses yields "DSS'te mevcut"; a null dss yields "-",
        // because both null-conditional patterns are then false.
        var revocation = ltv is not null ? ltv.SignerRevocationStatus.ToString()
            : dss?.CrlCount is > 0 || dss?.OcspResponseCount is > 0 ? "DSS'te mevcut"
            : "-";

        // The three embedded counts follow the same order: long-term data, then DSS, then 0. So a
        // CAdES signer without long-term data shows zeros.
        return new VerifySignerInfo
        {
            Subject = s.SignerCertificate.Subject,
            Issuer = s.SignerCertificate.Issuer,
            NotAfter = s.SignerCertificate.NotAfter,
            SerialNumber = s.SignerCertificate.SerialNumber,
            Thumbprint = s.SignerCertificate.Thumbprint,
            DigestAlgorithm = s.DigestAlgorithm.Name ?? "?",
            SignatureValid = s.SignatureValid,
            DigestValid = s.MessageDigestValid,
            EssValid = s.SigningCertificateReferenceValid,
            SigningTime = s.SigningTime,
            TsaTime = s.Timestamp?.GenTime,
            TsaValid = s.Timestamp?.TsaSignatureValid,
            TsaName = s.Timestamp?.TsaCertificate?.Subject,
            TsaPolicy = s.Timestamp?.PolicyOid,
            RevocationStatus = revocation,
            EmbeddedCerts = ltv?.EmbeddedCertificates.Count ?? dss?.CertificateCount ?? 0,
            EmbeddedCrls = ltv?.EmbeddedCrlCount ?? dss?.CrlCount ?? 0,
            EmbeddedOcsp = ltv?.EmbeddedOcspResponseCount ?? dss?.OcspResponseCount ?? 0,
            PadesLevel = padesLevel,
            Certificate = s.SignerCertificate
        };
    }

    /// <summary>
    /// Summarises a PAdES verification, reporting what failed and why.
    /// </summary>
    internal static string BuildPdfSummary(PadesValidationResult result)
    {
        // With no signatures parsed, the document-level error is the whole report.
        if (result.Status == ValidationStatus.Malformed && result.Signatures.Count == 0)
            return result.ErrorMessage ?? "PDF doğrulanamadı.";

        var sb = new System.Text.StringBuilder();
        // Example: two valid signatures at level B-LT with one document timestamp give "2 PDF
        // imzası geçerli · B-LT · 1 belge zaman damgası".
        sb.Append(result.IsValid
            ? $"{result.Signatures.Count} PDF imzası geçerli"
            : "PDF imza doğrulaması başarısız");
        sb.Append(" · ").Append(result.Level);

        if (result.DocumentTimestamps.Count > 0)
            sb.Append(" · ").Append(result.DocumentTimestamps.Count).Append(" belge zaman damgası");

        // Every signature carrying an ErrorMessage is listed as field name and message, joined by
        // "; ", whatever the overall verdict.
        var failures = result.Signatures
            .Where(s => s.ErrorMessage is not null)
            .Select(s => $"{s.FieldName}: {s.ErrorMessage}")
            .ToList();
        if (failures.Count > 0)
            sb.Append(" — ").Append(string.Join("; ", failures));

        return sb.ToString();
    }

    /// <summary>
    /// XMLDSig/XAdES native doğrulama.
    /// </summary>
    /// <remarks>
    /// XAdES <c>SignedProperties</c> references are resolved by
    /// <see cref="XadesIdResolvingSignedXml"/>.
    /// </remarks>
    private void VerifyXml(string path)
    {
        // Whitespace is preserved because it is part of the signed content; normalising it would
        // change the digests being checked.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(path);
        var nodes = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
        if (nodes.Count == 0)
        {
            Dispatcher.UIThread.Post(() =>
            {
                IsValid = false;
                Summary = "XML'de ds:Signature bulunamadı.";
            });
            return;
        }

        var signedXml = new XadesIdResolvingSignedXml(doc);
        // Only the first ds:Signature element in document order is verified.
        signedXml.LoadXml((XmlElement)nodes[0]!);
        // The key is the embedded certificate's, and that certificate must chain to a trusted root.
        var cert = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates?.OfType<X509Certificate2>() ?? []).FirstOrDefault();
        // With no X509 certificate in KeyInfo, CheckSignature is never called and the result is
        // invalid. Otherwise the first certificate found across all X509Data elements is the one
        // used.
        var ok = cert is not null && signedXml.CheckSignature(cert, verifySignatureOnly: false);
        Dispatcher.UIThread.Post(() =>
        {
            IsValid = ok;
            Summary = ok ? "XAdES/XMLDSig imzası geçerli." : "XMLDSig bütünlüğü veya sertifika zinciri doğrulanamadı.";
        });
    }

    /// <summary>
    /// XMLDSig resolver with deterministic XAdES fallback.
    /// </summary>
    /// <remarks>
    /// First delegates to <see cref="SignedXml.GetIdElement"/>; if null and
    /// a <c>SignedProperties[@Id]</c> element with that Id exists in the document,
    /// returns it. Reference validation and the signature itself remain owned by
    /// .NET; this class only fills the resolver gap.
    /// </remarks>
    private sealed class XadesIdResolvingSignedXml : SignedXml
    {
        public XadesIdResolvingSignedXml(XmlDocument doc) : base(doc) { }

        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            var element = base.GetIdElement(document, idValue);
            if (element is not null)
                return element;
            if (document is null)
                return null;

            // The fallback only recognises SignedProperties in the XAdES 1.3.2 namespace. Id is
            // compared with ordinal string equality, and the first match in document order wins.
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
            var candidates = document.SelectNodes("//xades:SignedProperties[@Id]", ns);
            if (candidates is null)
                return null;
            foreach (XmlNode candidate in candidates)
            {
                if (candidate is XmlElement el && el.GetAttribute("Id") == idValue)
                    return el;
            }
            return null;
        }
    }
}

/// <summary>
/// Immutable row for one signer; the required properties force every creator to fill all
/// certificate, digest, timestamp and revocation fields, while Certificate and PadesLevel stay
/// optional.
/// </summary>
public sealed class VerifySignerInfo
{
    public required string Subject { get; init; }
    public required string Issuer { get; init; }
    public required DateTime NotAfter { get; init; }
    public required string SerialNumber { get; init; }
    public required string Thumbprint { get; init; }
    public required string DigestAlgorithm { get; init; }
    public required bool SignatureValid { get; init; }
    public required bool DigestValid { get; init; }
    public required bool EssValid { get; init; }
    public required DateTimeOffset? SigningTime { get; init; }
    public required DateTimeOffset? TsaTime { get; init; }
    public required bool? TsaValid { get; init; }
    public required string? TsaName { get; init; }

    /// <summary>RFC 3161 zaman damgası politika OID'si.</summary>
    public required string? TsaPolicy { get; init; }
    public required string RevocationStatus { get; init; }

    /// <summary>Embedded validation data counts (CAdES long-term data or PDF DSS).</summary>
    public required int EmbeddedCerts { get; init; }
    public required int EmbeddedCrls { get; init; }
    public required int EmbeddedOcsp { get; init; }

    /// <summary>Signer certificate, for the native certificate-details view.</summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2? Certificate { get; init; }

    /// <summary>Doğrulama raporu / arayüz için PAdES seviyesi (B, B-T, B-LT); CAdES satırlarında null kalır.</summary>
    public string? PadesLevel { get; init; }

    /// <summary>
    /// False for both null and empty, so CAdES rows hide the level.
    /// </summary>
    public bool HasPadesLevel => !string.IsNullOrEmpty(PadesLevel);

    /// <summary>The signer certificate's chain, for the certificate-chain panel.</summary>
    public CertificateChainViewModel? Chain => Certificate is null ? null : new(Certificate);

    /// <summary>
    /// Display name for the signer: the certificate's friendly name when the
    /// certificate is available, otherwise the CN of the subject DN.
    /// </summary>
    public string DisplayName =>
        Certificate is not null
            ? ZalviRel.Desktop.Services.CertificateDisplay.FriendlyName(Certificate)
            : ZalviRel.Desktop.Services.CertificateDisplay.CommonName(Subject);

    public string TsaSummary => FormatTsaSummary();

    private string FormatTsaSummary()
    {
        if (TsaTime is null) return "Zaman damgası yok";
        var validity = TsaValid switch
        {
            true => "✓ geçerli",
            false => "✗ geçersiz",
            null => "doğrulanmadı"
        };
        var policy = string.IsNullOrWhiteSpace(TsaPolicy) ? "" : $" · politika {TsaPolicy}";
        // Example: a valid timestamp with a blank policy renders as the time in yyyy-MM-dd HH:mm
        // form followed by "(✓ geçerli)" and no policy suffix; a null TsaValid shows
        // "doğrulanmadı" instead.
        return $"{TsaTime:yyyy-MM-dd HH:mm}  ({validity}){policy}";
    }
}
