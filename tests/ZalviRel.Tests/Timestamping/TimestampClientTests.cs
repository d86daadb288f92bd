/*
 * Checks two timestamp clients against a local trust-services server. The Kamu SM client must
 * return a token whose imprint and policy match the request, and must be refused when the password
 * is wrong. The HTTP client must turn a rejected basic-auth reply into a TimestampException that
 * carries the status code.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using ZalviRel.Exceptions;
using ZalviRel.Timestamping;

namespace ZalviRel.Tests.Timestamping;

public class TimestampClientTests
{
    /// <summary>
    /// SHA-512 digest, so its length fits the SHA512 algorithm name passed with every request.
    /// </summary>
    private static readonly byte[] Imprint = SHA512.HashData("Kamu SM imprint"u8.ToArray());

    [Fact]
    public async Task Kamu_sm_client_gets_a_token_with_the_right_password_and_is_refused_with_a_wrong_one()
    {
        var url = TrustServicesStandIn.Server.KamuSmTsaUrl;
        using var client = new KamuSmTimestampClient(url, 100001, "kamusm-password", policyOid: "2.16.792.1.2.1.1.5.7.3.1");

        // The returned bytes are parsed as CMS signed data, so a malformed reply fails here before
        // any assert runs.
        var token = new TimeStampToken(new CmsSignedData(await client.RequestTokenAsync(Imprint, HashAlgorithmName.SHA512)));

        Assert.Equal(Imprint, token.TimeStampInfo.GetMessageImprintDigest());
        Assert.Equal("2.16.792.1.2.1.1.5.7.3.1", token.TimeStampInfo.Policy);
        using var wrong = new KamuSmTimestampClient(url, 100001, "not-the-password");
        // Same customer number with a bad password must throw rather than return a token.
        await Assert.ThrowsAsync<TimestampException>(() => wrong.RequestTokenAsync(Imprint, HashAlgorithmName.SHA512));
    }

    [Fact]
    public async Task Tsa_answering_an_http_error_surfaces_as_timestamp_exception_naming_the_status()
    {
        using var client = new HttpTimestampClient(new TimestampClientOptions(TrustServicesStandIn.Server.BasicTsaUrl)
        {
            Username = "tsa-user",
            Password = "wrong",
        });

        var ex = await Assert.ThrowsAsync<TimestampException>(() => client.RequestTokenAsync(Imprint, HashAlgorithmName.SHA512));

        // Only the status code is checked, so the message wording can change freely.
        Assert.Contains("401", ex.Message);
    }
}
