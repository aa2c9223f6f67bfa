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
}
