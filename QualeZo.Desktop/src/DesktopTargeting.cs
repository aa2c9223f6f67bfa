/*
 * Immutable records describe pickable desktop items and workflows: a workflow carries a list of
 * steps, and each step names a target kind, target id and action plus optional input and launch
 * details.
 */
using System.Collections.Generic;

namespace QualeZo.Desktop;

public sealed record DesktopChoice(string Id, string Name, string? Secondary = null)
{
    /// <summary>
    /// Uses Name alone when Secondary is null, empty or whitespace; for example, Name "Editor" with
    /// Secondary "Main" gives "Editor · Main".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Secondary) ? Name : $"{Name} · {Secondary}";
}

public sealed record DesktopTargetChoice(
    string Id,
    string Name,
    DesktopTargetKind Kind,
    string? Secondary = null,
    IReadOnlyList<string>? Inputs = null,
    string? ExecutablePath = null,
    string? ApplicationUserModelId = null,
    string? Version = null,
    string? IconPng = null)
{
    /// <summary>
    /// Follows the same Secondary fallback rule as DesktopChoice.DisplayName.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Secondary) ? Name : $"{Name} · {Secondary}";
}

public sealed record DesktopWorkflowStep(
    string StepId,
    DesktopTargetKind Kind,
    string TargetId,
    string Action,
    string? Input = null,
    string? ExecutablePath = null,
    string? DisplayId = null,
    string? ApplicationUserModelId = null);

public sealed record DesktopWorkflow(string Id, string Name, IReadOnlyList<DesktopWorkflowStep> Steps);

public sealed record DesktopWorkflowSummary(string Id, string Name, string Description);
