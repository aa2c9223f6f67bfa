using QualeZo.Contracts;

namespace QualeZo.Windows;

public interface IHomeAssistantEnvironment
{
    event Action? Changed;
    HomeAssistantEnvironmentCatalog Snapshot();
}

public static class HomeAssistantEnvironmentDefaults
{
    /// <summary>
    /// Dashboard shows a TV as not configured until the owner selects one on the KitOS host.
    /// Binary TV actions fail as configuration errors; no implicit Home or Living Room target.
    /// </summary>
    public static HomeAssistantEnvironmentCatalog NotSelected =>
        new(ApplicationProtocol.Version, "not_selected", DateTimeOffset.UtcNow, [], []);
}

public interface IHomeAssistantTelevision
{
    /// <summary>
    /// The entity id names the TV chosen on the hub; powerOn and source describe the state to
    /// publish.
    /// </summary>
    Task PublishCartridgeTelevisionAsync(string entityId, bool powerOn, string? source, CancellationToken ct);
}
