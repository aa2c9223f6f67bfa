using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace QualeZo.Windows;

/// <summary>
/// The active Windows playback devices and their defaults, read through Core Audio. Windows has no
/// public call to change the default device, so SetDefault uses the PolicyConfig COM interface that
/// the Sound control panel itself uses. Nothing COM is created before the first call.
/// </summary>
public sealed class WindowsCartridgeAudioDevices : ICartridgeAudioDevices
{
    /// <summary>The three roles a default playback device has; the router treats a device as selected only when it holds all three.</summary>
    private static readonly Role[] Roles = [Role.Console, Role.Multimedia, Role.Communications];

    public CartridgeAudioSnapshot Read()
    {
        RequireWindows();
        using var enumerator = new MMDeviceEnumerator();
        var active = new List<CartridgeAudioEndpoint>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device) active.Add(new CartridgeAudioEndpoint(device.ID, device.FriendlyName));
        }
        var defaults = new List<string>();
        foreach (var role in Roles)
        {
            // A role without a default device is left out, so the list then has fewer than three ids.
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, role)) continue;
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role);
            defaults.Add(device.ID);
        }
        return new CartridgeAudioSnapshot(active, defaults);
    }

    public void SetDefault(string id)
    {
        RequireWindows();
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var type = Type.GetTypeFromCLSID(PolicyConfigClient, throwOnError: true)!;
        var instance = Activator.CreateInstance(type) ?? throw new COMException("audio_policy_unavailable");
        try
        {
            var policy = (IPolicyConfig)instance;
            foreach (var role in Roles) Marshal.ThrowExceptionForHR(policy.SetDefaultEndpoint(id, role));
        }
        finally
        {
            Marshal.FinalReleaseComObject(instance);
        }
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows_required");
    }

    private static readonly Guid PolicyConfigClient = new("870af99c-171d-4f9e-af0d-e63df40c2bc9");

    /// <summary>
    /// The undocumented IPolicyConfig (Windows 7 and later). Only SetDefaultEndpoint is called, but
    /// every earlier method is declared so the vtable slots line up.
    /// </summary>
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, out nint format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.Bool)] bool useDefault, out nint format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint endpointFormat, nint mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.Bool)] bool useDefault, out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint key, nint value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string deviceId, nint key, nint value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, Role role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.Bool)] bool visible);
    }
}
