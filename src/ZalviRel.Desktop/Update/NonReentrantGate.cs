/*
 * Lets one caller at a time run a body and turns the others away instead of blocking them.
 */
namespace ZalviRel.Desktop.Update;

/// <summary>
/// Single background thread re-enters the checker on every 5h tick; if the
/// network call has not settled by then, overlapping downloads on the same
/// Velopack update directory would race. Atomically claims the critical section;
/// calls while busy are dropped (the primary loop retries on its next tick).
/// </summary>
internal sealed class NonReentrantGate
{
    private int _busy;

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public bool TryRun(Action body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // Atomic 0-to-1 flip; if it finds 1, the body is not run and false is returned.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return false;
        try
        {
            body();
            return true;
        }
        finally
        {
            // Runs even when the body throws, so the exception propagates with the gate already
            // reopened.
            Volatile.Write(ref _busy, 0);
        }
    }
}
