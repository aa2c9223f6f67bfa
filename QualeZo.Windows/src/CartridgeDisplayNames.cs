using QualeZo.Contracts;

namespace QualeZo.Windows;

internal static class CartridgeDisplayNames
{
    public static string For(string displayName, bool isTelevision, HomeAssistantEnvironmentCatalog environment, string televisionEntityId)
    {
        if (!isTelevision) return displayName;

        // A television choice carries the media target's entity id; a matching
        // configured target's name is preferred over the display name.
        if (environment.MediaTargets.FirstOrDefault(target => target.EntityId == televisionEntityId) is { } configured)
            return configured.Name;

        // With no id match, a single configured target is used whatever the id; with zero or
        // several, the display name is kept.
        return environment.MediaTargets.Count == 1
            ? environment.MediaTargets[0].Name
            : displayName;
    }
}
