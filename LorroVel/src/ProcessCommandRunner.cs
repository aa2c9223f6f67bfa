using System.Diagnostics;
using System.Text;

namespace LorroVel;

/// <summary>
/// Runs an outside program directly (no shell), each argument passed as its own ArgumentList entry,
/// and returns its exit code with what it wrote to standard output. Standard error is read too, so a
/// chatty program cannot block on a full pipe. Cancelling kills the program and its children.
/// </summary>
public sealed class ProcessCommandRunner : ICommandRunner
{
    public async Task<(int Code, string Output)> RunAsync(string executable, IReadOnlyList<string> args, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Programmet kunne ikke startes.");
        // Nothing is ever typed into the program; closing its input makes any prompt end at once.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* It ended on its own in the meantime. */ }
            throw;
        }
        await error.ConfigureAwait(false);
        return (process.ExitCode, await output.ConfigureAwait(false));
    }
}
