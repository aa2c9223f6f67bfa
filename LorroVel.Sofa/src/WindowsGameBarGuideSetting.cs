using Microsoft.Win32;

namespace LorroVel.Sofa;

/// <summary>
/// Windows' "open Xbox Game Bar with this button on a controller" switch, stored per user as the
/// DWORD UseNexusForGameBarEnabled (1 on, 0 off) under Software\Microsoft\GameBar.
/// </summary>
internal sealed class WindowsGameBarGuideSetting : IControllerGuideSetting
{
    private const string KeyPath = @"Software\Microsoft\GameBar";
    private const string ValueName = "UseNexusForGameBarEnabled";

    public int? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) is int value ? value : null;
    }

    public void DisableGameBarShortcut()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Game Bar findes kun i Windows.");
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue(ValueName, 0, RegistryValueKind.DWord);
    }
}
