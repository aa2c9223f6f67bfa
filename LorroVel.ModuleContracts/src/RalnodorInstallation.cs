using System.Security.Cryptography;
using System.Text;

namespace LorroVel;

/// <summary>
/// The installation the process runs from: its channel, its program folder and its data roots.
/// Stable and alpha have fixed program folders; a copy started anywhere else is a diagnostic run
/// with roots of its own, so it never touches an installed copy's data.
/// </summary>
public static class RalnodorInstallation
{
    private static RalnodorInstallationProfile? _current;

    public static RalnodorInstallationProfile Current =>
        Volatile.Read(ref _current) ?? Initialize(AppContext.BaseDirectory, false);

    /// <summary>
    /// Resolves the profile of the installation at <paramref name="applicationRoot"/>; with
    /// <paramref name="makeCurrent"/> it also becomes <see cref="Current"/>.
    /// </summary>
    public static RalnodorInstallationProfile Initialize(string applicationRoot, bool makeCurrent)
    {
        var profile = Same(applicationRoot, Profile("alpha").InstallationRoot) ? Profile("alpha")
            : Same(applicationRoot, Profile("stable").InstallationRoot) ? Profile("stable")
            : Profile("diagnostic") with { InstallationRoot = Path.GetFullPath(applicationRoot) };
        if (makeCurrent) Volatile.Write(ref _current, profile);
        else Interlocked.CompareExchange(ref _current, profile, null);
        return Volatile.Read(ref _current)!;
    }

    public static RalnodorInstallationProfile Profile(string channel)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        var name = channel switch
        {
            "stable" => "Carl's Kit",
            "alpha" => "Carl's Kit Alpha",
            "diagnostic" => "Carl's Kit Diagnostic",
            _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "installation_channel_invalid")
        };
        var root = Path.Combine(local, name);
        var alphaRoot = Path.Combine(local, "Carl's Kit Alpha");
        return new RalnodorInstallationProfile(
            IsAlpha: channel == "alpha",
            IsDiagnostic: channel == "diagnostic",
            InstallationRoot: Path.Combine(local, "Programs", name),
            DeviceRoot: Path.Combine(root, "Cartridge"),
            StableDeviceRoot: Path.Combine(local, "Carl's Kit", "Cartridge"),
            PlayerDataRoot: Path.Combine(alphaRoot, "Spillerdata"),
            AlphaSaveRoot: Path.Combine(alphaRoot, "Saves"),
            LocalRoot: root,
            CatalogChannel: channel == "alpha" ? "preview" : "stable",
            KitName: name);
    }

    /// <summary>Compares two paths after normalisation, ignoring case and a trailing separator.</summary>
    public static bool Same(string first, string second) =>
        !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            StringComparison.OrdinalIgnoreCase);
}

public sealed record RalnodorInstallationProfile(
    bool IsAlpha,
    bool IsDiagnostic,
    string InstallationRoot,
    string DeviceRoot,
    string StableDeviceRoot,
    string PlayerDataRoot,
    string AlphaSaveRoot,
    string LocalRoot,
    string CatalogChannel,
    string KitName)
{
    /// <summary>
    /// Names events, mutexes and pipes per installation: stable keeps the plain name, alpha and
    /// diagnostic copies get a suffix so two installations never share one.
    /// </summary>
    public string Scope(string name) =>
        IsAlpha ? name + ".Alpha"
        : IsDiagnostic ? name + "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(InstallationRoot.ToUpperInvariant())))[..8]
        : name;

    public string DisplayVersion(Version? version) =>
        version is null ? KitName : $"{KitName} {version.ToString(3)}";
}
