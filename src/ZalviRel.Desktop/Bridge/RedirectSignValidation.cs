namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// Yönlendirmeli imzalama isteklerindeki oturum kimliği ve sunucu adresi doğrulamaları.
/// </summary>
public static class RedirectSignValidation
{
    /// <summary>
    /// Oturum kimliği 16..128 karakter olmalı ve yalnız ASCII harf, rakam ve '-' içermelidir.
    /// </summary>
    public static bool IsValidSessionId(string? id)
    {
        if (id is null) return false;

        var length = id.Length;
        if (length < 16 || length > 128) return false;

        // char.IsAsciiLetterOrDigit rejects non-ASCII letters and digits that char.IsLetterOrDigit
        // would accept.
        return id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }

    /// <summary>
    /// Sunucu taban URL'ini doğrular: mutlak HTTPS adresi, kullanıcı bilgisi yok, varsayılan port ve izin listesindeki
    /// bir host gerekir. Başarılıysa 'normalized' şema ve otoriteden oluşur.
    /// </summary>
    public static bool TryValidateServerBaseUrl(
        string? serverBaseUrl,
        IReadOnlyCollection<string> allowedHosts,
        out string normalized,
        out string error)
    {
        normalized = null!;
        error = null!;

        if (string.IsNullOrWhiteSpace(serverBaseUrl))
        {
            error = "SERVER_URL_REQUIRED";
            return false;
        }

        // Relative input such as "api.portal.example/x" fails here because it has no scheme.
        if (!Uri.TryCreate(serverBaseUrl, UriKind.Absolute, out var uri))
        {
            error = "SERVER_URL_MALFORMED";
            return false;
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            error = "SERVER_URL_NOT_HTTPS";
            return false;
        }

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            error = "SERVER_URL_HAS_USERINFO";
            return false;
        }

        // The default port for HTTPS is 443. An explicit ":443" is still the default, but ":8443"
        // is refused.
        if (!uri.IsDefaultPort)
        {
            error = "SERVER_URL_BAD_PORT";
            return false;
        }

        // The host must match an entry exactly, ignoring case. Subdomains of an allowed host are
        // not accepted, and an empty list rejects every host.
        if (!allowedHosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase)))
        {
            error = "SERVER_HOST_NOT_ALLOWED";
            return false;
        }

        normalized = uri.GetLeftPart(UriPartial.Authority);
        return true;
    }
}
