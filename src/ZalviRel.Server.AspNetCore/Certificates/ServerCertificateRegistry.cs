/*
 * Loads signing certificates from PFX/P12 files in the configured directory and keeps, per
 * lower-cased alias, only the raw bytes and password rather than a live certificate. Each file is
 * opened once at construction to check its password and that it has a private key. If nothing
 * loads and demo mode is enabled, a self-signed RSA certificate is generated under the alias
 * "demo". The default alias is fixed once loading ends. Entries are written only during
 * construction; later calls only read them, building a fresh certificate on demand and caching
 * metadata.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Microsoft.Extensions.Logging;

namespace ZalviRel.Server.AspNetCore.Certificates;

/// <summary>
/// Thread-safe registry of PFX-encoded server signing certificates. Backed by a directory of <c>*.pfx</c>
/// / <c>*.p12</c> files; the file's lower-cased basename minus extension is the alias, the corresponding
/// PFX password comes from <see cref="ServerCertificateOptions.Passwords"/>. The certificate is
/// materialised per call via <see cref="X509Certificate2"/> constructed from the raw bytes.
/// </summary>
public sealed class ServerCertificateRegistry : IServerCertificateRegistry
{
    private readonly ServerCertificateOptions _options;
    private readonly ILogger<ServerCertificateRegistry>? _logger;

    /// <summary>
    /// Keys compare case-insensitively, so a lookup for "Main" finds the entry stored as "main".
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled lazily by ListAvailable; because entries and DefaultAlias never change after
    /// construction, cached IsDefault values stay accurate.
    /// </summary>
    private readonly ConcurrentDictionary<string, ServerCertificateInfo> _infoCache =
        new(StringComparer.OrdinalIgnoreCase);

    public string? DefaultAlias { get; }

    public ServerCertificateRegistry(
        ServerCertificateOptions options,
        ILogger<ServerCertificateRegistry>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _logger = logger;

        // Disk loads first, the demo certificate only when disk yielded nothing, and the default
        // alias last because it inspects the loaded entries.
        LoadFromDisk();

        if (_entries.IsEmpty && _options.EnableDemoCert)
        {
            LoadDemoCert();
        }

        DefaultAlias = ResolveDefaultAlias(options.DefaultAlias);

        _logger?.LogInformation(
            "ServerCertificateRegistry loaded {Count} certificate(s); default alias = {Default}",
            _entries.Count, DefaultAlias ?? "(none)");
    }

    public IReadOnlyList<ServerCertificateInfo> ListAvailable() =>
        _entries.Keys
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase)
            .Select(GetOrBuildInfo)
            .ToList();

    public X509Certificate2? TryResolve(string? alias)
    {
        // Example: "  Main " is trimmed to "Main" and matches the "main" entry; a null or blank
        // alias uses DefaultAlias, and if that is null the method returns null.
        var effective = string.IsNullOrWhiteSpace(alias) ? DefaultAlias : alias.Trim();
        if (string.IsNullOrEmpty(effective)) return null;
        // Every call builds a new instance from the stored bytes; the caller owns it and should
        // dispose it.
        return _entries.TryGetValue(effective, out var entry) ? entry.NewInstance() : null;
    }

    // ---------- load paths ----------

    private void LoadFromDisk()
    {
        // A missing directory leaves the registry empty, which lets the demo certificate load if
        // it is enabled.
        if (!Directory.Exists(_options.CertsPath))
        {
            _logger?.LogWarning(
                "ServerCertificateRegistry: CertsPath '{Path}' does not exist; no PFX files loaded.",
                _options.CertsPath);
            return;
        }

        IEnumerable<string> pfxFiles;
        try
        {
            // ToList forces enumeration inside the try, so access errors are caught here rather
            // than in the loop below.
            pfxFiles = Directory.EnumerateFiles(_options.CertsPath)
                .Where(HasPfxExtension)
                .ToList();
        }
        catch (UnauthorizedAccessException uex)
        {
            _logger?.LogWarning(
                uex,
                "ServerCertificateRegistry: CertsPath '{Path}' permission denied — host dir likely chmod 700 with mismatched UID. Run on host: chmod 755 {Path}",
                _options.CertsPath, _options.CertsPath);
            return;
        }
        catch (IOException ioex)
        {
            _logger?.LogWarning(ioex,
                "ServerCertificateRegistry: cannot enumerate {Path}; skipping PFX load.",
                _options.CertsPath);
            return;
        }

        foreach (var pfxPath in pfxFiles)
        {
            // Example: "Signing.PFX" gives alias "signing"; files such as a.pfx and a.p12 share
            // one alias, and whichever is processed later overwrites the earlier one.
            var alias = Path.GetFileNameWithoutExtension(pfxPath).ToLowerInvariant();

            try
            {
                var raw = File.ReadAllBytes(pfxPath);
                // The password is looked up by the lower-cased alias; with no entry the PFX is
                // opened with a null password.
                var password = _options.Passwords.TryGetValue(alias, out var pwd) ? pwd : null;

                // Validate at load time so a wrong password surfaces as a clear startup error
                // rather than a per-request crash.
                using var probe = new X509Certificate2(
                    raw,
                    password,
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);

                // A certificate without a private key cannot sign, so it is left out of the
                // registry.
                if (!probe.HasPrivateKey)
                {
                    _logger?.LogWarning(
                        "PFX '{Alias}' loaded without a private key; skipped.", alias);
                    continue;
                }

                _entries[alias] = new Entry(alias, raw, password, IsDemo: false);
                _logger?.LogInformation("Loaded PFX alias '{Alias}' from {Path}", alias, pfxPath);
            }
            catch (CryptographicException cex)
            {
                // A failure on one file is logged and skipped, and the remaining files still load.
                _logger?.LogError(cex,
                    "Failed to load PFX '{Alias}' ({Path}). Is the password (ZALVIREL__CERT_PASSWORD__{ALIAS}) correct?",
                    alias, pfxPath, alias.ToUpperInvariant());
            }
            catch (Exception ioex) when (ioex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogError(ioex, "Cannot read PFX file {Path}", pfxPath);
            }
        }
    }

    private void LoadDemoCert()
    {
        // The RSA key is disposed at scope exit; the exported PFX bytes carry the key material
        // that later instances use.
        using var rsa = RSA.Create(2048);

        var req = new CertificateRequest(
            subjectName: "CN=ZalviRel Demo Server Certificate, O=DORSAFEN, C=TR",
            key: rsa,
            hashAlgorithm: HashAlgorithmName.SHA256,
            padding: RSASignaturePadding.Pkcs1);

        // Marks the certificate as an end entity rather than a CA; the extension is critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation,
            critical: true));

        // Validity starts five minutes before load so small clock differences still see it as
        // valid, and it lasts one year.
        using var ephemeral = req.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddYears(1));

        // PKCS12 PFX export with password=null. Stored raw bytes are re-imported per call; the
        // ephemeral cert above is disposed at using-scope exit so we don't retain its native
        // private-key handle.
        var pfxBytes = ephemeral.Export(X509ContentType.Pfx);

        _entries["demo"] = new Entry("demo", pfxBytes, Password: null, IsDemo: true);

        _logger?.LogWarning(
            "ServerCertificateRegistry: no PFX files found, generated in-memory demo certificate. " +
            "DO NOT USE IN PRODUCTION — not legally binding under Turkish QES rules.");
    }

    // ---------- helpers ----------

    private string? ResolveDefaultAlias(string? configured)
    {
        // A configured alias is used only if it names a loaded entry, and it is returned with its
        // configured casing. Otherwise exactly one entry becomes the default, and with two or more
        // the default is null.
        if (!string.IsNullOrWhiteSpace(configured) && _entries.ContainsKey(configured))
            return configured;

        // Single-entry convenience: if there is exactly one cert, it's the implicit default.
        return _entries.Count == 1 ? _entries.Keys.Single() : null;
    }

    /// <summary>
    /// Under concurrent callers GetOrAdd may run BuildInfo more than once, but only one result is
    /// stored.
    /// </summary>
    private ServerCertificateInfo GetOrBuildInfo(string alias) =>
        _infoCache.GetOrAdd(alias, _ => BuildInfo(alias));

    private ServerCertificateInfo BuildInfo(string alias)
    {
        var entry = _entries[alias];
        // The temporary instance is used only to read its fields and is disposed afterwards.
        using var cert = entry.NewInstance();
        // NotBefore and NotAfter are converted to UTC before being wrapped with a zero offset, so
        // the offset matches the value.
        return new ServerCertificateInfo(
            Alias: alias,
            Subject: cert.Subject,
            Issuer: cert.Issuer,
            SerialNumber: cert.SerialNumber,
            Thumbprint: cert.Thumbprint,
            NotBefore: new DateTimeOffset(cert.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            NotAfter: new DateTimeOffset(cert.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            IsDefault: string.Equals(alias, DefaultAlias, StringComparison.OrdinalIgnoreCase),
            IsDemo: entry.IsDemo);
    }

    private static bool HasPfxExtension(string path)
    {
        // The extension check ignores case, so ".P12" counts as well.
        var ext = Path.GetExtension(path);
        return string.Equals(ext, ".pfx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".p12", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record Entry(string Alias, byte[] Pfx, string? Password, bool IsDemo)
    {
        /// <summary>
        /// EphemeralKeySet keeps the private key in memory instead of a persisted key store, and
        /// Exportable allows the key to be exported again.
        /// </summary>
        public X509Certificate2 NewInstance() =>
            new X509Certificate2(
                Pfx,
                Password,
                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }
}
