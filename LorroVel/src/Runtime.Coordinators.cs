/*
 * Separates a game's backed-up registry entries into display settings and other data, and builds
 * the per-game map used to leave those settings out of a restore. It also rewrites stored status
 * strings into the current saved message and declares the session record shape.
 */
using System.Text.Json;
using System.Reflection;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace LorroVel;

public static class SaveRegistryPolicy
{
    public const string DisplayKey = @"HKEY_CURRENT_USER/Software/IO Interactive/007 First Light";
    static readonly HashSet<string> DisplayValues = new(StringComparer.OrdinalIgnoreCase)
    {"FixVersion","Refreshrate","ShadowQuality","MotionBlur","SSRQuality","ResolutionWidth","ResolutionHeight","Fullscreen","ExclusiveFullscreen","VSync","VSyncInterval","Monitor","Adapter","Aspectratio","WindowPosX","WindowPosY","WindowWidth","WindowHeight","WindowMaximized","FocusLoss","UseGdiCursor","HDR","QualityProfile","TextureResolution","TextureFilter","MirrorQuality","AntiAliasing","LevelOfDetail","SharpeningStrength","Bokeh","SimulationQuality","SuperSampling","Gamma","ReflectionQuality","AtmosphericQuality","ScreenspaceShadows","VRSProfile","RTPathTracingMode","SSAAMethod","DLSSQuality","DLSSRR","DLSSFrameGen","TerrainQuality","VolumetricFogQuality","VolumetricEffectsQuality","GlobalIlluminationQuality","FSRResolution","SDRTransferFunction"};
    /// <summary>
    /// Backslashes are normalized first, so either path separator matches. A key whose values
    /// object is empty still counts as settings, because All is true when there are no items.
    /// </summary>
    public static bool IsMachineSettings(JsonProperty key) =>
        key.Name.Replace('\\', '/').Equals(DisplayKey, StringComparison.OrdinalIgnoreCase) &&
        key.Value.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object &&
        values.EnumerateObject().All(v => DisplayValues.Contains(v.Name));
    public static bool HasProgress(JsonElement game) =>
        game.TryGetProperty("registry", out var registry) && registry.ValueKind == JsonValueKind.Object &&
        registry.EnumerateObject().Any(k => !IsMachineSettings(k));
    /// <summary>
    /// Returns true when there is no registry at all. GetProperty is reached only after
    /// IsMachineSettings has confirmed that the values object exists.
    /// </summary>
    public static bool RestoreExcludesSettings(JsonElement game) =>
        !game.TryGetProperty("registry", out var registry) ||
        registry.EnumerateObject().All(k => IsMachineSettings(k) && k.Value.GetProperty("values").EnumerateObject().All(v => v.Value.TryGetProperty("ignored", out var i) && i.ValueKind == JsonValueKind.True));
    /// <summary>
    /// Maps every known display value name to false, nested under the game name and then the
    /// display key.
    /// </summary>
    public static object RestoreExclusions(string game) => new Dictionary<string, object> { [game] = new Dictionary<string, object> { [DisplayKey] = new { values = DisplayValues.ToDictionary(v => v, _ => false) } } };
}
public static class SaveStatusText
{
    public static string Saved(string profile) => $"Fremskridt sikkerhedskopieret · {profile}";
    public static string FromStored(string status) =>
        new[] { "Backup gemt lokalt · ekstra kopi afventer · ", "Backup gemt lokalt · " }
            .FirstOrDefault(p => status.StartsWith(p, StringComparison.Ordinal) && !status.Contains("kunne ikke", StringComparison.Ordinal))
            is string prefix ? Saved(status[prefix.Length..]) : status;
}
/// <summary>
/// EndedUtc may be null, while StartedUtc always has a value.
/// </summary>
public sealed record SessionRecord(string Id,string GameId,string State,string DetailCode,DateTimeOffset StartedUtc,DateTimeOffset? EndedUtc);
