namespace QualeZo.Windows;

using QualeZo.Contracts;

/// <summary>The device claim result: whether the claim is new, the device state, detail, and whether it repeats the same action.</summary>
public sealed record ClaimResult(bool IsNew, string State, string DetailCode, bool SameAction);

/// <summary>One host-local history entry for diagnostics.</summary>
public sealed record CommandHistoryEntry(Guid CommandId, string Action, string State, string DetailCode, DateTimeOffset ReceivedAt, DateTimeOffset? CompletedAt);

/// <summary>A display or application target action together with its local resolution details.</summary>
public sealed record ApplicationProfileAction(
    /// <summary>The target kind.</summary>
    ApplicationTargetType TargetType,
    /// <summary>The target identifier.</summary>
    string TargetId,
    /// <summary>The relayed action.</summary>
    ApplicationTargetAction Action,
    /// <summary>The originating source identifier.</summary>
    string? Source = null,
    /// <summary>The local application executable path (or null).</summary>
    string? ExecutablePath = null,
    /// <summary>The local display identifier (or null).</summary>
    string? LocalDisplayId = null,
    /// <summary>The application user model identifier (or null).</summary>
    string? ApplicationUserModelId = null)
{
    /// <summary>The public ApplicationDeviceAction projection (no television preparation).</summary>
    public ApplicationDeviceAction PublicAction() => new(TargetType, TargetId, Action, Source, null);
}
