namespace LorroVel;

public sealed partial class LegacyGameRegistrationStore
{
    /// <summary>
    /// Writes installations/&lt;name&gt;.json atomically (temporary file, flush, replace), so
    /// ReadFile sees the old or the new record whole. Links on the way are refused.
    /// </summary>
    void Write<T>(string name, T value)
    {
        var path = Path.Combine(Root, name + ".json");
        GameFilePaths.EnsureNoLinks(path);
        PackagePaths.Write(path, value);
    }
}
