using System.Text.Json;

namespace LorroVel;

/// <summary>
/// An exclusive claim on a download's place on the destination drive while it transfers or
/// publishes. The claim is a lock file in the destination's incoming folder, named after the
/// package, held open without sharing: a second Cartridge (another installation or another PC
/// writing to the same network drive) cannot claim the same package until this one is released.
/// DownloadManager takes it when a job starts transferring or publishing and releases it on pause,
/// cancel, reorder, suspend and when the job leaves those phases. The file records who holds the
/// claim and when it was last confirmed.
/// </summary>
public sealed class DownloadDestinationLease : IDisposable
{
    private readonly FileStream _file;
    private readonly string _jobId;
    private bool _disposed;

    private DownloadDestinationLease(FileStream file, string jobId)
    {
        _file = file;
        _jobId = jobId;
    }

    public static DownloadDestinationLease Acquire(DownloadJob job)
    {
        if (!Path.IsPathFullyQualified(job.DestinationRoot) || !Directory.Exists(job.DestinationRoot))
            throw new IOException("Netværksdrevet er ikke tilgængeligt.");
        var folder = Path.Combine(job.DestinationRoot, PackagePaths.Incoming);
        GameFilePaths.EnsureNoLinks(folder);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, job.PackageId + ".lease");
        FileStream file;
        // The file goes away when the claim is released (or the process ends).
        try { file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose); }
        catch (IOException) { throw new IOException("En anden Cartridge henter allerede denne pakke til destinationen."); }
        var lease = new DownloadDestinationLease(file, job.Id);
        lease.Touch(job.Id);
        return lease;
    }

    /// <summary>
    /// Confirms the claim for the job that holds it and stamps the time; false when the lease was
    /// released or belongs to another job.
    /// </summary>
    public bool Touch(string jobId)
    {
        lock (_file)
        {
            if (_disposed || jobId != _jobId) return false;
            var record = JsonSerializer.SerializeToUtf8Bytes(new { jobId = _jobId, machine = Environment.MachineName, process = Environment.ProcessId, confirmedUtc = DateTimeOffset.UtcNow });
            _file.SetLength(0);
            _file.Position = 0;
            _file.Write(record);
            _file.Flush(true);
            return true;
        }
    }

    public void Dispose()
    {
        lock (_file)
        {
            if (_disposed) return;
            _disposed = true;
            _file.Dispose();
        }
    }
}
