/*
 * Settings for one timestamp authority: endpoint, hash algorithm, scheme, optional credentials and
 * policy OID.
 */
namespace ZalviRel.Desktop.Services;
public sealed class TimestampAuthorityConfig
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string HashAlgorithm { get; set; } = "SHA256";
    /// Zaman damgası şeması. Varsayılan RFC3161.
    public string Scheme { get; set; } = "RFC3161";
    public string? Username { get; set; }
    public string? PasswordObfuscated { get; set; }
    public string? PolicyOid { get; set; }
    public string? GetPassword() => Services.PasswordObfuscator.Deobfuscate(PasswordObfuscated);
    public void SetPassword(string? password) => PasswordObfuscated = Services.PasswordObfuscator.Obfuscate(password);
}
