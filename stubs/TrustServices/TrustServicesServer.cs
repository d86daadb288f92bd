// Stand-in for the outside trust services: a public RFC 3161 TSA (plain, with HTTP Basic, and with
// the Kamu SM identity header), a CA's OCSP responder, its CRL distribution point and AIA issuer URL.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace ZalviRel.Stubs.TrustServices;

/// <summary>Credentials the stand-in accepts.</summary>
public sealed record TrustServicesOptions
{
    /// <summary>HTTP Basic user and password required at <c>/tsa/basic</c>.</summary>
    public string BasicUser { get; init; } = "tsa-user";
    public string BasicPassword { get; init; } = "tsa-password";

    /// <summary>Customer number and password the Kamu SM <c>identity</c> header must carry at <c>/tsa/kamusm</c>.</summary>
    public int KamuSmCustomerId { get; init; } = 100001;
    public string KamuSmPassword { get; init; } = "kamusm-password";
}

/// <summary>
/// Serves, on 127.0.0.1 at the PKI's port: <c>POST /tsa</c>, <c>/tsa/basic</c>, <c>/tsa/kamusm</c>
/// (RFC 3161, signed by the TSA certificate, which the token carries); <c>POST /ocsp</c> (answers
/// signed by the root); <c>GET /crl</c> (the current CRL, listing the revoked signer);
/// <c>GET /ca.crt</c> (the root certificate).
/// </summary>
public sealed class TrustServicesServer : IDisposable
{
    private const string TsaPolicy = "1.3.6.1.4.1.99999.3161.1";

    private readonly TrustServicesOptions _options;
    private readonly HttpListener _listener = new();
    private readonly BcCertificate _root;
    private readonly AsymmetricKeyParameter _rootKey;
    private readonly BcCertificate _tsa;
    private readonly AsymmetricKeyParameter _tsaKey;
    private readonly DateTime _revocationTime;

    public TrustServicesServer(TestPki pki, TrustServicesOptions? options = null)
    {
        Pki = pki;
        _options = options ?? new TrustServicesOptions();
        _root = DotNetUtilities.FromX509Certificate(pki.Root);
        _rootKey = DotNetUtilities.GetRsaKeyPair(pki.Root.GetRSAPrivateKey()!).Private;
        _tsa = DotNetUtilities.FromX509Certificate(pki.Tsa);
        _tsaKey = DotNetUtilities.GetRsaKeyPair(pki.Tsa.GetRSAPrivateKey()!).Private;
        _revocationTime = pki.RevokedSigner.NotBefore.ToUniversalTime().AddMinutes(1);
        _listener.Prefixes.Add(pki.BaseUrl.AbsoluteUri);
    }

    public TestPki Pki { get; }
    public Uri TsaUrl => new(Pki.BaseUrl, "tsa");
    public Uri BasicTsaUrl => new(Pki.BaseUrl, "tsa/basic");
    public Uri KamuSmTsaUrl => new(Pki.BaseUrl, "tsa/kamusm");

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Stop()
    {
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
    }

    public void Dispose()
    {
        Stop();
        _listener.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            var (status, contentType, body) = (request.HttpMethod, path) switch
            {
                ("POST", "/tsa") => Timestamp(ReadBody(request), null),
                ("POST", "/tsa/basic") => BasicAuthorized(request.Headers["Authorization"])
                    ? Timestamp(ReadBody(request), null)
                    : (401, "text/plain", Encoding.UTF8.GetBytes("wrong or missing HTTP Basic credentials")),
                ("POST", "/tsa/kamusm") => Timestamp(ReadBody(request), request.Headers["identity"] ?? string.Empty),
                ("POST", "/ocsp") => Ocsp(ReadBody(request)),
                ("GET", "/crl") => (200, "application/pkix-crl", BuildCrl()),
                ("GET", "/ca.crt") => (200, "application/pkix-cert", Pki.Root.RawData),
                _ => (404, "text/plain", Encoding.UTF8.GetBytes("not found")),
            };
            response.StatusCode = status;
            response.ContentType = contentType;
            if (status == 401)
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"tsa\"");
            }

            response.OutputStream.Write(body);
        }
        catch (Exception ex)
        {
            response.StatusCode = 400;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(ex.Message));
        }
        finally
        {
            response.Close();
        }
    }

    private static byte[] ReadBody(HttpListenerRequest request)
    {
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private bool BasicAuthorized(string? authorization)
    {
        var expected = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_options.BasicUser}:{_options.BasicPassword}"));
        return authorization == "Basic " + expected;
    }

    /// <param name="identity">The Kamu SM identity header to check, or null when none is required.</param>
    private (int, string, byte[]) Timestamp(byte[] body, string? identity)
    {
        var request = new TimeStampRequest(body);
        TimeStampResponse answer;
        if (identity is not null && !IdentityMatches(identity, request))
        {
            answer = NewResponseGenerator().GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadRequest,
                "identity does not match the customer and the request's imprint");
        }
        else
        {
            var serial = new Org.BouncyCastle.Math.BigInteger(1, RandomNumberGenerator.GetBytes(8));
            answer = NewResponseGenerator().Generate(request, serial, DateTime.UtcNow);
        }

        return (200, "application/timestamp-reply", answer.GetEncoded());
    }

    private TimeStampResponseGenerator NewResponseGenerator()
    {
        var tokenGenerator = new TimeStampTokenGenerator(_tsaKey, _tsa, NistObjectIdentifiers.IdSha256.Id, TsaPolicy);
        tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { _tsa }));
        return new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
    }

    /// <summary>
    /// Decrypts the identity (hex DER of SEQUENCE { userid, salt, iterationCount, iv,
    /// encryptedMessageImprint }) with the configured customer's password and compares it with the
    /// request's hashed message.
    /// </summary>
    private bool IdentityMatches(string identity, TimeStampRequest request)
    {
        try
        {
            var fields = Asn1Sequence.GetInstance(Convert.FromHexString(identity));
            if (DerInteger.GetInstance(fields[0]).IntValueExact != _options.KamuSmCustomerId)
            {
                return false;
            }

            var salt = Asn1OctetString.GetInstance(fields[1]).GetOctets();
            var iterations = DerInteger.GetInstance(fields[2]).IntValueExact;
            var iv = Asn1OctetString.GetInstance(fields[3]).GetOctets();
            var encrypted = Asn1OctetString.GetInstance(fields[4]).GetOctets();
            using var aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(_options.KamuSmPassword, salt, iterations, HashAlgorithmName.SHA256, 32);
            var imprint = aes.DecryptCbc(encrypted, iv, PaddingMode.PKCS7);
            return CryptographicOperations.FixedTimeEquals(imprint, request.GetMessageImprintDigest());
        }
        catch (Exception)
        {
            // Not hex, not the expected DER, or not decryptable with this password.
            return false;
        }
    }

    private (int, string, byte[]) Ocsp(byte[] body)
    {
        var request = new OcspReq(body);
        var now = DateTime.UtcNow;
        var generator = new BasicOcspRespGenerator(_root.GetPublicKey());
        foreach (var single in request.GetRequestList())
        {
            var id = single.GetCertID();
            // Status comes from a fixed set rather than issuance records: only the PKI's signer,
            // revoked signer and TSA certificates under the root are known, and the revoked signer
            // always shows key compromise at the constructor's fixed time.
            CertificateStatus? status = !id.MatchesIssuer(_root) || !IsIssued(id.SerialNumber)
                ? new UnknownStatus()
                : id.SerialNumber.Equals(Serial(Pki.RevokedSigner))
                    ? new RevokedStatus(_revocationTime, CrlReason.KeyCompromise)
                    : CertificateStatus.Good;
            generator.AddResponse(id, status, now, now.AddDays(1), null);
        }

        var nonce = request.RequestExtensions?.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
        if (nonce is not null)
        {
            generator.SetResponseExtensions(new X509Extensions(
                new Dictionary<DerObjectIdentifier, Org.BouncyCastle.Asn1.X509.X509Extension> { [OcspObjectIdentifiers.PkixOcspNonce] = nonce }));
        }

        var basic = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _rootKey), null, now);
        return (200, "application/ocsp-response", new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded());
    }

    private bool IsIssued(Org.BouncyCastle.Math.BigInteger serial) =>
        new[] { Pki.Signer, Pki.RevokedSigner, Pki.Tsa }.Any(c => Serial(c).Equals(serial));

    private static Org.BouncyCastle.Math.BigInteger Serial(X509Certificate2 certificate) =>
        new(certificate.SerialNumber, 16);

    private byte[] BuildCrl()
    {
        var builder = new CertificateRevocationListBuilder();
        builder.AddEntry(Pki.RevokedSigner, _revocationTime, X509RevocationReason.KeyCompromise);
        var now = DateTimeOffset.UtcNow;
        return builder.Build(Pki.Root, new System.Numerics.BigInteger(now.ToUnixTimeSeconds()), now.AddDays(1),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, now.AddMinutes(-1));
    }
}
