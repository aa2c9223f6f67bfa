/*
 * Exposes the agent runtime's current state as one snapshot.
 */
namespace QualeZo.Windows;

public interface IAgentRuntimeStatus
{
    AgentRuntimeSnapshot Snapshot();
}
