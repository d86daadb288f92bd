namespace ZalviRel.Desktop.ViewModels;

/// <summary>What the bridge approval dialog hands back to App.</summary>
public sealed record BridgeSigningOutcome(
    bool Success,
    string? SignedContentBase64,
    string? SignerSubject,
    string? SignerThumbprint,
    string? Error)
{
    public static BridgeSigningOutcome Signed(string signedContentBase64, string signerSubject, string signerThumbprint) =>
        new(true, signedContentBase64, signerSubject, signerThumbprint, null);

    /// <summary>The user closed or cancelled the dialog.</summary>
    public static BridgeSigningOutcome Cancelled() => new(false, null, null, null, "user_rejected");
}

/// <summary>What the redirect-sign dialog hands back to its engine.</summary>
public sealed record RedirectSignOutcome(
    bool Success,
    string? SignerSubject,
    string? SignerThumbprint,
    string? SuccessRedirectUrl,
    string? Error)
{
    public static RedirectSignOutcome Completed(string signerSubject, string signerThumbprint, string successRedirectUrl) =>
        new(true, signerSubject, signerThumbprint, successRedirectUrl, null);

    /// <summary>Error is "user_cancelled", the value the engine checks.</summary>
    public static RedirectSignOutcome Cancelled() => new(false, null, null, null, "user_cancelled");
}
