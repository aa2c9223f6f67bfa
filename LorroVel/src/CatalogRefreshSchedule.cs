namespace LorroVel;

/// <summary>Hourly catalog refresh timing with throttled manual requests and delayed retries.</summary>
public sealed class CatalogRefreshSchedule
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly object _gate = new();
    private DateTimeOffset _next = DateTimeOffset.MinValue;
    private DateTimeOffset _last = DateTimeOffset.MinValue;

    /// <summary>Makes the next refresh due now unless one was taken during the last five minutes.</summary>
    public void Request(DateTimeOffset now)
    {
        lock (_gate)
        {
            // A manual request within five minutes of the last taken refresh is ignored, so
            // repeated presses cannot trigger back-to-back refreshes.
            if (now - _last >= TimeSpan.FromMinutes(5)) _next = DateTimeOffset.MinValue;
        }
    }
    /// <summary>Claims a due refresh and schedules the following one.</summary>
    public bool Take(DateTimeOffset now)
    {
        lock (_gate)
        {
            if (now < _next) return false;
            _last = now;
            // Taking at 10:00 makes the next one due at 11:00 unless Request or Retry moves it.
            _next = now.Add(Interval);
            return true;
        }
    }
    /// <summary>Schedules another attempt five minutes after a failed refresh.</summary>
    public void Retry(DateTimeOffset now)
    {
        // Overwrites the hourly slot, so after a failure at 10:00 the next attempt is due at
        // 10:05.
        lock (_gate) { _next = now.AddMinutes(5); }
    }
}
