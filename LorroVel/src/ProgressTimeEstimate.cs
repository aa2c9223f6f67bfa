/*
 * Estimates the seconds remaining for a progress counter from samples kept at most once per second
 * within a 20-second window. Observe expects non-decreasing times and progress for one total;
 * invalid input, a changed total or a step backwards clears the history.
 */
namespace LorroVel;

public sealed class ProgressTimeEstimate
{
    private readonly Queue<(DateTimeOffset At, long Done)> _samples = new();
    private long _total;
    private DateTimeOffset? _lastChange;

    public double? Observe(long done, long total, DateTimeOffset now)
    {
        if (total <= 0 || done < 0 || done > total)
        {
            Reset();
            return null;
        }
        if (_samples.Count > 0 && (total != _total || done < _samples.Last().Done || now < _samples.Last().At))
            Reset();
        _total = total;
        if (_samples.Count == 0 || done != _samples.Last().Done)
            _lastChange = now;
        if (_samples.Count == 0 || (now - _samples.Last().At).TotalSeconds >= 1)
            _samples.Enqueue((now, done));
        while (_samples.Count > 1 && (now - _samples.Peek().At).TotalSeconds > 20)
            _samples.Dequeue();
        // No estimate once finished or after progress has stalled for 10 seconds or more.
        if (_samples.Count < 2 || done == total || _lastChange is not { } lastChange || (now - lastChange).TotalSeconds >= 10)
            return null;
        var first = _samples.Peek();
        var elapsed = (now - first.At).TotalSeconds;
        var bytes = done - first.Done;
        if (elapsed < 5 || bytes <= 0)
            return null;
        // For example, 500 remaining with 250 done over 10 seconds gives 20 seconds.
        var estimate = (total - done) * elapsed / bytes;
        // Estimates beyond seven days yield null.
        return double.IsFinite(estimate) && estimate <= TimeSpan.FromDays(7).TotalSeconds ? estimate : null;
    }
    public void Reset()
    {
        _samples.Clear();
        _total = 0;
        _lastChange = null;
    }
}
