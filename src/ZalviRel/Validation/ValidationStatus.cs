namespace ZalviRel.Validation;

/// <summary>Overall verdict of a signature check. The names are sent to clients as they are.</summary>
public enum ValidationStatus
{
    Valid,
    Invalid,
    Malformed,
    SigningCertificateMissing,
    ContentMismatch,
    SignatureInvalid,
    SigningCertificateReferenceMismatch,
}

/// <summary>Revocation verdict for a signer certificate.</summary>
public enum RevocationStatus
{
    Unknown,
    Good,
    Revoked,
}
