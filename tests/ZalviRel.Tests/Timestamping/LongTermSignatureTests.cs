/*
 * Tests long-term signature forms against the HTTP trust services of TrustServicesStandIn:
 * CAdES-T, CAdES-XL, CAdES-ES-X-Long, XAdES-T and XAdES-X-L, plus chain building and revocation
 * collection. The tests of one instance share a TSA client with basic credentials, a certificate
 * resolver for AIA fetches, and CRL and OCSP clients joined in an HttpRevocationCollector; Dispose
 * releases them. Most forms are made both by signing directly and by upgrading a plain CAdES-BES
 * or XAdES signature. Every output then goes through CadesVerifier or XadesVerifier.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using ZalviRel.Abstractions;
using ZalviRel.Cades;
using ZalviRel.Revocation;
using ZalviRel.Stubs.TrustServices;
using ZalviRel.Timestamping;
using ZalviRel.Validation;
using ZalviRel.Xades;

namespace ZalviRel.Tests.Timestamping;

public sealed class LongTermSignatureTests : IDisposable
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("ZalviRel long-term content");
    private static readonly byte[] Xml = Encoding.UTF8.GetBytes("<invoice id=\"9\"><total>40.00</total></invoice>");

    /// <summary>
    /// Points at BasicTsaUrl with a username and password, so every timestamp in these tests goes
    /// through that authenticated route.
    /// </summary>
    private readonly HttpTimestampClient _tsa = new(new TimestampClientOptions(TrustServicesStandIn.Server.BasicTsaUrl)
    {
        Username = "tsa-user",
        Password = "tsa-password",
    });
    private readonly HttpCertificateResolver _resolver = new();
    private readonly HttpCrlClient _crlClient = new();
    private readonly HttpOcspClient _ocspClient = new();
    private readonly HttpRevocationCollector _collector;

    /// <summary>
    /// The collector uses the same CRL and OCSP clients that Dispose releases.
    /// </summary>
    public LongTermSignatureTests() => _collector = new HttpRevocationCollector(_crlClient, _ocspClient);

    private static TestPki Pki => TrustServicesStandIn.Pki;

    [Fact]
    public async Task Cades_t_sign_and_upgrade_carry_a_timestamp_whose_imprint_matches()
    {
        var signed = await new CadesTSigner(_tsa).SignAsync(Content, Pki.Signer);
        // The static upgrade path stamps an existing CAdES-BES, and both results must verify the
        // same way.
        var upgraded = await CadesTSigner.AddTimestampAsync(new CadesSigner().Sign(Content, Pki.Signer), _tsa);

        foreach (var cms in new[] { signed, upgraded })
        {
            var result = new CadesVerifier().Verify(cms);
            Assert.True(result.IsValid, result.ErrorMessage);
            var timestamp = Assert.Single(result.Signers).Timestamp;
            Assert.NotNull(timestamp);
            Assert.True(timestamp.MessageImprintValid && timestamp.TsaSignatureValid);
            Assert.Equal(Pki.Tsa.Thumbprint, timestamp.TsaCertificate?.Thumbprint);
        }
    }

    [Fact]
    public void Sha1_signature_timestamp_gives_a_result_instead_of_an_exception()
    {
        // Builds a CAdES-BES, then attaches by hand a timestamp token whose message imprint is the
        // SHA-1 hash of the signature value.
        var bes = new CmsSignedData(new CadesSigner().Sign(Content, Pki.Signer));
        var signerInfo = bes.GetSignerInfos().GetSigners().Single();
        // The TSA key signs the token with SHA-256 while the request imprint uses SHA-1; the
        // token's serial is one.
        var token = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(Pki.Tsa.GetRSAPrivateKey()!).Private,
                DotNetUtilities.FromX509Certificate(Pki.Tsa), TspAlgorithms.Sha256, "1.2.3.4")
            .Generate(new TimeStampRequestGenerator().Generate(TspAlgorithms.Sha1, SHA1.HashData(signerInfo.GetSignature())),
                Org.BouncyCastle.Math.BigInteger.One, DateTime.UtcNow);
        // The unsigned attribute table holds only the signature timestamp token, stored as the
        // token's ContentInfo.
        var unsigned = new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector())
            .Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, token.ToCmsSignedData().ContentInfo);
        // Replaces the signer with a copy carrying the new unsigned attributes; the content and
        // signature value are unchanged.
        var cms = CmsSignedData.ReplaceSigners(bes,
            new SignerInformationStore(SignerInformation.ReplaceUnsignedAttributes(signerInfo, unsigned))).GetEncoded();

        var result = new CadesVerifier().Verify(cms);

        // The imprint matches the signature value, so the verifier must return a valid result
        // rather than throw on the SHA-1 algorithm.
        Assert.True(result.IsValid, result.ErrorMessage);
    }

    [Fact]
    public async Task Cades_xl_embeds_chain_and_revocation_data_and_reports_good_and_revoked()
    {
        var signer = new CadesXLSigner(_resolver, _collector);

        var good = await signer.SignAsync(Content, Pki.Signer);
        // The revoked case upgrades a plain CAdES-BES made with RevokedSigner.
        var revoked = await signer.UpgradeToXLAsync(new CadesSigner().Sign(Content, Pki.RevokedSigner), Pki.RevokedSigner);

        var data = Assert.Single(new CadesVerifier().Verify(good).Signers).LongTermData;
        Assert.NotNull(data);
        // The two certificates are the signer and the root, and exactly one CRL and one OCSP
        // response are embedded.
        Assert.Equal(2, data.EmbeddedCertificates.Count);
        Assert.Equal((1, 1), (data.EmbeddedCrlCount, data.EmbeddedOcspResponseCount));
        Assert.Equal(RevocationStatus.Good, data.SignerRevocationStatus);
        var revokedData = Assert.Single(new CadesVerifier().Verify(revoked).Signers).LongTermData;
        Assert.Equal(RevocationStatus.Revoked, revokedData?.SignerRevocationStatus);
    }

    [Fact]
    public async Task Cades_es_x_long_sign_and_upgrade_verify_with_timestamp_and_long_term_data()
    {
        var signer = new CadesEsxLongSigner(_resolver, _collector, _tsa);

        var signed = await signer.SignAsync(Content, Pki.Signer);
        var upgraded = await signer.UpgradeAsync(new CadesSigner().Sign(Content, Pki.Signer), Pki.Signer);

        foreach (var cms in new[] { signed, upgraded })
        {
            var result = new CadesVerifier().Verify(cms);
            Assert.True(result.IsValid, result.ErrorMessage);
            var info = Assert.Single(result.Signers);
            Assert.True(info.Timestamp?.MessageImprintValid);
            // ES-X-Long also embeds the TSA certificate and carries two OCSP responses.
            Assert.Contains(info.LongTermData!.EmbeddedCertificates, c => c.Thumbprint == Pki.Tsa.Thumbprint);
            Assert.Equal(2, info.LongTermData.EmbeddedOcspResponseCount);
        }
    }

    [Fact]
    public async Task Xades_t_and_x_l_verify_valid_with_the_stand_in_root_trusted()
    {
        var xmlSigner = new X509CertificateSigner(Pki.Signer);
        // A plain XAdES is stamped to XAdES-T, and that output is upgraded to X-L below.
        var xadesT = await XadesTSigner.AddTimestampAsync(new XadesSigner().Sign(Xml, xmlSigner), _tsa);
        var longSigner = new XadesEsxLongSigner(_resolver, _collector, _tsa);

        var signedXl = await longSigner.SignAsync(Xml, xmlSigner);
        var upgradedXl = await longSigner.UpgradeAsync(xadesT, Pki.Signer);

        // XAdES-T carries its timestamp in an EncapsulatedTimeStamp element.
        Assert.Contains("EncapsulatedTimeStamp", Encoding.UTF8.GetString(xadesT));
        foreach (var xml in new[] { xadesT, signedXl, upgradedXl })
        {
            var result = new XadesVerifier().Verify(xml);
            Assert.True(result.IsValid, result.ErrorMessage);
        }

        Assert.Contains("RevocationValues", Encoding.UTF8.GetString(upgradedXl));
    }

    [Fact]
    public async Task Xades_x_l_under_a_buddhist_calendar_has_gregorian_ref_times_and_a_sig_and_refs_timestamp()
    {
        var previous = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar by default, whose years run 543 ahead of
        // Gregorian, so a time formatted with the current culture would land centuries off.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        byte[] xl;
        try
        {
            xl = await new XadesEsxLongSigner(_resolver, _collector, _tsa).SignAsync(Xml, new X509CertificateSigner(Pki.Signer));
        }
        finally
        {
            // Restored in finally, so later code on this thread gets its culture back even if
            // signing throws.
            CultureInfo.CurrentCulture = previous;
        }

        var doc = new XmlDocument();
        doc.LoadXml(Encoding.UTF8.GetString(xl));
        const string xades = "http://uri.etsi.org/01903/v1.3.2#";
        var times = doc.GetElementsByTagName("IssueTime", xades).Cast<XmlNode>()
            .Concat(doc.GetElementsByTagName("ProducedAt", xades).Cast<XmlNode>()).ToList();
        Assert.NotEmpty(times);
        // Each IssueTime and ProducedAt must parse as UTC and lie within an hour of now; a year
        // shifted by 543 would fall far outside that range.
        Assert.All(times, t => Assert.InRange(XmlConvert.ToDateTime(t.InnerText, XmlDateTimeSerializationMode.Utc),
            DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1)));
        // Exactly one SigAndRefsTimeStamp must be present.
        Assert.Single(doc.GetElementsByTagName("SigAndRefsTimeStamp", xades).Cast<XmlNode>());
    }

    [Fact]
    public async Task Ocsp_is_collected_for_each_certificate_of_a_chain_sharing_one_responder()
    {
        // Both certificates below name this same OCSP responder in their AIA extension.
        var ocsp = new Uri(Pki.BaseUrl, "ocsp").AbsoluteUri;
        // Validity starts five minutes back, so notBefore is already past when the certificates
        // are checked.
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        // One RSA key serves both the CA and the leaf; only the issuer differs.
        using var key = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=ZalviRel Test Intermediate CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Basic constraints mark the intermediate as a CA with a path length of zero, so it may
        // issue the leaf but no further CA.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([ocsp], null));
        // Pki.Root issues the CA with serial 01 02, and the CA issues the leaf with 01 03, so the
        // responder sees two distinct certificates.
        using var caPublic = caRequest.Create(Pki.Root, now, now.AddDays(1), [0x01, 0x02]);
        // CopyWithPrivateKey gives the CA its private key so it can sign the leaf.
        using var ca = caPublic.CopyWithPrivateKey(key);
        var leafRequest = new CertificateRequest("CN=ZalviRel Test Leaf", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        leafRequest.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([ocsp], null));
        using var leaf = leafRequest.Create(ca, now, now.AddDays(1), [0x01, 0x03]);

        var data = await _collector.CollectAsync(new CertificateChain([leaf, ca, Pki.Root]));

        // Two responses are expected, one for each certificate naming the OCSP URL, even though
        // both name the same responder.
        Assert.Equal(2, data.OcspResponses.Count);
    }

    [Fact]
    public async Task Chain_is_built_through_aia_and_its_crl_and_ocsp_data_collected()
    {
        // A copy loaded from the raw bytes has no private key, so the chain starts from the public
        // certificate only.
        using var leaf = X509CertificateLoader.LoadCertificate(Pki.Signer.RawData);

        var chain = await new CertificateChainBuilder(_resolver).BuildAsync(leaf);
        var data = await _collector.CollectAsync(chain);

        // AIA leads from the signer to the root, giving a chain of two certificates.
        Assert.Equal([Pki.Signer.Thumbprint, Pki.Root.Thumbprint], chain.Certificates.Select(c => c.Thumbprint));
        var ocsp = new BasicOcspResp(Org.BouncyCastle.Asn1.Ocsp.BasicOcspResponse.GetInstance(Assert.Single(data.OcspResponses)));
        // BouncyCastle returns a null certificate status for a certificate that is good.
        Assert.Null(Assert.Single(ocsp.Responses).GetCertStatus());
        var crl = new Org.BouncyCastle.X509.X509Crl(Assert.Single(data.Crls));
        // Verify throws if the CRL is not signed by the root's key.
        crl.Verify(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(Pki.Root).GetPublicKey());
    }

    public void Dispose()
    {
        _tsa.Dispose();
        _resolver.Dispose();
        _crlClient.Dispose();
        _ocspClient.Dispose();
    }
}
