namespace ZalviRel.Desktop.Bridge;

/// <summary>
/// One bridged sign request awaiting operator approval. The
/// matching <see cref="TaskCompletionSource{TResult}"/> is resolved
/// once the desktop user approves or rejects the request.
/// </summary>
public sealed record SignIntent(
    /// <summary>The bytes to be signed, encoded as base64.</summary>
    string ContentBase64,
    /// <summary>The sign-request format discriminator.</summary>
    string Format,
    /// <summary>The origin of the requesting tab — e.g.
    /// <c>"https://app.example.com:5001"</c>.</summary>
    string Origin,
    /// <summary>The completion source resolved once the user
    /// approves or rejects.</summary>
    TaskCompletionSource<SignIntentResult> Tcs,
    /// <summary>Optional URL of the document to preview
    /// in the approval dialog.</summary>
    string? DocumentUri = null)
{
    /// <summary>Returns the base64-decoded byte length, or -1 if
    /// the string isn't valid base64.</summary>
    public int ContentLengthBytes
    {
        get
        {
            // Decodes the whole payload on every access rather than storing the length; a null or
            // malformed base64 string lands in the catch and yields -1.
            try { return Convert.FromBase64String(ContentBase64).Length; }
            catch { return -1; }
        }
    }
}
