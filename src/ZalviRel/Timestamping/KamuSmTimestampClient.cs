using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;

namespace ZalviRel.Timestamping;

/// <summary>
/// RFC 3161 client for the Kamu SM (TÜBİTAK) TSA, which authenticates each request with an
/// <c>identity</c> header: the hex DER of SEQUENCE { userid INTEGER, salt OCTET STRING,
/// iterationCount INTEGER, iv OCTET STRING, encryptedMessageImprint OCTET STRING }, the imprint
/// encrypted with AES-256-CBC under a PBKDF2-HMAC-SHA256 key derived from the customer password.
/// </summary>
public sealed class KamuSmTimestampClient : ITimestampClient, IDisposable
{
    private const int IterationCount = 100;

    private readonly Uri _url;
    private readonly int _customerId;
    private readonly string _password;
    private readonly string? _policyOid;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;

    public KamuSmTimestampClient(Uri url, int customerId, string password, string? policyOid = null, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(password);
        _url = url;
        _customerId = customerId;
        _password = password;
        _policyOid = policyOid;
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public Task<byte[]> RequestTokenAsync(byte[] imprint, HashAlgorithmName hashAlgorithm, CancellationToken cancellationToken = default)
    {
        var request = Rfc3161Exchange.CreateRequest(imprint, hashAlgorithm, _policyOid);
        var identity = BuildIdentity(request.GetMessageImprintDigest());
        return Rfc3161Exchange.ExchangeAsync(_httpClient, _url, request,
            message => message.Headers.Add("identity", identity), cancellationToken);
    }

    private string BuildIdentity(byte[] messageImprint)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var key = Rfc2898DeriveBytes.Pbkdf2(_password, salt, IterationCount, HashAlgorithmName.SHA256, 32);
        using var aes = Aes.Create();
        aes.Key = key;
        var encrypted = aes.EncryptCbc(messageImprint, salt, PaddingMode.PKCS7);

        var identity = new DerSequence(
            new DerInteger(_customerId),
            new DerOctetString(salt),
            new DerInteger(IterationCount),
            new DerOctetString(salt),
            new DerOctetString(encrypted));
        return Convert.ToHexStringLower(identity.GetDerEncoded());
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }
}
