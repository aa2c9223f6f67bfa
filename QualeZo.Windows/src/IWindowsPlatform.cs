namespace QualeZo.Windows;

public interface IWindowsPlatform
{
    bool IsInteractiveSession { get; }
    /// <summary>
    /// The list can include connected but inactive outputs and TVs.
    /// </summary>
    IReadOnlyList<LocalDisplay> GetDisplays();
    Task<string> StartOrFocusPlayniteAsync(CancellationToken ct);
    Task<string> StartOrFocusCodexAsync(CancellationToken ct);
    Task<string> ExecuteApplicationActionAsync(ApplicationProfileAction action, string buttonName, CancellationToken ct);
    /// <summary>
    /// Requests a sleep of the machine through the platform.
    /// </summary>
    Task RequestS3Async(CancellationToken ct);
    /// <summary>
    /// Moves the running Cartridge window of <paramref name="processId"/> onto the display with
    /// <paramref name="displayId"/>; a television destination fills the whole display.
    /// </summary>
    Task MoveCartridgeWindowAsync(int processId, string displayId, bool isTelevision, CancellationToken ct);
}
