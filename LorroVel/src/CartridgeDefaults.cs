namespace LorroVel;

/// <summary>The fixed hardware identities this Cartridge is designed to control.</summary>
public static class CartridgeDefaults
{
    /// <summary>The controlled display's stable Windows identifier.</summary>
    public const string DisplayId = "monitor_9abae3b8083b3897";

    /// <summary>The fixed television media-player entity.</summary>
    public const string TelevisionEntityId = "media_player.lg_webos_tv_oled55b9sla";

    /// <summary>The window mode selected for this dedicated Cartridge profile.</summary>
    public const string WindowMode = "fullscreen";

    /// <summary>The setup wizard's guided profile. It never changes power or Home Assistant settings.</summary>
    public static CartridgeLifecycleSettings Lifecycle => new(
        OnOpenDisplay: "extend", OnCloseDisplay: "internal", TurnOnTelevision: true,
        TurnOffTelevision: true, TelevisionEntityId: CartridgeDefaults.TelevisionEntityId,
        OnDesktopControlDisplay: "keep", TelevisionSource: "PC", OnOpenWithoutPcDisplay: "television");
}

/// <summary>Changes Windows' whole-desktop topology through its supported native display-topology API.</summary>
public static class CartridgeDisplayMode
{
    /// <summary>
    /// These are SetDisplayConfig topology flags: Internal, Clone and Extend each select one
    /// whole-desktop layout, and ApplyFlag makes Windows apply the change right away instead of
    /// only checking it.
    /// </summary>
    const uint Internal = 1, Clone = 2, Extend = 4, ApplyFlag = 128;

    // This documented topology API is the supported way to make one desktop exclusive
    // while another display remains detected. It is intentionally not a PnP disable.
    [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
    private static extern int SetDisplayConfig(uint pathCount, nint paths,
        uint modeCount, nint modes, uint flags);

    /// <summary>Extends the desktop across every connected display.</summary>
    public static void SetExtended() => Set(Extend);
    /// <summary>Shows the desktop on every connected display.</summary>
    public static void SetDuplicated() => Set(Clone);
    /// <summary>Restores single-display desktop output on supported Windows devices.</summary>
    public static void SetInternal() => Set(Internal);

    /// <summary>Applies one of the exact modes described by the current Cart contract.</summary>
    public static void Apply(string mode)
    {
        switch (mode)
        {
            case "extend": SetExtended(); break;
            case "duplicate": SetDuplicated(); break;
            case "internal": SetInternal(); break;
            // "television" leaves the topology API's preset modes and moves the desktop onto the
            // television display instead. "keep" deliberately changes nothing.
            case "television": CartridgeDisplayTopology.SetTelevisionOnly("GSMC0A0"); break;
            case "keep": break;
            default: throw new ArgumentOutOfRangeException(nameof(mode));
        }
    }

    /// <summary>Makes a connected desktop primary while preserving the current extended topology.</summary>
    public static void MakePrimary(string deviceName)
    {
        // On other platforms this returns without doing anything. An unknown or disconnected
        // device name throws, while a display that is already primary is left alone.
        if (!OperatingSystem.IsWindows()) return;
        var displays = CartridgeDisplayProbe.Connected("GSMC0A0");
        var target = displays.FirstOrDefault(display => display.DeviceName.Equals(
            deviceName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException("display_not_connected", nameof(deviceName));
        if (target.IsPrimary) return;
        CartridgeDisplayTopology.MakePrimary(deviceName);
    }

    static void Set(uint topology)
    {
        if (!OperatingSystem.IsWindows()) return;
        // With zero paths and modes, Windows chooses the layout from the topology flag alone. Any
        // nonzero return is a Win32 error code and becomes an exception.
        int result = SetDisplayConfig(0, 0, 0, 0, ApplyFlag | topology);
        if (result != 0) throw new System.ComponentModel.Win32Exception(
            result, topology == Internal ? "display_internal_failed" :
                topology == Clone ? "display_clone_failed" : "display_extend_failed");
    }
}
public sealed record CartridgeProcessIdentity(int ProcessId, long StartedUtcTicks)
{
    /// <summary>Reads the current identity of a process owned by Windows.</summary>
    public static CartridgeProcessIdentity Read(int processId)
    {
        using System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);
        // The start time is stored together with the process id, so a later process that reuses
        // the same id does not match this identity.
        return new(processId, process.StartTime.ToUniversalTime().Ticks);
    }
}

/// <summary>A pending request, its consumed identity, and the process that may act on it.</summary>
public sealed record CartridgeDisplayMove(string Id, CartridgeProcessIdentity Process,
    string DisplayId, bool IsTelevision, string State);

/// <summary>The shared, single-request handshake between Home Assistant and the running UI.</summary>
public sealed class CartridgeDisplayMoveStore(string root)
{
    /// <summary>
    /// The lock is static, so all stores in one process share it, even stores with different roots.
    /// Coordination between processes relies on the file replacement in Save.
    /// </summary>
    static readonly object Gate = new();
    string FilePath => Path.Combine(root, "display-move.json");
    /// <summary>Creates one pending request and invalidates every older request.</summary>
    public CartridgeDisplayMove Request(CartridgeProcessIdentity process,
        string displayId, bool isTelevision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayId);
        lock (Gate)
        {
            // The single shared file holds only one request, so saving a new id replaces any older
            // request. A Complete for the older request then returns false.
            var request = new CartridgeDisplayMove(Guid.NewGuid().ToString("N"), process,
                displayId, isTelevision, "pending");
            Save(request);
            return request;
        }
    }

    /// <summary>
    /// Claims, for a Cartridge window that has just opened, the pending move request made for
    /// exactly that process in the data root. The caller moves the window to DisplayId and then
    /// reports the outcome with Complete.
    /// </summary>
    public static CartridgeDisplayMove? TakeOnOpen(int processId) =>
        new CartridgeDisplayMoveStore(CartridgePaths.DataRoot).Begin(CartridgeProcessIdentity.Read(processId));

    /// <summary>Lets only the matching Cartridge process apply its pending request.</summary>
    public CartridgeDisplayMove? Begin(CartridgeProcessIdentity process)
    {
        lock (Gate)
        {
            var request = Read();
            // A request is claimed only once and only by the exact process identity it names.
            // Setting the state to "applying" stops a second Begin from claiming it again.
            if (request is null || request.Process != process || request.State != "pending") return null;
            Save(request with { State = "applying" });
            return request;
        }
    }

    /// <summary>Publishes the outcome for exactly one consumed request.</summary>
    public bool Complete(CartridgeDisplayMove request, bool success)
    {
        lock (Gate)
        {
            // If a newer request has replaced the file, this outcome is dropped rather than
            // written over the newer request.
            if (Read()?.Id != request.Id) return false;
            Save(request with { State = success ? "ready" : "failed" });
            return true;
        }
    }

    /// <summary>Returns a terminal result only after a consumed request has finished.</summary>
    public CartridgeDisplayMove? Completed(CartridgeProcessIdentity process, string consumedId)
    {
        var current = Read();
        // The result is returned only for the caller's own consumedId, so an outcome of another
        // request is never reported back to it.
        return current is not null && current.Process == process && current.Id == consumedId &&
            current.State is "ready" or "failed" ? current : null;
    }

    CartridgeDisplayMove? Read()
    {
        if (!File.Exists(FilePath)) return null;
        using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return System.Text.Json.JsonSerializer.Deserialize<CartridgeDisplayMove>(stream);
    }

    void Save(CartridgeDisplayMove request)
    {
        Directory.CreateDirectory(root);
        string temporary = FilePath + ".tmp";
        // The JSON is written and flushed to disk in a temporary file first, then moved over the
        // real file, so readers see either the old or the new request and never a half-written
        // one.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, request);
            stream.Flush(true);
        }
        File.Move(temporary, FilePath, true);
    }
}
