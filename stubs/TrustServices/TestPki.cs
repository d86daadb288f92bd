// Stand-in for a CA's certificates: the test PKI that the trust-services stand-in serves
// (root CA, two end-entity signers, one of them revoked, and a TSA certificate).
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Stubs.TrustServices;

/// <summary>
/// A test PKI made once into a folder and reused afterwards. Every certificate is written as
/// <c>&lt;name&gt;.pfx</c> (password <see cref="PfxPassword"/>), <c>&lt;name&gt;.crt</c> (PEM) and
/// <c>&lt;name&gt;.key</c> (unencrypted PKCS#8 PEM), for the names root, signer, revoked and tsa.
/// The end-entity certificates point their AIA (caIssuers, OCSP) and CRL distribution point at
/// <c>http://127.0.0.1:&lt;port&gt;/</c>; the port is fixed when the PKI is made (<c>port.txt</c>).
/// </summary>
public sealed class TestPki
{
    public const string PfxPassword = "zalvirel-stub";
    public const int DefaultPort = 18480;
    private const string PortFile = "port.txt";

    private TestPki(string folder, int port)
    {
        Folder = folder;
        Port = port;
        Root = Load("root");
        Signer = Load("signer");
        RevokedSigner = Load("revoked");
        Tsa = Load("tsa");
    }

    /// <summary>The folder from ZALVIREL_STUB_PKI, else <c>$HOME/.zalvirel-stub-pki</c>.</summary>
    public static string DefaultFolder =>
        Environment.GetEnvironmentVariable("ZALVIREL_STUB_PKI")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalvirel-stub-pki");

    public string Folder { get; }
    public int Port { get; }
    public Uri BaseUrl => new($"http://127.0.0.1:{Port}/");
    public X509Certificate2 Root { get; }
    public X509Certificate2 Signer { get; }
    public X509Certificate2 RevokedSigner { get; }
    public X509Certificate2 Tsa { get; }

    /// <summary>
    /// Loads the PKI from <paramref name="folder"/>, or makes it there for <paramref name="port"/>
    /// when the folder holds none yet. A PKI that exists keeps the port it was made for.
    /// </summary>
    public static TestPki LoadOrCreate(string folder, int port = DefaultPort)
    {
        var portFile = Path.Combine(folder, PortFile);
        if (!File.Exists(portFile))
        {
            Create(folder, port);
        }

        return new TestPki(folder, int.Parse(File.ReadAllText(portFile).Trim(), CultureInfo.InvariantCulture));
    }

    private X509Certificate2 Load(string name) =>
        X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(Folder, name + ".pfx"), PfxPassword, X509KeyStorageFlags.Exportable);

    private static void Create(string folder, int port)
    {
        Directory.CreateDirectory(folder);
        var baseUrl = $"http://127.0.0.1:{port}/";
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);

        using var rootKey = RSA.Create(3072);
        var rootRequest = new CertificateRequest("CN=ZalviRel Stand-in Root CA, O=ZalviRel Stand-in", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        rootRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, false));
        using var root = rootRequest.CreateSelfSigned(now, now.AddYears(20));
        Write(folder, "root", root, rootKey);

        Issue(folder, "signer", "CN=ZalviRel Stand-in Signer, O=ZalviRel Stand-in", root, baseUrl, now, null);
        Issue(folder, "revoked", "CN=ZalviRel Stand-in Revoked Signer, O=ZalviRel Stand-in", root, baseUrl, now, null);
        Issue(folder, "tsa", "CN=ZalviRel Stand-in TSA, O=ZalviRel Stand-in", root, baseUrl, now,
            new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));

        // Written last: its presence marks a complete PKI.
        File.WriteAllText(Path.Combine(folder, PortFile), port.ToString(CultureInfo.InvariantCulture));
    }

    private static void Issue(string folder, string name, string subject, X509Certificate2 root, string baseUrl,
        DateTimeOffset notBefore, X509Extension? extendedKeyUsage)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        if (extendedKeyUsage is not null)
        {
            request.CertificateExtensions.Add(extendedKeyUsage);
        }

        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([baseUrl + "ocsp"], [baseUrl + "ca.crt"]));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([baseUrl + "crl"]));

        using var issued = request.Create(root, notBefore, notBefore.AddYears(10), RandomNumberGenerator.GetBytes(16).Prepend((byte)0x01).ToArray());
        using var withKey = issued.CopyWithPrivateKey(key);
        Write(folder, name, withKey, key);
    }

    private static void Write(string folder, string name, X509Certificate2 certificate, RSA key)
    {
        File.WriteAllBytes(Path.Combine(folder, name + ".pfx"), certificate.Export(X509ContentType.Pfx, PfxPassword));
        File.WriteAllText(Path.Combine(folder, name + ".crt"), certificate.ExportCertificatePem() + "\n");
        File.WriteAllText(Path.Combine(folder, name + ".key"), key.ExportPkcs8PrivateKeyPem() + "\n");
    }
}
