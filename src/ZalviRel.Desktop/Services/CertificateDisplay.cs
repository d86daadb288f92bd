using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Desktop.Services;

/// <summary>Short names for certificates in lists and reports.</summary>
public static class CertificateDisplay
{
    /// <summary>The certificate's friendly name, else the CN of its subject.</summary>
    public static string FriendlyName(X509Certificate2 certificate) =>
        string.IsNullOrWhiteSpace(certificate.FriendlyName)
            ? CommonName(certificate.Subject)
            : certificate.FriendlyName;

    /// <summary>The first CN= value of a subject DN, or the whole DN when it has none.</summary>
    public static string CommonName(string subject)
    {
        var cn = subject.Split(',')
            .Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        return cn is null ? subject : cn[3..].Trim('"');
    }
}
