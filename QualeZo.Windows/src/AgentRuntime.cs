namespace QualeZo.Windows;

using LorroVel;

/// <summary>The host-local, in-memory-only operational snapshot backing the agent UI.</summary>
public sealed record AgentRuntimeSnapshot(
    /// <summary>When this runtime session started.</summary>
    DateTimeOffset StartedAt,
    /// <summary>Whether the host currently has a live connection.</summary>
    bool Connected,
    /// <summary>A human-readable connection detail.</summary>
    string ConnectionDetail,
    /// <summary>The last observed heartbeat, or null when none has been observed.</summary>
    DateTimeOffset? LastHeartbeatAt = null,
    /// <summary>The most recent command, or null before any command.</summary>
    Guid? LastCommandId = null,
    /// <summary>The most recent action name, or null before any command.</summary>
    string? LastAction = null,
    /// <summary>When the most recent command was handled.</summary>
    DateTimeOffset? LastCommandAt = null);

/// <summary>The pure cartridge television automation decisions: which action a session-opening or session-closing device command takes.</summary>
public static class CartridgeTelevisionPolicy
{
    /// <summary>Whether closing a session opened from the paired television should end that session (Turn Off Television + an assigned
    /// entity, and the session really came from the television).</summary>
    public static bool ShouldEndTelevisionSession(CartridgeLifecycleSettings settings, bool televisionSession) =>
        televisionSession && settings.TurnOffTelevision && settings.TelevisionEntityId is not null;

    /// <summary>Whether a device destination (the explicit <paramref name="selectedDisplayId"/> or else the connected primary display)
    /// is a television.</summary>
    /// <remarks>When <paramref name="selectedDisplayId"/> is NOT null, the selected display must itself be a television; a physical display
    /// whose flag alone is set but whose ID is not the selected destination is NOT the television destination.</remarks>
    public static bool OpensOnTelevision(string? selectedDisplayId, IReadOnlyList<LocalDisplay> displays) =>
        Destination(selectedDisplayId, displays)?.IsTelevision == true;

    /// <summary>Whether the destination display (the explicit <paramref name="selectedDisplayId"/> or else the connected primary display)
    /// is a connected television.</summary>
    public static bool ClosesFromTelevision(string? selectedDisplayId, IReadOnlyList<LocalDisplay> displays)
    {
        // Unlike OpensOnTelevision, a selected television that is no longer connected does not
        // count here.
        var destination = Destination(selectedDisplayId, displays);
        return destination is not null && destination.IsTelevision && destination.IsConnected;
    }

    /// <summary>Whether closing a session whose destination is the television should turn the television off — Turn Off Television on,
    /// an assigned television target, and the destination display is a connected television.</summary>
    public static bool ShouldTurnOff(CartridgeLifecycleSettings settings, string? selectedDisplayId, IReadOnlyList<LocalDisplay> displays) =>
        settings.TurnOffTelevision && settings.TelevisionEntityId is not null && ClosesFromTelevision(selectedDisplayId, displays);

    /// <summary>Whether opening a new session should turn the television on — Turn On Television on, an assigned television target,
    /// and the destination display (the explicit <paramref name="selectedDisplayId"/> or else the host's primary display) is a television.</summary>
    public static bool ShouldTurnOn(CartridgeLifecycleSettings settings, string? selectedDisplayId, IReadOnlyList<LocalDisplay> displays) =>
        settings.TurnOnTelevision && settings.TelevisionEntityId is not null && OpensOnTelevision(selectedDisplayId, displays);

    /// <summary>The TV display mode for a session: when it opens on the television, the setting's opening mode (resolved from
    /// PC display availability); when it closes from the television, the setting's close mode; otherwise "keep".</summary>
    public static string DisplayModeFor(CartridgeLifecycleSettings settings, bool opening, string? sessionDisplayId, IReadOnlyList<LocalDisplay> displays, bool? pcDisplayAvailable = null)
    {
        // Opening checks only the television flag, but closing also requires the destination to be
        // connected, so closing from a TV that has since disconnected returns "keep".
        if (!(opening ? OpensOnTelevision(sessionDisplayId, displays) : ClosesFromTelevision(sessionDisplayId, displays)))
        {
            return "keep";
        }
        // When the caller passes no availability, any connected non-television display counts as
        // an available PC display. For example, a connected primary TV plus a disconnected monitor
        // gives false.
        return opening
            ? settings.OpeningModeFor(pcDisplayAvailable ?? displays.Any(display => !display.IsTelevision && display.IsConnected))
            : settings.OnCloseDisplay;
    }

    /// <summary>
    /// With an explicit ID, only that display is considered, even if it is disconnected or not
    /// primary; with a null ID, only a connected primary display qualifies. No match yields null,
    /// which every caller treats as "not a television".
    /// </summary>
    private static LocalDisplay? Destination(string? selectedDisplayId, IReadOnlyList<LocalDisplay> displays) =>
        selectedDisplayId is not null
            ? displays.FirstOrDefault(display => display.Id == selectedDisplayId)
            : displays.FirstOrDefault(display => display.Primary && display.IsConnected);
}
