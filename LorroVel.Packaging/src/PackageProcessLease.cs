/*
 * Holds an exclusive lock file for the Host or the Shell process under the store root's processes
 * directory. While holding it, it writes that process's identity to a JSON file beside the lock:
 * process id, UTC start ticks, full executable path and the executable's SHA-256. IsAlive later
 * checks such a stored identity against the running process, and disposing the lease releases the
 * lock.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace LorroVel.Packaging;

public sealed record PackageProcessIdentity(int ProcessId,long StartedUtcTicks,string Executable,
    string ExecutableSha256);

public sealed class PackageProcessLease : IDisposable
{
    FileStream? _handle;

    PackageProcessLease(FileStream handle,PackageProcessIdentity identity)
    {
        _handle=handle;
        Identity=identity;
    }

    public PackageProcessIdentity Identity { get; }
    public static PackageProcessLease Acquire(string storeRoot,PackageProcess process)
    {
        if(process is not (PackageProcess.Host or PackageProcess.Shell))
            throw new PackageException("package_process_invalid");
        PackagePaths paths=new(storeRoot);
        paths.Create(paths.Under("processes"));
        string label=process==PackageProcess.Host?"host":"shell";
        // FileShare.None makes this open fail while another lease for the same label still holds
        // the handle, so only one holder per label can exist at a time.
        FileStream handle=new(paths.Under("processes",label+".lock"),FileMode.OpenOrCreate,
            FileAccess.ReadWrite,FileShare.None,1,FileOptions.WriteThrough);
        try
        {
            using var current=Process.GetCurrentProcess();
            string executable=Environment.ProcessPath
                ?? throw new PackageException("package_process_identity_unavailable");
            using var stream=new FileStream(executable,FileMode.Open,FileAccess.Read,FileShare.Read);
            PackageProcessIdentity identity=new(current.Id,current.StartTime.ToUniversalTime().Ticks,
                Path.GetFullPath(executable),
                Convert.ToHexStringLower(SHA256.HashData(stream)));
            PackagePaths.Replace(paths.Under("processes",label+".json"),
                PackageJson.Write(identity));
            return new PackageProcessLease(handle,identity);
        }
        catch
        {
            // Closing the handle here releases the lock if reading the identity or writing the
            // JSON fails, so a failed Acquire holds nothing.
            handle.Dispose();
            throw;
        }
    }

    public static bool IsAlive(PackageProcessIdentity identity)
    {
        Process? process;
        try { process=Process.GetProcessById(identity.ProcessId); }
        catch(ArgumentException){return false;}
        using(process)
        {
            // A reused process id belongs to a process with a different start time, so the
            // start-time check turns a recycled id into false rather than a false match.
            if(process.HasExited || process.StartTime.ToUniversalTime().Ticks!=identity.StartedUtcTicks)
                return false;
            string? path=process.MainModule?.FileName;
            // Matching pid and start time but an unreadable or different executable path raises an
            // exception instead of returning false.
            if(path is null || !Path.GetFullPath(path).Equals(identity.Executable,
                OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal))
                throw new PackageException("package_process_identity_unavailable");
            return true;
        }
    }

    /// <summary>
    /// Exchanging the handle with null means repeated Dispose calls close the lock file only once.
    /// </summary>
    public void Dispose()=>Interlocked.Exchange(ref _handle,null)?.Dispose();
}
