using System;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace QualeZo.Contracts;

/// <summary>
/// A control command sent to the actuator service, carrying the protocol
/// version, command id, action, optional application and step ids, and the
/// time window in which the command is valid.
/// </summary>
public sealed record ApplicationCommand(
    int ProtocolVersion,
    Guid CommandId,
    string Action,
    string? ApplicationId,
    string? StepId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);
