using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

/// <summary>
/// Written before an update restart so the app can return to the same kit page and cartridge state.
/// </summary>
internal sealed record UpdateRestartSnapshot(
    string TargetVersion,
    DateTimeOffset CreatedAtUtc,
    bool CartridgeWasOpen,
    string KitPage);

internal static class UpdateRestartState
{
    internal const string FileName = "restore-after-update.json";

    /// <summary>
    /// Alpha and diagnostic installs keep this file under their own local root, apart from normal
    /// installs.
    /// </summary>
    internal static string DefaultRoot =>
        RalnodorInstallation.Current.IsAlpha || RalnodorInstallation.Current.IsDiagnostic
            ? Path.Combine(RalnodorInstallation.Current.LocalRoot, "Updates")
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Carl's Kit",
                "Updates");

    internal static void Save(string root, UpdateRestartSnapshot snapshot)
    {
        Directory.CreateDirectory(root);
        string target = Path.Combine(root, FileName);
        // Writing to a temporary file and moving it over the target means a reader never sees a
        // partly written snapshot.
        string temporary = target + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot));
        File.Move(temporary, target, overwrite: true);
    }

    internal static void Cancel(string root)
    {
        // Cancelling is best effort: a missing file or a locked or denied delete is ignored.
        try { File.Delete(Path.Combine(root, FileName)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>How long after the installer started a restart still counts as that update's.</summary>
    internal static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Reads the snapshot once and deletes it. It is returned only when the installed version has
    /// reached the version the update was started for and the snapshot is recent, so a failed or
    /// abandoned update never restores an old page on a later start.
    /// </summary>
    internal static UpdateRestartSnapshot? Consume(string root, Version installedVersion, DateTimeOffset now)
    {
        string path = Path.Combine(root, FileName);
        UpdateRestartSnapshot? snapshot;
        try
        {
            if (!File.Exists(path)) return null;
            snapshot = JsonSerializer.Deserialize<UpdateRestartSnapshot>(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            snapshot = null;
        }
        finally
        {
            Cancel(root);
        }
        if (snapshot is null || snapshot.KitPage is null
            || !Version.TryParse(snapshot.TargetVersion, out var target)
            || GitHubUpdateService.Normalize(installedVersion) < GitHubUpdateService.Normalize(target))
            return null;
        var age = now - snapshot.CreatedAtUtc;
        return age >= -TimeSpan.FromMinutes(5) && age <= MaximumAge ? snapshot : null;
    }
}
