/*
 * Defines an application profile as an id, a name and its actions, and a source that finds
 * profiles and builds catalogs.
 */
using QualeZo.Contracts;

namespace QualeZo.Windows;

public sealed record ApplicationProfile(string Id, string Name, IReadOnlyList<ApplicationProfileAction> Actions);

public interface IApplicationProfiles
{
    event Action? Changed;
    ApplicationProfile? Find(string id);
    ApplicationCatalog Catalog(DateTimeOffset now, IReadOnlyList<DashboardLayoutEntry>? layout = null, bool? cartridgeOpensOnTelevision = null, bool? cartridgeAutomaticTelevisionPowerOn = null);
}
