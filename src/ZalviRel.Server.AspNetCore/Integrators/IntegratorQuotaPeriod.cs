using System.Globalization;

namespace ZalviRel.Server.AspNetCore.Integrators;

/// <summary>
/// Shared helpers for the quota period format (<c>yyyy-MM</c>, UTC) used by
/// <see cref="IIntegratorQuota"/> implementations.
/// </summary>
public static class IntegratorQuotaPeriod
{
    /// <summary>Current period in UTC, formatted <c>yyyy-MM</c>.</summary>
    public static string CurrentUtc()
        => DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>Whole-month anchor matching the period format above.</summary>
    public static DateTimeOffset NextMonthUtc()
    {
        // UtcNow is read once so the year and month come from the same instant.
        DateTime now = DateTime.UtcNow;
        DateTime firstOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // AddMonths rolls over the year, so a December "now" yields the first of January of the
        // next year at 00:00 UTC.
        return new DateTimeOffset(firstOfMonth.AddMonths(1));
    }
}
