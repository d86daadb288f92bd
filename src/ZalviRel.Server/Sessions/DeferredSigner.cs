using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Abstractions;

namespace ZalviRel.Server.Sessions;

/// <summary>
/// <see cref="ISigner"/> whose Sign() blocks until an external producer completes it with a pre-computed raw signature.
/// Used for ZalviRel's hash-only signing flow: the client provides the certificate, Sign() captures the data to sign,
/// and the caller awaits <see cref="DataToSignTask"/> to retrieve it.
///
/// The DataToSignTask exposes the to-be-signed octets (not hashed, not padded). The raw signature must be supplied through
/// <see cref="CompleteWith"/> within the configured <see cref="SignatureTimeout"/>.
/// </summary>
internal sealed class DeferredSigner : ISigner
{
    /// <summary>
    /// Continuations run asynchronously so that awaiters of the data to sign never run inline on the
    /// thread that stays blocked in Sign().
    /// </summary>
    private readonly TaskCompletionSource<byte[]> _dataToSignSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<byte[]> _rawSignatureSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _sessionCts = new();

    /// <summary>
    /// Cancelled when the session is torn down through <see cref="Cancel"/>.
    /// </summary>
    public CancellationToken SessionCt => _sessionCts.Token;

    public DeferredSigner(X509Certificate2 certificate, TimeSpan? signatureTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(certificate);

        Certificate = certificate;
        SignatureTimeout = signatureTimeout ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Task that resolves with the data to sign once the CAdES/XAdES signer has called Sign(). Callers can await this to retrieve the
    /// value and forward it off-thread.
    /// </summary>
    public Task<byte[]> DataToSignTask => _dataToSignSource.Task;

    public X509Certificate2 Certificate { get; }
    public TimeSpan SignatureTimeout { get; }

    /// <summary>
    /// Called on the CAdES/XAdES signer's thread when it needs a signature. Blocks until CompleteWith is called,
    /// which sets the raw signature that Sign() returns.
    /// </summary>
    public byte[] Sign(byte[] dataToBeSigned, HashAlgorithmName hashAlgorithm)
    {
        ArgumentNullException.ThrowIfNull(dataToBeSigned);

        // TrySetResult keeps only the first data to sign; a later Sign() call on the same instance will
        // not replace it and gets back the signature that was already completed.
        _dataToSignSource.TrySetResult(dataToBeSigned);

        // The timeout starts when Sign() is called, not when the signer is built, so with the
        // default of five minutes the agent has that long from the moment the data to sign is published.
        using var timeoutCts = new CancellationTokenSource(SignatureTimeout);
        // Try-set races safely with CompleteWith and Cancel: whichever completes first wins, and
        // the rest are ignored.
        timeoutCts.Token.Register(() =>
            _rawSignatureSource.TrySetException(new TimeoutException($"Hash-only signing session timed out after {SignatureTimeout}. " +
                                                                    "The client agent did not return a raw signature in time.")));
        // This blocks synchronously because the CAdES/XAdES signer's callback is synchronous; a failure comes
        // out as the original exception, not an AggregateException.
        return _rawSignatureSource.Task.GetAwaiter().GetResult();
    }

    public void CompleteWith(byte[] rawSignature)
    {
        ArgumentNullException.ThrowIfNull(rawSignature);

        if (rawSignature.Length == 0)
        {
            throw new ArgumentException("Raw signature must not be empty.", nameof(rawSignature));
        }

        _rawSignatureSource.TrySetResult(rawSignature);
    }

    public void Cancel(Exception? reason = null)
    {
        // The signature task fails before the token is cancelled, so a blocked Sign() is released
        // even if cancelling the token throws.
        _rawSignatureSource.TrySetException(reason ?? new OperationCanceledException("Hash-only signing session was cancelled."));

        try
        {
            _sessionCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
