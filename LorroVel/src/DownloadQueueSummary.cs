namespace LorroVel;

/// <summary>
/// Overview of the download queue for a reply: how many jobs wait, run, are paused, need the
/// user, have failed or are done, plus the byte progress of the jobs that are not finished.
/// </summary>
public sealed record DownloadQueueSummary(
    int Queued,
    int Active,
    int Paused,
    int NeedsAttention,
    int Failed,
    int Completed,
    long DownloadedBytes,
    long ExpectedBytes,
    long BytesPerSecond)
{
    /// <summary>
    /// Counts each job once by its state. Byte totals cover only jobs that are not complete or
    /// cancelled, so the progress describes the remaining queue.
    /// </summary>
    public static DownloadQueueSummary From(IEnumerable<DownloadJob> jobs)
    {
        int queued = 0, active = 0, paused = 0, attention = 0, failed = 0, completed = 0;
        long downloaded = 0, expected = 0, speed = 0;
        foreach (var job in jobs)
        {
            switch (job.State)
            {
                case "queued" or "waiting_source": queued++; break;
                case "paused" or "pausing": paused++; break;
                case "captcha" or "host_captcha" or "needs_key": attention++; break;
                case "error": failed++; break;
                case "complete" or "cancelled": completed++; break;
                default: active++; break;
            }
            if (job.State is "complete" or "cancelled") continue;
            foreach (var file in job.Files ?? [])
            {
                expected += Math.Max(0, file.ExpectedBytes);
                downloaded += Math.Clamp(file.DownloadedBytes, 0, Math.Max(0, file.ExpectedBytes));
                speed += Math.Max(0, file.Speed);
            }
        }
        return new(queued, active, paused, attention, failed, completed, downloaded, expected, speed);
    }
}
