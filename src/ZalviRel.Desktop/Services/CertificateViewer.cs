using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ZalviRel.Desktop.Services;

/// <summary>
/// The Windows certificate dialog (cryptui). Other systems have none: <see cref="IsSupported"/>
/// is false there and callers report it.
/// </summary>
public static class CertificateViewer
{
    private const uint CertStoreCertificateContext = 1;

    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>Shows the dialog over <paramref name="owner"/>; false when it could not.</summary>
    public static bool Show(X509Certificate2 certificate, nint owner = 0) =>
        IsSupported && CryptUIDlgViewContext(CertStoreCertificateContext, certificate.Handle, owner, null, 0, 0);

    [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUIDlgViewContext(
        uint dwContextType, nint pvContext, nint hwnd, string? pwszTitle, uint dwFlags, nint pvReserved);
}
