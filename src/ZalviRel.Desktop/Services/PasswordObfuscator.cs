using System.Text;

namespace ZalviRel.Desktop.Services;

/// <summary>
/// How <c>settings.json</c> keeps a TSA password: its UTF-8 bytes XORed with a fixed key, then
/// base64, so the file holds no plain password. This hides the value; it is not encryption.
/// </summary>
public static class PasswordObfuscator
{
    private static readonly byte[] Key = "ZalviRel.Desktop/tsa"u8.ToArray();

    /// <summary>Null stays null.</summary>
    public static string? Obfuscate(string? password) =>
        password is null ? null : Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(password)));

    /// <summary>Reverses <see cref="Obfuscate"/>; null stays null.</summary>
    public static string? Deobfuscate(string? obfuscated) =>
        obfuscated is null ? null : Encoding.UTF8.GetString(Xor(Convert.FromBase64String(obfuscated)));

    private static byte[] Xor(byte[] data)
    {
        for (var i = 0; i < data.Length; i++)
            data[i] ^= Key[i % Key.Length];
        return data;
    }
}
