/*
 * Versioned request, with an identifier and issue time, to switch an entity's power on or off.
 */
namespace QualeZo.Contracts;

public sealed record CartridgeTelevisionRequest(
    int ProtocolVersion,
    Guid RequestId,
    string EntityId,
    bool PowerOn,
    DateTimeOffset IssuedAtUtc,
    string? Source = null);
