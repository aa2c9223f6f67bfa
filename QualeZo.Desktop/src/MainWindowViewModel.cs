/*
 * Defines the backend contract the desktop code calls for workflows, dashboard layout, updates,
 * desktop control and cartridge settings, plus a named system event used as a one-shot signal.
 * Most backend members must be implemented, but SetupAsync and ScanCartridgeArchivesAsync have
 * default bodies that report unavailability. DesktopShowSignal pairs Request in one place with a
 * non-blocking Consume poll elsewhere, both opening the same named handle.
 */
using LorroVel;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QualeZo.Desktop;

public interface IDesktopBackend
{
    /// <summary>
    /// The event carries no data, so a handler learns only that something changed, not what.
    /// </summary>
    event Action Changed;
    Task<DesktopState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveWorkflowAsync(DesktopWorkflow workflow, CancellationToken cancellationToken = default);
    Task RemoveWorkflowAsync(string workflowId, CancellationToken cancellationToken = default);
    Task SaveDashboardLayoutAsync(
        IReadOnlyList<DesktopDashboardLayoutEntry> layout,
        IReadOnlyList<DesktopDashboardSection> sections,
        CancellationToken cancellationToken = default);
    Task<DesktopUpdateAvailability> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    Task<DesktopUpdateResult> InstallUpdateAsync(string currentPage = "settings", CancellationToken cancellationToken = default);
    DesktopControlState GetDesktopControlState();
    DesktopControlState SetDesktopControl(bool enabled);
    DesktopCartridgeSettings LoadCartridgeSettings();
    void SaveCartridgeSetting(string key, string value);
    void ApplyCartridgeDisplayMode(string mode);
    string CreateCartridgeProfile(string name);
    void RenameCartridgeProfile(string id, string name);
    void SelectCartridgeProfile(string id);
    Task<string> RefreshCartridgeLibraryAsync(CancellationToken cancellationToken = default);
    void OpenWindowsSoundSettings();
    bool IsCartridgeOpen();
    bool IsCartridgeInBackground();
    Task OpenCartridgeAsync(CancellationToken cancellationToken = default);
    Task CloseCartridgeAsync(CancellationToken cancellationToken = default);
    string CreateWorkflowId();
    string CreateStepId();

    /// <summary>
    /// Implementers that do not override this get an already completed reply with the first flag
    /// false, the code "setup_unavailable" and every other field null.
    /// </summary>
    Task<CartridgeReply> SetupAsync(CartridgeRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new CartridgeReply(
            false,
            "setup_unavailable",
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null));

    /// <summary>
    /// The default does no scanning and returns a fixed message as the result text rather than
    /// throwing.
    /// </summary>
    Task<string> ScanCartridgeArchivesAsync(CancellationToken cancellationToken = default) => Task.FromResult("ZIP-biblioteket er ikke tilgængeligt.");
}

public sealed class DesktopShowSignal : IDisposable
{
    /// <summary>
    /// Owned by this instance and released only through Dispose.
    /// </summary>
    private readonly EventWaitHandle _signal;
    
    public DesktopShowSignal(string name = "QualeZo.Desktop.Show")
    {
        // The default name is passed through RalnodorInstallation.Current.Scope while any other
        // name is used as given. AutoReset means one Set wakes exactly one wait, after which the
        // handle returns to unsignaled.
        _signal = new EventWaitHandle(false, EventResetMode.AutoReset, name == "QualeZo.Desktop.Show" ? RalnodorInstallation.Current.Scope(name) : name);
    }
    public void Request() => _signal.Set();
    /// <summary>
    /// WaitOne(0) returns at once; it is true only if a Request is pending, and the auto-reset
    /// consumes it, so several Requests before one Consume yield a single true.
    /// </summary>
    public bool Consume() => _signal.WaitOne(0);
    public void Dispose() => _signal.Dispose();
}
