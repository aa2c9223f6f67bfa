/*
 * Versioned snapshot of Home Assistant entities: wake targets that record each entity's domain,
 * and media targets that list their sources. Both are identified by an id and an entity id.
 */
namespace QualeZo.Contracts;

public sealed record HomeAssistantWakeTarget(
    string Id,
    string Name,
    string EntityId,
    string Domain);

public sealed record HomeAssistantMediaTarget(
    string Id,
    string Name,
    string EntityId,
    IReadOnlyList<string> Sources);

public sealed record HomeAssistantEnvironmentCatalog(
    int ProtocolVersion,
    string Revision,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<HomeAssistantWakeTarget> WakeTargets,
    IReadOnlyList<HomeAssistantMediaTarget> MediaTargets);
