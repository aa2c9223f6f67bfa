/*
 * Starts and tracks games for Cartridge; only games from the manual or archive providers can be
 * launched. Each process started here is kept by game id, so running checks ask it directly first.
 * Without a live tracked process, a game counts as running if a process with the executable's file
 * name exists whose path matches the launch reference or cannot be read. Window lookup, focus and
 * close go to WindowsGameWindow. Stop confirmation either awaits the tracked process or polls
 * IsRunning.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

public interface ICartridgeGameRuntime
{
    Task LaunchAsync(Game game, CancellationToken ct);
    bool IsRunning(Game game);
    IReadOnlyList<Game> RunningGames(IReadOnlyList<Game> games) => [.. games.Where(IsRunning)];
    bool HasFocusableWindow(Game game);
    bool FocusRunning(Game game);
    Task<bool> WaitForConfirmedStartAsync(Game game, CancellationToken ct);
    bool RequestClose(Game game) => false;
    Task<bool> WaitForConfirmedStopAsync(Game game, CancellationToken ct);
}

public sealed class CartridgeGameRuntime : ICartridgeGameRuntime, IDisposable
{
    /// <summary>
    /// Processes started by LaunchAsync, keyed by game id; every access takes _manualGate.
    /// </summary>
    private readonly Dictionary<string, Process> _manual = new(StringComparer.Ordinal);
    private readonly object _manualGate = new();

    public Task LaunchAsync(Game game, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The checks run in order, so the first failure decides the exception: wrong provider,
        // then a missing install folder, then a missing executable.
        if (game.Provider is not ("manual" or "archive"))
            throw new InvalidOperationException("Denne type spil kan ikke startes fra Cartridge endnu.");
        if (!game.Installed || !Directory.Exists(game.InstallPath))
            throw new FileNotFoundException("game_install_missing");
        if (!File.Exists(game.LaunchReference))
            throw new FileNotFoundException("game_executable_missing");
        // With shell execute, Process.Start can return null when no new process is started; that
        // case is reported as a launch failure.
        var process = Process.Start(LaunchInfo(game)) ?? throw new InvalidOperationException("game_launch_failed");
        lock (_manualGate) _manual[game.Id] = process;
        return Task.CompletedTask;
    }

    internal static ProcessStartInfo LaunchInfo(Game game)
    {
        // The working directory is the executable's folder; the install path is used only when
        // GetDirectoryName returns null.
        var info = new ProcessStartInfo(game.LaunchReference)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(game.LaunchReference) ?? game.InstallPath,
        };
        // LaunchArguments holds a JSON string array. For example, ["-w","1280"] adds two separate
        // arguments, and a JSON null adds none.
        foreach (var argument in JsonSerializer.Deserialize<string[]>(game.LaunchArguments) ?? [])
            info.ArgumentList.Add(argument);
        return info;
    }

    internal static string? ExecutablePath(Process process) => WindowsGameWindow.ExecutablePath(process.Id);

    /// <summary>
    /// Looks up processes by image name, the file name without extension: C:\Games\Foo\foo.exe
    /// searches for "foo". A blank name gives no candidates. The caller must dispose what is
    /// returned.
    /// </summary>
    internal static Process[] Candidates(Game game)
    {
        var imageName = Path.GetFileNameWithoutExtension(game.LaunchReference);
        return string.IsNullOrWhiteSpace(imageName)
            ? []
            : Process.GetProcessesByName(imageName);
    }

    public bool IsRunning(Game game)
    {
        Process? manual;
        lock (_manualGate) _manual.TryGetValue(game.Id, out manual);
        if (manual is not null)
        {
            // HasExited throws when the process can no longer be queried; the method then falls
            // through to the name search.
            try { if (!manual.HasExited) return true; }
            catch (InvalidOperationException) { }
        }
        var candidates = Candidates(game);
        try
        {
            foreach (var process in candidates)
            {
                try
                {
                    var path = ExecutablePath(process);
                    // A null path counts as a match, so a same-named process whose path cannot be
                    // read still marks the game as running. A different path does not.
                    if (path is null || path.Equals(game.LaunchReference, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            }
        }
        finally
        {
            // This runs on early returns too, so every candidate is disposed.
            foreach (var process in candidates) process.Dispose();
        }
        return false;
    }

    public bool RequestClose(Game game) => WindowsGameWindow.RequestClose(game);

    /// <summary>
    /// This is the batch form of IsRunning. It takes one process snapshot and groups it by name. It
    /// caches each process's path by id, so games that share an image name read each path only
    /// once.
    /// </summary>
    public IReadOnlyList<Game> RunningGames(IReadOnlyList<Game> games)
    {
        var snapshot = Process.GetProcesses();
        try
        {
            var byName = new Dictionary<string, List<Process>>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in snapshot)
            {
                try
                {
                    var name = process.ProcessName;
                    if (!byName.TryGetValue(name, out var list)) byName[name] = list = [];
                    list.Add(process);
                }
                catch (InvalidOperationException) { }
            }
            var paths = new Dictionary<int, string?>();
            return [.. games.Where(game =>
            {
                lock (_manualGate) if (_manual.TryGetValue(game.Id, out var manual))
                {
                    try { if (!manual.HasExited) return true; }
                    catch (InvalidOperationException) { }
                }
                var imageName = Path.GetFileNameWithoutExtension(game.LaunchReference);
                if (string.IsNullOrWhiteSpace(imageName) || !byName.TryGetValue(imageName, out var candidates))
                    return false;
                foreach (var process in candidates)
                {
                    if (!paths.TryGetValue(process.Id, out var path)) paths[process.Id] = path = ExecutablePath(process);
                    if (path is null || path.Equals(game.LaunchReference, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            })];
        }
        finally
        {
            // The collection expression runs the filter fully before this finally disposes the
            // snapshot.
            foreach (var process in snapshot) process.Dispose();
        }
    }

    /// <summary>
    /// Releases the tracked Process objects and empties the map; it does not stop the games.
    /// </summary>
    public void Dispose()
    {
        lock (_manualGate)
        {
            foreach (var process in _manual.Values) process.Dispose();
            _manual.Clear();
        }
    }

    public bool HasFocusableWindow(Game game) => WindowsGameWindow.Find(game) != 0;
    /// <summary>
    /// Start confirmation is one immediate IsRunning check, not a wait.
    /// </summary>
    public Task<bool> WaitForConfirmedStartAsync(Game game, CancellationToken ct) =>
        Task.FromResult(IsRunning(game));
    public bool FocusRunning(Game game) => WindowsGameWindow.TryFocus(game);

    public async Task<bool> WaitForConfirmedStopAsync(Game game, CancellationToken ct)
    {
        // A tracked process is awaited until it exits. Its entry is then removed and disposed,
        // even if the wait is cancelled.
        Process? manual; lock (_manualGate) _manual.TryGetValue(game.Id, out manual);
        if (manual is not null)
        {
            try { await manual.WaitForExitAsync(ct); return true; }
            finally { lock (_manualGate) _manual.Remove(game.Id); manual.Dispose(); }
        }
        var observed = false;
        // The two-minute limit applies only while the game has never been seen running. Once seen,
        // it is polled every 2 seconds until it is gone or the wait is cancelled.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(2);
        while (!ct.IsCancellationRequested)
        {
            if (IsRunning(game)) observed = true;
            else if (observed) return true;
            else if (DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        return false;
    }
}
