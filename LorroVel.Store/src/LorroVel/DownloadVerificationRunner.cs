/*
 * Verifies downloaded package files by hashing them in the background while callers poll for the
 * outcome. Each poll for an id either starts a background run or reads the progress snapshot that
 * run last published, and the finished hash is returned only once, after which the entry is
 * removed. A shared semaphore means at most two runs hash at the same time. `Cancel`, `Prune` and
 * `StopAsync` cancel runs, but an entry is removed and disposed only once its task has completed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace LorroVel;

internal sealed class DownloadVerificationRunner
{
    private readonly Func<string, CancellationToken, Action<long>, Task<string>> _hashFile;
    private readonly ConcurrentDictionary<string, Work> _work;
    /// <summary>
    /// Two slots: any further runs wait in `RunAsync` until an earlier run releases its slot.
    /// </summary>
    private readonly SemaphoreSlim _slots;

    public DownloadVerificationRunner(Func<string, CancellationToken, Action<long>, Task<string>> hashFile)
    {
        _hashFile = hashFile; _work = new(StringComparer.Ordinal); _slots = new(2, 2);
    }

    public async Task<Result> PollAsync(string id, string root, IReadOnlyList<DownloadFile> files, string phase, Action<DownloadVerification> publish, CancellationToken ct)
    {
        // The key ties a run to its root and phase, so a poll for the same id with a different
        // root or phase replaces the run.
        string key = root + "|" + phase;
        // A replaced or cancelled run is cancelled first, and while it is still finishing the
        // caller gets its last progress instead of a second run being started.
        if (_work.TryGetValue(id, out var stale) &&
            (stale.Key != key || stale.Cancellation.IsCancellationRequested)) { stale.Cancel(); if (!stale.Task.IsCompleted) return new Result(false, null, Volatile.Read(ref stale.Progress)); _work.TryRemove(id, out _); stale.Dispose(); }
        bool started = false;
        if (!_work.TryGetValue(id, out var work))
        {
            // Negative expected sizes count as zero, so the total never shrinks.
            long total = files.Sum(f => Math.Max(0, f.ExpectedBytes));
            work = new Work(key, total, Path.GetFileName(files.FirstOrDefault()?.Name), phase, ct);
            // The run's token is linked to the first poll's token, so cancelling that poll also
            // ends the run, and the next poll then discards the entry.
            work.Task = Task.Run(() => RunAsync(work, root, files, phase, publish), CancellationToken.None);
            _work[id] = work;
            started = true;
            // Reading the exception of a faulted task marks it as observed even if no poll ever
            // awaits it.
            _ = work.Task.ContinueWith(t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        // A fresh run gets up to 50 ms, so quick checks can finish within the same poll.
        if (started && !work.Task.IsCompleted) await Task.WhenAny(work.Task, Task.Delay(50, ct));
        ct.ThrowIfCancellationRequested();
        var progress = Volatile.Read(ref work.Progress);
        if (!work.Task.IsCompleted) return new(false, null, progress);
        _work.TryRemove(id, out _);
        // Awaiting the task rethrows any verification failure to this caller after the entry has
        // been removed.
        try { return new(true, await work.Task, progress); }
        finally { work.Dispose(); }
    }

    private async Task<string> RunAsync(Work work, string root, IReadOnlyList<DownloadFile> files, string phase, Action<DownloadVerification> publish)
    {
        var ct = work.Cancellation.Token;
        await _slots.WaitAsync(ct);
        try
        {
            var clock = Stopwatch.StartNew();
            double lastReport = -1;
            long done = 0;
            string hash = "";
            foreach (DownloadFile file in files)
            {
                ct.ThrowIfCancellationRequested();
                string path = PackagePaths.SafeFile(root, file.Name);
                // In the file phase a `.partial` copy, when present, is checked instead of the
                // final name.
                if (phase == "file" && File.Exists(path + ".partial")) path += ".partial";
                if ((phase != "file" && !file.Complete) || !File.Exists(path) || new FileInfo(path).Length != file.ExpectedBytes)
                    throw new InvalidDataException("Pakken er ikke komplet eller filerne er ændret.");
                hash = await _hashFile(path, ct, bytes =>
                {
                    ct.ThrowIfCancellationRequested();
                    double elapsed = clock.Elapsed.TotalSeconds;
                    // Report at most once per second, but always report the final size.
                    if (elapsed - lastReport < 1 && bytes != file.ExpectedBytes) return;
                    lastReport = elapsed;
                    // The clamp keeps one file's progress within its expected size: with 300 bytes
                    // done and a 100-byte file reporting 150, the total shows 400.
                    long current = done + Math.Clamp(bytes, 0L, file.ExpectedBytes);
                    var next = work.Progress with { BytesDone = current, BytesPerSecond = elapsed >= 1 ? current / elapsed : 0, FileName = Path.GetFileName(file.Name), UpdatedUtc = DateTimeOffset.UtcNow };
                    Volatile.Write(ref work.Progress, next);
                    publish(next);
                });
                ct.ThrowIfCancellationRequested();
                string? expected = phase == "file" ? file.Sha256 : file.LocalSha256;
                // File-phase hashes are compared only when a source checksum exists, but other
                // phases require a local checksum.
                if ((phase != "file" && expected == null) || (expected is not null && !hash.Equals(expected, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException(phase == "file" ? "Filens checksum matcher ikke kilden." : "Pakken er ikke komplet eller filerne er ændret.");
                // The size is checked again so a file that changed while it was hashed is
                // rejected.
                if (new FileInfo(path).Length != file.ExpectedBytes)
                    throw new InvalidDataException("Filens størrelse ændrede sig under kontrollen.");
                done += file.ExpectedBytes;
            }
            // Only the last file's hash is returned, and it is empty when the list is empty.
            return hash;
        }
        finally { _slots.Release(); }
    }

    /// <summary>
    /// The entry stays in place, so the next poll sees the cancellation and clears it.
    /// </summary>
    public void Cancel(string id) { if (_work.TryGetValue(id, out var work)) work.Cancel(); }

    public void Prune(IReadOnlySet<string> ids)
    {
        foreach (var (id, work) in _work)
            if (!ids.Contains(id)) { work.Cancel(); if (work.Task.IsCompleted && _work.TryRemove(id, out _)) work.Dispose(); }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        foreach (var work in _work.Values) work.Cancel();
        // Faults or cancellation of the run itself are ignored, but if `ct` fires first the wait
        // throws to the caller.
        foreach (var work in _work.Values) try { await work.Task.WaitAsync(ct); } catch when (work.Task.IsCompleted) { }
        Prune(new HashSet<string>());
    }

    internal sealed record Result(bool Complete, string? Hash, DownloadVerification Progress);
    private sealed class Work(string key, long total, string? name, string phase, CancellationToken ct)
    {
        public readonly string Key = key;
        public readonly CancellationTokenSource Cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        public Task<string> Task = null!;
        public DownloadVerification Progress = new(0, total, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, name, phase); private bool _disposed;
        /// <summary>
        /// The lock stops `Cancel` from running on a token source that `Dispose` has already
        /// released.
        /// </summary>
        public void Cancel() { lock (Cancellation) if (!_disposed) Cancellation.Cancel(); }
        public void Dispose() { lock (Cancellation) if (!_disposed) { _disposed = true; Cancellation.Dispose(); } }
    }
}
