/*
 * Identifies processes across a setup restart by a witness holding the process id, the UTC start
 * ticks, the executable path and the SHA-256 hex of that file. Current records the running process
 * and refuses any host other than the installed app. IsAlive matches a recorded process by id and
 * start time, so a reused id reads as gone. Start relaunches the installed app with a resume
 * argument only after its hash still matches the expected one.
 */
using LorroVel;
using System.Diagnostics;
using System.Security.Cryptography;
namespace QualeZo.Windows;
public interface ISetupRestartProcess
{
    SetupProcessWitness Current();
    bool IsAlive(int id, long startedUtcTicks, string executable);
    bool ShellIsRunning();
    SetupProcessWitness Start(string restartId, string executableSha256);
}
public sealed class WindowsSetupRestartProcess : ISetupRestartProcess
{
    public SetupProcessWitness Current()
    {
        // Both checks throw IOException, so a caller gets no witness for an unknown or uninstalled
        // host.
        string executable = Environment.ProcessPath ?? throw new IOException("Processtien kunne ikke kontrolleres.");
        if (!OwnApplicationPath.IsKit(executable)) throw new IOException("Genstart kræver den installerede Cartridge-app.");
        using var process = Process.GetCurrentProcess();
        return Witness(process, executable);
    }

    public bool IsAlive(int id, long startedUtcTicks, string executable)
    {
        Process process;
        try { process = Process.GetProcessById(id); }
        catch (ArgumentException) { return false; }
        using (process)
        {
            // A new process given the same id has a different start time, so it returns false
            // here.
            if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != startedUtcTicks) return false;
            string? fileName = process.MainModule?.FileName;
            // A live process whose path cannot be read or differs throws instead of returning
            // false, so it is never mistaken for an ended one.
            if (fileName == null || !fileName.Equals(executable, StringComparison.OrdinalIgnoreCase)) throw new IOException("Den tidligere proces kunne ikke identificeres sikkert.");
            return true;
        }
    }

    public bool ShellIsRunning() => CartridgeProcess.IsRunning();

    public SetupProcessWitness Start(string restartId, string executableSha256)
    {
        // The id must be 32 hex digits without hyphens, the "N" format, e.g. what
        // Guid.ToString("N") gives.
        if (!Guid.TryParseExact(restartId, "N", out _)) throw new ArgumentException("Ugyldig genstart.");
        string executable = OwnApplicationPath.Kit;
        // Current refuses any host other than the installed app; its witness is not needed here.
        Current();
        // FileShare.Read keeps writers out while the file is hashed and started, so it cannot
        // change in between.
        using (var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // ToHexString gives uppercase hex, so the comparison ignores case to accept a
            // lowercase expected hash.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(executableSha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Appen er ændret under genstarten.");
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = CartridgePaths.ApplicationRoot };
            info.ArgumentList.Add("--resume-setup=" + restartId);
            info.ArgumentList.Add("--show");
            using var process = Process.Start(info) ?? throw new IOException("Cartridge kunne ikke genstartes.");
            return new SetupProcessWitness(process.Id, process.StartTime.ToUniversalTime().Ticks, executable, executableSha256);
        }
    }
    private static SetupProcessWitness Witness(Process process, string executable)
    {
        using var stream = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The path is made absolute before it is stored, and the hash is taken from a fresh read
        // of the file.
        return new SetupProcessWitness(process.Id, process.StartTime.ToUniversalTime().Ticks, Path.GetFullPath(executable), Convert.ToHexString(SHA256.HashData(stream)));
    }
}
