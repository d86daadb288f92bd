/*
 * Checks CMS SignedData blobs that carry CAdES signatures and returns one combined result.
 * VerifyInternal parses the blob and takes the signed bytes from the encapsulated content or from
 * the caller's detached copy. For each SignerInfo whose certificate is found in the SignedData
 * pool, it runs the message-digest, signature, signing-certificate-v2, signing-time, timestamp and
 * long-term-data helpers. Parse and extraction errors become Malformed results rather than
 * exceptions. Per-signer failures clear a shared validity flag, and Escalate lets the first
 * failure decide the primary status. The timestamp check hashes the SignerInfo signature value,
 * which is the same input CadesTSigner.AddTimestampAsync stamps.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Esf;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using ZalviRel.Exceptions;
using ZalviRel.Internal;
using ZalviRel.Validation;
using BcX509 = Org.BouncyCastle.X509;

namespace ZalviRel.Cades;

/// <summary>
/// Verifies CAdES (CMS Advanced Electronic Signatures, ETSI EN 319 122) signatures: parses the CMS SignedData,
/// validates the message-digest and signature for every SignerInfo, and cross-checks the CAdES-specific signed
/// attributes (signing-certificate-v2 binding, signing-time, embedded signature-time-stamp).
/// </summary>
public sealed class CadesVerifier
{
    /// <summary>
    /// These identify the CAdES attributes read below. Signing-certificate-v2 is looked up among
    /// the signed attributes, and the other three among the unsigned attributes.
    /// </summary>
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";
    private const string SignatureTimeStampTokenOid = "1.2.840.113549.1.9.16.2.14";
    private const string CertValuesOid = "1.2.840.113549.1.9.16.2.23";
    private const string RevocationValuesOid = "1.2.840.113549.1.9.16.2.24";

    /// <summary>
    /// Verifies a CAdES signature blob. The content is read from the encapsulated <c>eContent</c> if present;
    /// for detached signatures call <see cref="Verify(byte[], byte[])"/> instead.
    /// </summary>
    public SignatureValidationResult Verify(byte[] cmsSignedData)
    {
        // A null detachedContent makes VerifyInternal rely on eContent. If the blob is actually
        // detached, ExtractContentBytes throws and the caller gets a Malformed result.
        return VerifyInternal(cmsSignedData, detachedContent: null);
    }

    /// <summary>
    /// Verifies a CAdES signature blob with the supplied detached content.
    /// </summary>
    public SignatureValidationResult Verify(byte[] cmsSignedData, byte[] detachedContent)
    {
        // A null is rejected here so that it cannot silently fall into the encapsulated-content
        // path of VerifyInternal.
        ArgumentNullException.ThrowIfNull(detachedContent);
        return VerifyInternal(cmsSignedData, detachedContent);
    }

    /// <summary>
    /// Returns Malformed for empty, unparsable or content-less input and for a blob without
    /// SignerInfos. Otherwise it returns the aggregated per-signer outcome.
    /// </summary>
    private static SignatureValidationResult VerifyInternal(byte[] cmsSignedData, byte[]? detachedContent)
    {
        if (cmsSignedData is null || cmsSignedData.Length == 0)
            return SignatureValidationResult.Malformed("Input is empty.");

        CmsSignedData signed;
        try
        {
            // With detached content, the caller's bytes are wrapped as the signed content, so the
            // digest checks later hash the caller's copy.
            signed = detachedContent is null
                ? new CmsSignedData(cmsSignedData)
                : new CmsSignedData(new CmsProcessableByteArray(detachedContent), cmsSignedData);
        }
        catch (Exception ex)
        {
            return SignatureValidationResult.Malformed("Cannot parse CMS SignedData: " + ex.Message);
        }

        byte[] contentBytes;
        try
        {
            // The signed bytes are materialised once and reused for every SignerInfo's
            // message-digest check.
            contentBytes = ExtractContentBytes(signed, detachedContent);
        }
        catch (Exception ex)
        {
            return SignatureValidationResult.Malformed("Cannot extract encapsulated content: " + ex.Message);
        }

        // This one certificate pool serves both to locate each signer's certificate and, later, as
        // candidate CRL issuers.
        var certs = signed.GetCertificates();
        var signers = signed.GetSignerInfos().GetSigners();
        if (signers.Count == 0)
            return SignatureValidationResult.Malformed("No SignerInfo present.");

        var signerInfos = new List<SignerValidationInfo>(signers.Count);
        // allCryptoValid starts true and any failure clears it. firstFailureStatus stays Valid
        // until Escalate records the first failure.
        var allCryptoValid = true;
        var firstFailureStatus = ValidationStatus.Valid;

        foreach (SignerInformation signer in signers)
        {
            // The first pool certificate that matches the SignerInfo's identifier is treated as
            // the signer's certificate.
            var signerBcCert = certs.EnumerateMatches(signer.SignerID).FirstOrDefault();
            if (signerBcCert is null)
            {
                // A signer without a certificate adds no SignerValidationInfo, so the result can
                // list fewer signers than the blob holds.
                allCryptoValid = false;
                firstFailureStatus = Escalate(firstFailureStatus, ValidationStatus.SigningCertificateMissing);
                continue;
            }

            X509Certificate2 signerCert = new(signerBcCert.GetEncoded());
            // Only the SHA-256, SHA-384 and SHA-512 OIDs map to a name. Any other OID raises
            // SignatureVerificationException from HashNameFromOid.
            HashAlgorithmName hashName = HashNameFromOid(signer.DigestAlgOid);

            bool messageDigestValid = VerifyMessageDigest(signer, contentBytes, hashName);
            bool signatureValid = false;
            try
            {
                // Any exception from BouncyCastle's verification is recorded as an invalid
                // signature rather than propagated.
                signatureValid = signer.Verify(signerBcCert.GetPublicKey());
            }
            catch
            {
                signatureValid = false;
            }

            bool signingCertRefValid = VerifySigningCertificateV2(signer, signerBcCert);
            DateTimeOffset? signingTime = TryGetSigningTime(signer);
            TimestampValidationInfo? timestampInfo = TryValidateTimestamp(signer);
            // EnumerateMatches(null) yields every certificate in the pool. These certificates
            // become candidate CRL issuers alongside any certificates found in the
            // certificate-values attribute.
            CadesLongTermData? longTermInfo = TryParseLongTermData(signer, signerBcCert, certs.EnumerateMatches(null));

            signerInfos.Add(new SignerValidationInfo(
                signerCert,
                hashName,
                signatureValid,
                messageDigestValid,
                signingCertRefValid,
                signingTime,
                timestampInfo,
                longTermInfo));

            // A digest mismatch takes precedence: when the content differs, a bad signature is not
            // escalated separately, so the status becomes ContentMismatch.
            if (!messageDigestValid)
            {
                allCryptoValid = false;
                firstFailureStatus = Escalate(firstFailureStatus, ValidationStatus.ContentMismatch);
            }
            else if (!signatureValid)
            {
                allCryptoValid = false;
                firstFailureStatus = Escalate(firstFailureStatus, ValidationStatus.SignatureInvalid);
            }

            // The signing-certificate reference is judged independently of the two checks above. A
            // signer can therefore fail both here and there, but Escalate keeps only the earliest
            // status.
            if (!signingCertRefValid)
            {
                allCryptoValid = false;
                firstFailureStatus = Escalate(firstFailureStatus, ValidationStatus.SigningCertificateReferenceMismatch);
            }

            // A timestamp that is present but has a wrong imprint or a failed TSA signature is
            // reported as SignatureInvalid. A null timestamp adds no failure.
            if (timestampInfo is not null && (!timestampInfo.MessageImprintValid || !timestampInfo.TsaSignatureValid))
            {
                allCryptoValid = false;
                firstFailureStatus = Escalate(firstFailureStatus, ValidationStatus.SignatureInvalid);
            }
        }

        return new SignatureValidationResult(
            allCryptoValid,
            firstFailureStatus,
            signerInfos);
    }

    /// <summary>
    /// When eContent is absent, the signature is detached, so the caller's bytes are returned, or
    /// an exception is thrown if none were supplied. Otherwise the encapsulated content is written
    /// out to a byte array.
    /// </summary>
    private static byte[] ExtractContentBytes(CmsSignedData signed, byte[]? detachedContent)
    {
        var cmsContent = signed.SignedContent;
        if (cmsContent is null)
        {
            return detachedContent ?? throw new SignatureVerificationException(
                "Detached signature requires externally-supplied content.");
        }

        using var ms = new MemoryStream();
        cmsContent.Write(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The message-digest signed attribute holds the content hash claimed by the signer. If the
    /// signed attributes or that attribute are missing, the result is false. The comparison runs in
    /// fixed time.
    /// </summary>
    private static bool VerifyMessageDigest(SignerInformation signer, byte[] content, HashAlgorithmName hash)
    {
        var attrs = signer.SignedAttributes;
        var mdAttr = attrs?[CmsAttributes.MessageDigest];
        if (mdAttr is null)
            return false;

        var attrValue = (Org.BouncyCastle.Asn1.Asn1OctetString)mdAttr.AttrValues[0];
        var claimed = attrValue.GetOctets();
        var computed = BouncyCastleInterop.ComputeHash(content, hash);
        return CryptographicOperations.FixedTimeEquals(claimed, computed);
    }

    /// <summary>
    /// This checks that the signing-certificate-v2 attribute names the certificate actually used. A
    /// missing or unparsable attribute, an empty list or an unsupported hash all yield false.
    /// </summary>
    private static bool VerifySigningCertificateV2(SignerInformation signer, BcX509.X509Certificate signerCert)
    {
        var attrs = signer.SignedAttributes;
        var sc2Attr = attrs?[new DerObjectIdentifier(SigningCertificateV2Oid)];
        if (sc2Attr is null)
            return false;

        SigningCertificateV2 sc2;
        try
        {
            sc2 = SigningCertificateV2.GetInstance(sc2Attr.AttrValues[0]);
        }
        catch
        {
            return false;
        }

        var essCerts = sc2.GetCerts();
        if (essCerts.Length == 0)
            return false;

        // Only the first ESSCertIDv2 is compared, since it identifies the signing certificate. Any
        // later entries are ignored.
        var first = essCerts[0];
        // When the hash algorithm is omitted, SHA-256 is assumed, which is the ESSCertIDv2
        // default.
        var hashAlgOid = first.HashAlgorithm?.Algorithm?.Id ?? NistObjectIdentifiers.IdSha256.Id;
        HashAlgorithmName hashName;
        try
        {
            hashName = HashNameFromOid(hashAlgOid);
        }
        catch (SignatureVerificationException)
        {
            // A hash outside SHA-256/384/512 cannot be checked, so the reference does not match.
            return false;
        }

        var claimedCertHash = first.GetCertHash();
        // The hash covers the DER encoding of the pool certificate. A different certificate with
        // the same issuer and serial therefore produces a different hash and fails the check.
        var actualCertHash = BouncyCastleInterop.ComputeHash(signerCert.GetEncoded(), hashName);

        return CryptographicOperations.FixedTimeEquals(claimedCertHash, actualCertHash);
    }

    /// <summary>
    /// Returns null when the signature-time-stamp attribute is absent, when the token cannot be
    /// parsed, or when the token's imprint hash is unsupported. The caller treats null as having no
    /// timestamp.
    /// </summary>
    private static TimestampValidationInfo? TryValidateTimestamp(SignerInformation signer)
    {
        var attrs = signer.UnsignedAttributes;
        var tsAttr = attrs?[new DerObjectIdentifier(SignatureTimeStampTokenOid)];
        if (tsAttr is null)
            return null;

        TimeStampToken? token;
        HashAlgorithmName hashName;
        try
        {
            var inner = new CmsSignedData(ContentInfo.GetInstance(tsAttr.AttrValues[0]));
            token = new TimeStampToken(inner);
            // An imprint hash outside SHA-256/384/512 cannot be checked, like a token that
            // cannot be parsed.
            hashName = HashNameFromOid(token.TimeStampInfo.HashAlgorithm.Algorithm.Id);
        }
        catch
        {
            return null;
        }

        var tsInfo = token.TimeStampInfo;

        var expectedImprint = tsInfo.GetMessageImprintDigest();
        // The imprint is recomputed over the SignerInfo signature value. For example, a SHA-256
        // token carries a 32-byte imprint, which is compared with the 32-byte SHA-256 digest of
        // that signature value.
        var actualImprint = BouncyCastleInterop.ComputeHash(signer.GetSignature(), hashName);
        bool imprintValid = CryptographicOperations.FixedTimeEquals(expectedImprint, actualImprint);

        X509Certificate2? tsaCert = null;
        bool tsaSignatureValid = false;
        try
        {
            // The TSA certificate must be embedded in the token. If it is not found, both tsaCert
            // and tsaSignatureValid keep their defaults.
            var tsaBcCert = token.GetCertificates().EnumerateMatches(token.SignerID).FirstOrDefault();
            if (tsaBcCert is not null)
            {
                tsaCert = new X509Certificate2(tsaBcCert.GetEncoded());
                // Validate throws when the token signature or the TSA certificate is unacceptable,
                // and the catch below turns that into false.
                token.Validate(tsaBcCert);
                tsaSignatureValid = true;
            }
        }
        catch
        {
            tsaSignatureValid = false;
        }

        // GenTime is stamped as UTC before it is wrapped in a DateTimeOffset.
        return new TimestampValidationInfo(
            new DateTimeOffset(DateTime.SpecifyKind(tsInfo.GenTime, DateTimeKind.Utc)),
            hashName,
            imprintValid,
            tsaSignatureValid,
            tsaCert,
            tsInfo.Policy);
    }

    private static CadesLongTermData? TryParseLongTermData(SignerInformation signer, BcX509.X509Certificate signerBcCert)
        => TryParseLongTermData(signer, signerBcCert, Array.Empty<BcX509.X509Certificate>());

    /// <summary>
    /// Returns null unless at least one of the certificate-values or revocation-values attributes
    /// exists. Parse errors in either attribute are swallowed, so the record can be partial.
    /// </summary>
    private static CadesLongTermData? TryParseLongTermData(
        SignerInformation signer,
        BcX509.X509Certificate signerBcCert,
        IEnumerable<BcX509.X509Certificate> signedDataCerts)
    {
        var attrs = signer.UnsignedAttributes;
        if (attrs is null)
            return null;

        var certValsAttr = attrs[new DerObjectIdentifier(CertValuesOid)];
        var revValsAttr = attrs[new DerObjectIdentifier(RevocationValuesOid)];
        if (certValsAttr is null && revValsAttr is null)
            return null;

        var embeddedCerts = new List<X509Certificate2>();
        // CRL issuers can come from the SignedData pool or from the certificate-values attribute,
        // so both sources are collected into one list.
        var crlIssuerCandidates = new List<BcX509.X509Certificate>(signedDataCerts ?? Array.Empty<BcX509.X509Certificate>());
        if (certValsAttr is not null)
        {
            try
            {
                var certValues = CertificateValues.GetInstance(certValsAttr.AttrValues[0]);
                foreach (var c in certValues.GetCertificates())
                {
                    embeddedCerts.Add(new X509Certificate2(c.GetEncoded()));
                    // The same certificate is kept twice: once as an X509Certificate2 for the
                    // result, and once as a BouncyCastle certificate for CRL signature checks.
                    crlIssuerCandidates.Add(new BcX509.X509Certificate(c));
                }
            }
            catch
            {
                // Best-effort.
            }
        }

        int crlCount = 0, ocspCount = 0;
        // The status stays Unknown when the revocation values are absent or cannot be parsed.
        var revocationStatus = RevocationStatus.Unknown;

        if (revValsAttr is not null)
        {
            try
            {
                var revValues = RevocationValues.GetInstance(revValsAttr.AttrValues[0]);
                var crls = revValues.GetCrlVals() ?? Array.Empty<CertificateList>();
                var ocsps = revValues.GetOcspVals() ?? Array.Empty<BasicOcspResponse>();

                // The counts are recorded before any CRL is evaluated, so they survive a failure
                // during evaluation.
                crlCount = crls.Length;
                ocspCount = ocsps.Length;

                // Only CRLs whose signature checks against the key that signed the signer's
                // certificate count toward revocation; OCSP responses are counted but not evaluated.
                var verifiedCrls = crls.Where(c => IsCrlSignedByIssuer(c, signerBcCert, crlIssuerCandidates)).ToArray();
                revocationStatus = DetermineRevocationStatus(signerBcCert, verifiedCrls);
            }
            catch
            {
                // Best-effort.
            }
        }

        return new CadesLongTermData(embeddedCerts, crlCount, ocspCount, revocationStatus);
    }

    /// <summary>
    /// Returns Unknown when no CRLs are given or when none of them matches the signer's issuer.
    /// Returns Revoked as soon as a matching CRL lists the certificate, and Good otherwise. For
    /// example, with one CRL from another CA and one from the signer's CA that does not list it,
    /// the result is Good.
    /// </summary>
    private static RevocationStatus DetermineRevocationStatus(BcX509.X509Certificate signerCert, CertificateList[] crls)
    {
        if (crls.Length == 0)
            return RevocationStatus.Unknown;

        bool hadIssuerMatch = false;
        foreach (var crlAsn1 in crls)
        {
            var crl = new Org.BouncyCastle.X509.X509Crl(crlAsn1);
            if (crl.IssuerDN.Equivalent(signerCert.IssuerDN, false))
            {
                hadIssuerMatch = true;
                if (crl.IsRevoked(signerCert))
                    return RevocationStatus.Revoked;
            }
        }

        return hadIssuerMatch ? RevocationStatus.Good : RevocationStatus.Unknown;
    }

    /// <summary>
    /// Returns true only when some candidate whose subject matches the CRL issuer has a key that
    /// verifies both the signer's certificate and the CRL. Any parse error yields false.
    /// </summary>
    private static bool IsCrlSignedByIssuer(
        CertificateList crlAsn1,
        BcX509.X509Certificate signerCert,
        IEnumerable<BcX509.X509Certificate> issuers)
    {
        try
        {
            var crl = new BcX509.X509Crl(crlAsn1);
            foreach (var issuer in issuers)
            {
                // Several certificates may share a subject, for example after a CA key renewal, so
                // each one is tried until one verifies both signatures. A certificate that only
                // carries the issuer's name proves nothing: its key must also have signed the
                // signer's certificate.
                if (!issuer.SubjectDN.Equivalent(crl.IssuerDN, false))
                    continue;
                try
                {
                    // Both Verify calls throw on a mismatch, so reaching the return means one key
                    // verified both signatures.
                    signerCert.Verify(issuer.GetPublicKey());
                    crl.Verify(issuer.GetPublicKey());
                    return true;
                }
                catch
                {
                    // Try the next certificate with a matching subject.
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// The signing-time attribute is optional. A missing or unreadable value gives null instead of
    /// failing verification.
    /// </summary>
    private static DateTimeOffset? TryGetSigningTime(SignerInformation signer)
    {
        var attrs = signer.SignedAttributes;
        var timeAttr = attrs?[CmsAttributes.SigningTime];
        if (timeAttr is null)
            return null;

        try
        {
            var t = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(timeAttr.AttrValues[0]);
            // The ASN.1 time is converted to a DateTime and tagged as UTC before it is wrapped.
            return new DateTimeOffset(DateTime.SpecifyKind(t.ToDateTime(), DateTimeKind.Utc));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps a digest OID to a .NET hash name. Unsupported OIDs throw, and the callers either catch
    /// that exception or let it propagate.
    /// </summary>
    private static HashAlgorithmName HashNameFromOid(string oid) => oid switch
    {
        var o when o == NistObjectIdentifiers.IdSha256.Id => HashAlgorithmName.SHA256,
        var o when o == NistObjectIdentifiers.IdSha384.Id => HashAlgorithmName.SHA384,
        var o when o == NistObjectIdentifiers.IdSha512.Id => HashAlgorithmName.SHA512,
        _ => throw new SignatureVerificationException("Unsupported digest algorithm OID: " + oid),
    };

    /// <summary>
    /// For example, Valid followed by ContentMismatch becomes ContentMismatch, and a later
    /// SignatureInvalid leaves it at ContentMismatch.
    /// </summary>
    private static ValidationStatus Escalate(ValidationStatus current, ValidationStatus candidate)
    {
        // Keep the first failure as the result's primary status.
        return current == ValidationStatus.Valid ? candidate : current;
    }
}
