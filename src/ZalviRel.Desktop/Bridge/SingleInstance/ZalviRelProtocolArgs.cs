using System.IO;
using System.Web;

namespace ZalviRel.Desktop.Bridge.SingleInstance;

/// <summary>
/// Parses raw command-line arguments delivered by the single-instance manager
/// into a structured <see cref="ZalviRelProtocolArgs"/> object.
/// Accepts two formats:
///  1. Raw file path (file-association shim or direct argument).
///  2. zalvirel:// deep-link URL scheme (launch, wake, show, sign?path=&lt;url-encoded absolute path&gt;, session/&lt;id&gt;).
/// Does NOT mutate any shared state — pure parsing logic.
/// </summary>
public sealed class ZalviRelProtocolArgs
{
    /// <summary>
    /// Callers branch on this before reading Path or SessionId; every rejected input maps to
    /// Unknown instead of throwing.
    /// </summary>
    public ProtocolAction Action { get; }

    /// <summary>Absolute file path after all validation passes. Null for non-file actions.</summary>
    public string? Path { get; }

    /// <summary>
    /// Opaque sign session id extracted from zalvirel://session/&lt;sessionId&gt;.
    /// Null for non-session actions.
    /// </summary>
    public string? SessionId { get; }

    /// <summary>
    /// Private so instances only come from Parse, which keeps Path set only for SignFile and
    /// FilePath and SessionId only for RedirectSession.
    /// </summary>
    private ZalviRelProtocolArgs(ProtocolAction action, string? path = null, string? sessionId = null)
    {
        Action    = action;
        Path      = path;
        SessionId = sessionId;
    }

    /// <summary>
    /// Parses the given argument array.
    /// Returns a <see cref="ZalviRelProtocolArgs"/> instance with <see cref="Action"/>
    /// set to the appropriate value. Callers must check Action before using Path.
    /// </summary>
    public static ZalviRelProtocolArgs Parse(string[] args)
    {
        if (args is null || args.Length == 0)
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // Only args[0] is considered.
        var raw = args[0];

        if (string.IsNullOrWhiteSpace(raw))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        if (raw.StartsWith("zalvirel://", StringComparison.OrdinalIgnoreCase))
            return ParseUrl(raw);

        // Raw absolute file path
        return ParseFilePath(raw);
    }

    private static ZalviRelProtocolArgs ParseUrl(string raw)
    {
        // A string that starts with the scheme but is not a well-formed absolute URI is rejected
        // rather than retried as a file path.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        var host = uri.Host.ToLowerInvariant();

        return host switch
        {
            "launch" => new ZalviRelProtocolArgs(ProtocolAction.Launch),
            "wake"   => new ZalviRelProtocolArgs(ProtocolAction.Wake),
            "show"   => new ZalviRelProtocolArgs(ProtocolAction.ShowMainWindow),
            "sign"   => ParseSignUrl(uri),
            "session" => ParseSessionUrl(uri),
            _        => new ZalviRelProtocolArgs(ProtocolAction.Unknown),
        };
    }

    /// <summary>
    /// zalvirel://session/&lt;sessionId&gt; → RedirectSession.
    /// The session id must be a short URL-safe opaque token. No query string
    /// is parsed here; only the id shape is validated.
    /// </summary>
    private static ZalviRelProtocolArgs ParseSessionUrl(Uri uri)
    {
        var segment = uri.AbsolutePath.Trim('/');
        if (string.IsNullOrWhiteSpace(segment))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // Reject anything that still looks like a path or traversal attempt
        if (segment.Contains('/'))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // Decoding happens after the '/' check, so an escaped slash survives to IsValidSessionId,
        // whose alphabet then rejects it.
        var decoded = Uri.UnescapeDataString(segment);

        if (!IsValidSessionId(decoded))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        return new ZalviRelProtocolArgs(ProtocolAction.RedirectSession, sessionId: decoded);
    }

    /// <summary>
    /// Session ids are server-generated opaque tokens: 16-128 chars,
    /// alphabet only (A-Z a-z 0-9 -). Never treated as a path.
    /// </summary>
    private static bool IsValidSessionId(string id)
    {
        // Length bounds are inclusive: 16 and 128 characters pass, 15 and 129 fail.
        if (id.Length is < 16 or > 128) return false;
        // IsAsciiLetterOrDigit excludes non-ASCII letters and digits that char.IsLetterOrDigit
        // would accept.
        return id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');
    }

    private static ZalviRelProtocolArgs ParseSignUrl(Uri uri)
    {
        // ParseQueryString already URL-decodes values, so pathVal is the plain path and encoded
        // traversal tokens show up only if they were double-encoded.
        var query = HttpUtility.ParseQueryString(uri.Query);
        var pathVal = query["path"];

        if (string.IsNullOrWhiteSpace(pathVal))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // Reject path-traversal tokens before OS resolution
        if (ContainsTraversal(pathVal))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // A link may not name a network share: looking for the file there would send the user's
        // credentials to that host before anything is confirmed.
        if (IsNetworkPath(pathVal))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        string resolved;
        try
        {
            // GetFullPath resolves relative input against the process working directory; it throws
            // on illegal characters or an empty path, which maps to Unknown.
            resolved = System.IO.Path.GetFullPath(pathVal);
        }
        catch
        {
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);
        }

        // Double-check after resolution
        if (ContainsTraversal(resolved))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        // The file must exist at parse time; a missing file is reported as Unknown, not as
        // SignFile with a path.
        if (!File.Exists(resolved))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        return new ZalviRelProtocolArgs(ProtocolAction.SignFile, path: resolved);
    }

    private static ZalviRelProtocolArgs ParseFilePath(string raw)
    {
        if (ContainsTraversal(raw))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        string resolved;
        try
        {
            resolved = System.IO.Path.GetFullPath(raw);
        }
        catch
        {
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);
        }

        if (ContainsTraversal(resolved))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        if (!File.Exists(resolved))
            return new ZalviRelProtocolArgs(ProtocolAction.Unknown);

        return new ZalviRelProtocolArgs(ProtocolAction.FilePath, path: resolved);
    }

    /// <summary>
    /// \\host\share and //host/share, and the device forms \\?\, \\.\ and \??\ that can name one, start
    /// with two separators or a separator and '?'.
    /// </summary>
    private static bool IsNetworkPath(string path)
        => path.Length > 1 && (path[0] is '\\' or '/') && (path[1] is '\\' or '/' or '?');

    /// <summary>
    /// Matches ".." anywhere, so a legitimate name such as "a..b.pdf" is also rejected; encoded
    /// tokens are checked without regard to case.
    /// </summary>
    private static bool ContainsTraversal(string path)
        => path.Contains("..", StringComparison.Ordinal)
        || path.Contains("%2e%2e", StringComparison.OrdinalIgnoreCase)
        || path.Contains("%2f", StringComparison.OrdinalIgnoreCase)
        || path.Contains("%5c", StringComparison.OrdinalIgnoreCase);
}
