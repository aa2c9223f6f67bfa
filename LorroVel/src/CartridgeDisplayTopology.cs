/*
 * Reads and changes the Windows display topology through the user32 display configuration calls
 * (QueryDisplayConfig, DisplayConfigGetDeviceInfo, SetDisplayConfig). Reads take buffer sizes,
 * query the paths and modes, and retry when the topology changes in between. Each path is then
 * named by asking for its target's monitor path or its source's device name. The changes (making
 * one display primary, or keeping only the television) build a path and mode set, validate it with
 * SetDisplayConfig, and then apply the same set. A failing non-zero result becomes a
 * Win32Exception with a short message key.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace LorroVel;

public static class CartridgeDisplayTopology
{
    /// <summary>
    /// Flag values for the display configuration calls: the first two choose what
    /// QueryDisplayConfig returns, and the rest are path flags or SetDisplayConfig flags.
    /// </summary>
    const uint AllPaths = 1;
    const uint OnlyActivePaths = 2;
    const uint Active = 1;
    const uint Supplied = 0x20;
    const uint Validate = 0x40;
    const uint Apply = 0x80;
    const uint AllowChanges = 0x400;
    /// <summary>
    /// These two Win32 error codes are compared against call results and also reused as the codes
    /// of exceptions thrown here.
    /// </summary>
    const int InsufficientBuffer = 122;
    const int NotFound = 1168;

    [DllImport("user32.dll")]
    static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")]
    static extern int QueryDisplayConfig(uint flags, ref uint pathCount,
        [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, nint topology);
    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref TargetName name);
    [DllImport("user32.dll")]
    static extern int DisplayConfigGetDeviceInfo(ref SourceName name);
    [DllImport("user32.dll")]
    static extern int SetDisplayConfig(uint pathCount, [In] PathInfo[] paths, uint modeCount,
        [In] ModeInfo[] modes, uint flags);
    [DllImport("user32.dll")]
    static extern int SetDisplayConfig(uint pathCount, [In] PathInfo[] paths, uint modeCount,
        nint modes, uint flags);

    /// <summary>
    /// Moving the primary means shifting every source so the chosen one sits at desktop origin
    /// (0,0), then applying that set with the paths unchanged.
    /// </summary>
    public static void MakePrimary(string deviceName)
    {
        if (!OperatingSystem.IsWindows()) return;
        var (paths, modes) = ReadConfiguration(OnlyActivePaths);
        // A cloned desktop gives several paths the same source, so sources are de-duplicated by
        // adapter and id before their names are looked up.
        var sources = paths.Select(path => path.Source).DistinctBy(source => (source.Adapter.Low,
            source.Adapter.High, source.Id));
        SourceInfo? target = null;
        foreach (var source in sources)
        {
            var name = new SourceName { Type = 1, Size = (uint)Marshal.SizeOf<SourceName>(), Adapter = source.Adapter, Id = source.Id };
            Check(DisplayConfigGetDeviceInfo(ref name));
            // The match ignores case, and a later matching source replaces an earlier one.
            if (name.DeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase)) target = source;
        }
        // If no active source carries the requested device name, the call fails before any
        // configuration is touched.
        var selected = target ?? throw new Win32Exception(NotFound, "display_not_connected");
        // The validate call runs before the journal entry exists, so a rejected layout leaves no
        // journal record.
        var translated = TranslatePrimary(paths, modes, selected);
        Check(SetDisplayConfig((uint)paths.Length, paths, (uint)translated.Length, translated,
            Supplied | Validate));
        // The apply is bracketed by a journal entry whose completion records success, and the
        // entry is completed before a failure is thrown.
        var journal = new CartridgeActionJournal(CartridgePaths.ActionJournal);
        var action = journal.Begin("display.primary");
        var result = SetDisplayConfig((uint)paths.Length, paths, (uint)translated.Length, translated,
            Apply | Supplied);
        journal.Complete(action, result == 0);
        if (result != 0) throw new Win32Exception(result, $"display_primary_apply_failed ({result})");
    }

    /// <summary>
    /// Returns a shifted copy of the modes so the target source lands at (0,0). For example, if the
    /// target is at (1920,0) and another display is at (0,0), they become (0,0) and (-1920,0).
    /// </summary>
    internal static ModeInfo[] TranslatePrimary(PathInfo[] paths, ModeInfo[] modes, SourceInfo target)
    {
        // Paths that share a source mode index appear once here, so a cloned source is shifted
        // only once.
        var sourceModes = paths.Select(path => path.Source.ModeIndex).Distinct().ToArray();
        // Each path's source mode index must point at an in-range entry whose type, id and adapter
        // match that source, or the whole translation fails.
        foreach (var source in paths.Select(path => path.Source))
            if (source.ModeIndex >= modes.Length || modes[source.ModeIndex].Type != 1 ||
                modes[source.ModeIndex].Id != source.Id ||
                modes[source.ModeIndex].Adapter.Low != source.Adapter.Low ||
                modes[source.ModeIndex].Adapter.High != source.Adapter.High)
                throw new Win32Exception(87, "display_source_mode_unavailable");
        // The target must be one of the active sources read with these paths.
        if (!sourceModes.Contains(target.ModeIndex)) throw new Win32Exception(NotFound, "display_not_connected");
        var primary = modes[target.ModeIndex];
        // ToArray copies the structs, so the caller's modes array keeps its original positions for
        // comparison.
        var translated = modes.ToArray();
        // Subtraction is checked, so a coordinate that would overflow int throws OverflowException
        // instead of wrapping.
        foreach (var source in sourceModes)
        {
            translated[source].X = checked(translated[source].X - primary.X);
            translated[source].Y = checked(translated[source].Y - primary.Y);
        }
        return translated;
    }

    /// <summary>
    /// Sizing and querying are separate calls, so a display change between them can make the
    /// buffers too small. That case is retried up to three times, and then the read fails with the
    /// same code.
    /// </summary>
    static (PathInfo[] Paths, ModeInfo[] Modes) ReadConfiguration(uint flags)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Check(GetDisplayConfigBufferSizes(flags, out var pathCount, out var modeCount));
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            var result = QueryDisplayConfig(flags, ref pathCount, paths, ref modeCount, modes, 0);
            // The query may report fewer entries than were allocated, so both arrays are trimmed
            // to the returned counts.
            if (result != InsufficientBuffer) { Check(result); return (paths.Take((int)pathCount).ToArray(), modes.Take((int)modeCount).ToArray()); }
        }
        throw new Win32Exception(InsufficientBuffer, "display_inventory_changed");
    }

    /// <summary>
    /// True when any available target, active or not, has a monitor path that does not contain the
    /// television hardware id. On a non-Windows system the list is empty, so the result is false.
    /// </summary>
    public static bool PcDisplayAvailable(string televisionHardwareId = "GSMC0A0") =>
        Read().Any(display => display.Path.Target.Available && !IsTelevision(display, televisionHardwareId));

    /// <summary>
    /// Applies a configuration with exactly one path, the television's, so every other display is
    /// left out of the desktop.
    /// </summary>
    public static void SetTelevisionOnly(string televisionHardwareId = "GSMC0A0")
    {
        if (!OperatingSystem.IsWindows()) return;
        var television = Read().Where(display => display.Path.Target.Available &&
            IsTelevision(display, televisionHardwareId)).ToArray();
        // No television candidate, or candidates from more than one monitor, makes the selection
        // throw before anything is applied.
        var selected = SelectTelevisionPath(television).Path;
        // Mode indexes of uint.MaxValue with refresh and scanline values of zero supply no modes.
        // AllowChanges together with a zero mode count then lets the system choose them.
        selected.Source.ModeIndex = uint.MaxValue;
        selected.Target.ModeIndex = uint.MaxValue;
        selected.Flags = Active;
        selected.Target.RefreshNumerator = 0;
        selected.Target.RefreshDenominator = 0;
        selected.Target.ScanlineOrdering = 0;
        var paths = new[] { selected };
        Check(SetDisplayConfig(1, paths, 0, 0, Supplied | Validate | AllowChanges));
        Check(SetDisplayConfig(1, paths, 0, 0, Apply | Supplied | AllowChanges));
    }

    /// <summary>Selects the television path independent of enumeration order.</summary>
    /// <exception cref="Win32Exception">The candidates do not share exactly one monitor identity.</exception>
    internal static DisplayPath SelectTelevisionPath(IReadOnlyList<DisplayPath> candidates)
    {
        // Both zero candidates and candidates from two different monitors fail this check, because
        // the number of distinct identities must be exactly one.
        if (candidates.Select(path => path.MonitorPath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            throw new Win32Exception(NotFound, "television_display_not_uniquely_available");
        // Several connectors can expose one monitor identity. Choose one deterministic
        // active path; never fail merely because Windows also reports an inactive alias.
        return candidates.OrderByDescending(path => (path.Path.Flags & Active) != 0).First();
    }

    /// <summary>
    /// Pairs a raw path with its target's monitor path, which serves as the monitor identity for
    /// matching and de-duplication.
    /// </summary>
    internal sealed record DisplayPath(PathInfo Path, string MonitorPath);

    static bool IsTelevision(DisplayPath display, string hardwareId) =>
        display.MonitorPath.Contains(hardwareId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lists all available paths, including inactive ones, each named by its target's monitor path.
    /// It retries a changed topology just as ReadConfiguration does.
    /// </summary>
    static DisplayPath[] Read()
    {
        if (!OperatingSystem.IsWindows()) return [];
        for (var attempt = 0; attempt < 3; attempt++)
        {
            Check(GetDisplayConfigBufferSizes(AllPaths, out var pathCount, out var modeCount));
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            var result = QueryDisplayConfig(AllPaths, ref pathCount, paths, ref modeCount, modes, 0);
            // A topology change between sizing and querying goes back to take new sizes.
            if (result == InsufficientBuffer) continue;
            Check(result);
            var displays = new List<DisplayPath>();
            foreach (var path in paths[..(int)pathCount])
            {
                // Unavailable targets are skipped before any name lookup.
                if (!path.Target.Available) continue;
                var name = new TargetName { Type = 2, Size = (uint)Marshal.SizeOf<TargetName>(),
                    Adapter = path.Target.Adapter, Id = path.Target.Id };
                Check(DisplayConfigGetDeviceInfo(ref name));
                // A target without a monitor path cannot be identified, so the whole read fails
                // instead of returning a partial list.
                if (string.IsNullOrWhiteSpace(name.MonitorPath))
                    throw new Win32Exception(NotFound, "display_identity_unavailable");
                displays.Add(new DisplayPath(path, name.MonitorPath));
            }
            return displays.ToArray();
        }
        throw new Win32Exception(InsufficientBuffer, "display_inventory_changed");
    }

    /// <summary>
    /// Reads every active path with its target's names and its source's desktop rectangle. The
    /// display at desktop position (0,0) is the primary one.
    /// </summary>
    internal static ConnectedDisplay[] Connected(string televisionHardwareId)
    {
        // Paths are skipped when the target is unavailable or the source mode index does not point
        // at an in-range entry of the expected type.
        if (!OperatingSystem.IsWindows()) return [];
        var (paths, modes) = ReadConfiguration(OnlyActivePaths);
        var displays = new List<ConnectedDisplay>();
        foreach (var path in paths)
        {
            if (!path.Target.Available || path.Source.ModeIndex >= modes.Length || modes[path.Source.ModeIndex].Type != 1) continue;
            var target = new TargetName { Type = 2, Size = (uint)Marshal.SizeOf<TargetName>(),
                Adapter = path.Target.Adapter, Id = path.Target.Id };
            Check(DisplayConfigGetDeviceInfo(ref target));
            if (string.IsNullOrWhiteSpace(target.MonitorPath))
                throw new Win32Exception(NotFound, "display_identity_unavailable");
            var source = new SourceName { Type = 1, Size = (uint)Marshal.SizeOf<SourceName>(),
                Adapter = path.Source.Adapter, Id = path.Source.Id };
            Check(DisplayConfigGetDeviceInfo(ref source));
            var mode = modes[path.Source.ModeIndex];
            // The friendly name falls back to the source device name when it is blank. Primary is
            // decided by the source position alone, and the television flag uses the same
            // containment test as IsTelevision.
            displays.Add(new ConnectedDisplay(CartridgeDisplayProbe.IdFor(target.MonitorPath),
                string.IsNullOrWhiteSpace(target.FriendlyName) ? source.DeviceName : target.FriendlyName,
                mode.X, mode.Y, (int)mode.Width, (int)mode.Height,
                target.MonitorPath.Contains(televisionHardwareId, StringComparison.OrdinalIgnoreCase),
                mode.X == 0 && mode.Y == 0, source.DeviceName));
        }
        // A cloned output lists one monitor once per path; it is one display.
        return [.. displays.DistinctBy(display => display.Id)];
    }

    /// <summary>
    /// Monitors that are plugged in and available but have no active path: a panel Windows has
    /// taken out of the desktop. They have no desktop rectangle and no source device.
    /// </summary>
    internal static ConnectedDisplay[] Inactive(string televisionHardwareId)
    {
        if (!OperatingSystem.IsWindows()) return [];
        // An identity counts as active if any of its paths is active, so a monitor with one active
        // and one inactive alias is left out here.
        var all = Read();
        var active = all.Where(display => (display.Path.Flags & Active) != 0)
            .Select(display => display.MonitorPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var displays = new List<ConnectedDisplay>();
        foreach (var display in all.Where(display => !active.Contains(display.MonitorPath)))
        {
            var target = new TargetName { Type = 2, Size = (uint)Marshal.SizeOf<TargetName>(),
                Adapter = display.Path.Target.Adapter, Id = display.Path.Target.Id };
            Check(DisplayConfigGetDeviceInfo(ref target));
            // Inactive displays get a fixed fallback name, a zero rectangle, primary set to false
            // and an empty source device name.
            displays.Add(new ConnectedDisplay(CartridgeDisplayProbe.IdFor(display.MonitorPath),
                string.IsNullOrWhiteSpace(target.FriendlyName) ? "Skærm" : target.FriendlyName, 0, 0, 0, 0,
                IsTelevision(display, televisionHardwareId), false, ""));
        }
        // Every connector that can drive a monitor lists it once; it is one display.
        return [.. displays.DistinctBy(display => display.Id)];
    }

    /// <summary>
    /// Any non-zero result from a display call becomes a Win32Exception carrying that code.
    /// </summary>
    static void Check(int result)
    {
        if (result != 0) throw new Win32Exception(result, $"display_configuration_failed ({result})");
    }
    /// <summary>
    /// A fixed 64-byte layout in which the named fields overlay the raw Data words. Writing X or Y
    /// therefore changes the bytes that SetDisplayConfig later receives.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    internal struct ModeInfo
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(4)] public uint Id;
        [FieldOffset(8)] public AdapterId Adapter;
        [FieldOffset(16)] public ulong Data0;
        [FieldOffset(24)] public ulong Data1;
        [FieldOffset(32)] public ulong Data2;
        [FieldOffset(40)] public ulong Data3;
        [FieldOffset(48)] public ulong Data4;
        [FieldOffset(56)] public ulong Data5;
        /// <summary>
        /// Width and Height share offsets 16 and 20 with Data0, and X and Y start at offsets 28 and
        /// 32.
        /// </summary>
        [FieldOffset(16)] public uint Width;
        [FieldOffset(20)] public uint Height;
        [FieldOffset(28)] public int X;
        [FieldOffset(32)] public int Y;
    }

    /// <summary>
    /// The two halves of the adapter identifier; both are compared whenever sources are matched.
    /// </summary>
    internal struct AdapterId { public uint Low; public int High; }
    /// <summary>
    /// Field order follows the native path layout, because arrays of these structs are marshalled
    /// directly to and from the query and set calls.
    /// </summary>
    internal struct PathInfo { public SourceInfo Source; public TargetInfo Target; public uint Flags; }
    internal struct SourceInfo { public AdapterId Adapter; public uint Id; public uint ModeIndex; public uint StatusFlags; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SourceName
    {
        public uint Type; public uint Size; public AdapterId Adapter; public uint Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
    }
    internal struct TargetInfo { public AdapterId Adapter; public uint Id; public uint ModeIndex;
        /// <summary>
        /// Refresh is held as a numerator and a denominator; SetTelevisionOnly zeroes both along
        /// with scanline ordering.
        /// </summary>
        public uint OutputTechnology; public uint Rotation; public uint Scaling; public uint RefreshNumerator; public uint RefreshDenominator;
        public uint ScanlineOrdering; [MarshalAs(UnmanagedType.Bool)] public bool Available; public uint StatusFlags; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TargetName
    {
        /// <summary>
        /// Size is set from Marshal.SizeOf before each request so the call knows the buffer length,
        /// including the fixed 64- and 128-character string fields.
        /// </summary>
        public uint Type; public uint Size; public AdapterId Adapter; public uint Id;
        public uint Flags; public uint OutputTechnology; public ushort Manufacturer; public ushort Product;
        public uint Connector;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string MonitorPath;
    }
}
