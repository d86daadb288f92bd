namespace ZalviRel.Desktop.Bridge.Webhook;

/// <summary>
/// Details about the signing certificate used to produce the signed document. All properties are
/// optional.
/// </summary>
public sealed record WebhookSignerInfo(
    string? SubjectCommonName = null,
    string? SubjectSerialNumber = null,
    string? CertificateSerial = null);
