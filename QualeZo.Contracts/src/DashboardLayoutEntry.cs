using System.Text.Json.Serialization;
using System.Text.Json;

namespace QualeZo.Contracts;

/// <summary>
/// How the dashboard presents one application id: its group, width, icon,
/// whether it is hidden, and an optional PNG icon.
/// </summary>
public sealed record DashboardLayoutEntry(
    string Id,
    string Group,
    string Width,
    string Icon,
    bool Hidden,
    string? IconPng = null);
