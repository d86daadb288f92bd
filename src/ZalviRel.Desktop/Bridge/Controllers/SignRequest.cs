/*
 * Holds a signing request: base64 content, a format string and an optional document URI.
 */
namespace ZalviRel.Desktop.Bridge.Controllers;

public sealed record SignRequest(string ContentBase64, string Format, string? DocumentUri = null);
