namespace ZalviRel.Desktop.Services;

/// <summary>Prepare işlem sonucu.</summary>
public sealed record RedirectPrepareResult(byte[] DataToSign, string Algorithm, string DocumentName, string Origin);

/// <summary>Complete işlem sonucu — imza tamamlandı, sonuç.</summary>
public sealed record RedirectCompleteResult(string Status, string SuccessRedirectUrl);

/// <summary>Session durum sorgulama sonucu.</summary>
public sealed record RedirectSessionInfoResult(
    string SessionId, string Status, string DocumentName, string Origin,
    string SuccessRedirectUrl, string CancelRedirectUrl);
