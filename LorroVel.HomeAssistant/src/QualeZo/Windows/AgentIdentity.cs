/*
 * Builds the four outgoing message records for one agent instance. Each record is stamped with its
 * protocol version, the current time from the shared TimeProvider, the agent version and the boot
 * id. Status and Result use Protocol.Version; the application variants use
 * ApplicationProtocol.Version.
 */
using QualeZo.Contracts;

namespace QualeZo.Windows;

public sealed record AgentIdentity(string Version, Guid BootId, TimeProvider Time)
{
    public AgentStatus Status(Guid commandId, string phase, string detailCode) =>
        new(Protocol.Version, commandId, phase, Time.GetUtcNow(),
            detailCode, Version, BootId);

    public AgentResult Result(Guid commandId, string phase, string detailCode) =>
        new(Protocol.Version, commandId, phase, Time.GetUtcNow(),
            detailCode, Version, BootId);

    public ApplicationStatus ApplicationStatus(Guid commandId, string phase, string detailCode) =>
        new(ApplicationProtocol.Version, commandId, phase, Time.GetUtcNow(),
            detailCode, Version, BootId);

    public ApplicationResult ApplicationResult(Guid commandId, string phase, string detailCode) =>
        new(ApplicationProtocol.Version, commandId, phase, Time.GetUtcNow(),
            detailCode, Version, BootId);
}
