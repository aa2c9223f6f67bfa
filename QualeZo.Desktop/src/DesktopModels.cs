/*
 * Records carrying desktop data: one state snapshot that bundles runtime, workflows, dashboard
 * entries, history and a catalog of devices, applications and displays, plus small results for
 * update checks, controller status and cartridge listings.
 */
using System.Collections.Generic;
using LorroVel;

namespace QualeZo.Desktop;

/// <summary>
/// When omitted, DashboardSections is null and ActiveFeatures is default(CartridgeFeatures).
/// </summary>
public sealed record DesktopState(
    DesktopRuntimeSnapshot Runtime,
    IReadOnlyList<DesktopWorkflow> Workflows,
    IReadOnlyList<DesktopWorkflowSummary> WorkflowSummaries,
    IReadOnlyList<DesktopDashboardButton> DashboardButtons,
    IReadOnlyList<DesktopHistoryItem> History,
    DesktopCatalog Catalog,
    IReadOnlyList<DesktopDashboardSection>? DashboardSections = null,
    CartridgeFeatures ActiveFeatures = default);

public sealed record DesktopUpdateResult(
    bool InstallerStarted,
    string Message);

public sealed record DesktopUpdateAvailability(
    bool Available,
    string Message,
    string Version);

/// <summary>
/// When omitted, LastInput holds a fixed waiting text.
/// </summary>
public sealed record DesktopControlState(
    bool Enabled,
    string Message,
    string LastInput = "Venter på controller…");

/// <summary>
/// IsPrimary is false unless the caller sets it.
/// </summary>
public sealed record DesktopCartridgeDisplay(
    string Id,
    string Name,
    string Detail,
    bool IsConnected,
    bool IsTelevision,
    bool IsPrimary = false);

public sealed record DesktopCatalog(
    IReadOnlyList<DesktopTargetChoice> Devices,
    IReadOnlyList<DesktopTargetChoice> Applications,
    IReadOnlyList<DesktopChoice> Displays);
