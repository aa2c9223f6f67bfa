namespace LorroVel;

/// <summary>The Win32 form of a save path for the wide file APIs (CreateFileW and friends).</summary>
public static class WindowsSavePath
{
    /// <summary>
    /// Paths that already carry the \\?\ prefix pass through unchanged; UNC paths become
    /// \\?\UNC\server\share, and other paths just get the prefix. Off Windows the path is returned
    /// as it is.
    /// </summary>
    public static string Native(string path)
        => OperatingSystem.IsWindows() && !path.StartsWith(@"\\?\", StringComparison.Ordinal)
            ? path.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + path[2..]
                : @"\\?\" + path
            : path;
}
