/*
 * Immutable records hold runtime status, dashboard sections, buttons, layout entries and history
 * items, and compare by value.
 */
namespace QualeZo.Desktop;

public sealed record DesktopRuntimeSnapshot(
	bool Connected,
	string ConnectionDetail,
	string Started,
	string LastHeartbeat,
	string LastAction,
	string Version);

public sealed record DesktopDashboardSection(
	string Name,
	bool Hidden);

/// <summary>
/// IconPng is optional and defaults to null when left out.
/// </summary>
public sealed record DesktopDashboardButton(
	string Id,
	string Name,
	string Detail,
	string Group,
	string Width,
	string Icon,
	bool Hidden,
	bool IsDefault,
	bool HasExecutableIcon,
	string? IconPng = null);

public sealed record DesktopDashboardLayoutEntry(
    string Id,
    string Group,
    string Width,
    string Icon,
    bool Hidden);

/// <summary>
/// A history item counts as successful, with no technical details, unless Failed and
/// TechnicalDetails are passed.
/// </summary>
public sealed record DesktopHistoryItem(string Title, string Description, string Time, bool Failed = false, string? TechnicalDetails = null);
