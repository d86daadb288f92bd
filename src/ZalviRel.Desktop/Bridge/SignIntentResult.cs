namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// The desktop user's disposition on a <see cref="SignIntent"/>.
///
/// <list type="bullet">
///   <item>
///     <description>
///       <b>Approve:</b> <see cref="Approved"/> is <see langword="true"/>
///       and <see cref="SignedContentBase64"/> carries the signed bytes
///       as base64. <see cref="Error"/> stays <see langword="null"/>.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Reject:</b> <see cref="Approved"/> is <see langword="false"/>;
///       <see cref="SignedContentBase64"/> stays <see langword="null"/>;
///       <see cref="Error"/> carries the reason — by default
///       <c>"user_rejected"</c>.
///     </description>
///   </item>
/// </list>
/// </summary>
public sealed record SignIntentResult(
    bool Approved,
    string? SignedContentBase64,
    string? Error)
{
    /// <summary>Constructs an approval result.</summary>
    public static SignIntentResult Approve(string signedBase64) =>
        new(Approved: true, signedBase64, null);

    /// <summary>Constructs a rejection result.</summary>
    public static SignIntentResult Reject(string reason = "user_rejected") =>
        new(Approved: false, null, reason);

    /// <summary>Constructs a failure result carrying the given
    /// error message.
    /// </summary>
    public static SignIntentResult Failed(string error) =>
        new(Approved: false, null, error);
}
