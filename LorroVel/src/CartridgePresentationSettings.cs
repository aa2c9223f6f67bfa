using System.Text.Json;

namespace LorroVel;

/// <summary>
/// Where and how the Cartridge window opens: the preferred display (display.json) and the window
/// mode (window-mode.json), each stored as one JSON string in the data root.
/// </summary>
public static class CartridgePresentationSettings
{
    private static readonly string[] WindowModes = ["windowed", "borderless", "fullscreen"];

    /// <summary>The chosen display id, or null when the window should follow the primary display.</summary>
    public static string? LoadDisplay()
    {
        var value = Load(CartridgePaths.DisplaySelection);
        return value is not null && ValidDisplay(value) ? value : null;
    }

    /// <summary>Stores the display id; null clears the choice.</summary>
    public static void SaveDisplay(string? displayId)
    {
        if (displayId is not null && !ValidDisplay(displayId)) throw new ArgumentException("Ukendt skærm.");
        Save(CartridgePaths.DisplaySelection, displayId);
    }

    /// <summary>The stored window mode; a missing or unreadable choice gives the Cartridge default.</summary>
    public static string LoadWindowMode()
    {
        var value = Load(CartridgePaths.WindowModeSelection);
        return value is not null && WindowModes.Contains(value, StringComparer.Ordinal) ? value : CartridgeDefaults.WindowMode;
    }

    /// <summary>Stores "windowed", "borderless" or "fullscreen"; an empty value returns to the default.</summary>
    public static void SaveWindowMode(string mode)
    {
        ArgumentNullException.ThrowIfNull(mode);
        if (mode.Length != 0 && !WindowModes.Contains(mode, StringComparer.Ordinal))
            throw new ArgumentException("Ukendt vinduestilstand.");
        Save(CartridgePaths.WindowModeSelection, mode.Length == 0 ? null : mode);
    }

    private static bool ValidDisplay(string value) =>
        value.Length is > 0 and <= 256 && !value.Any(char.IsControl);

    /// <summary>Unreadable or malformed files count as no choice, like the lifecycle settings.</summary>
    private static string? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<string?>(CartridgeSetup.Read(path, 4096));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException
            or System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    private static void Save(string path, string? value)
    {
        if (value is null)
        {
            PlaythroughLibrary.CheckPath(path);
            File.Delete(path);
            return;
        }
        CartridgeSetup.Durable(path, value, true, 4096);
    }
}
