/*
 * Immutable protocol messages: a command with issue and expiry times, an availability report, and
 * status and result reports naming a command id.
 */
using System;

namespace QualeZo.Contracts;

public sealed record AgentCommand(
    int ProtocolVersion,
    Guid CommandId,
    AgentAction Action,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record AgentAvailability(
    int ProtocolVersion,
    AvailabilityState State,
    string AgentVersion,
    Guid BootId,
    DateTimeOffset ObservedAtUtc);

public sealed record AgentStatus(
    int ProtocolVersion,
    Guid CommandId,
    string Phase,
    DateTimeOffset ObservedAtUtc,
    string? DetailCode,
    string AgentVersion,
    Guid BootId);

/// <summary>
/// Shares AgentStatus's members, but record equality also checks type, so the two never compare
/// equal.
/// </summary>
public sealed record AgentResult(
    int ProtocolVersion,
    Guid CommandId,
    string Phase,
    DateTimeOffset ObservedAtUtc,
    string? DetailCode,
    string AgentVersion,
    Guid BootId);
