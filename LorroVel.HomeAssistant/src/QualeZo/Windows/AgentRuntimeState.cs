/*
 * Holds the agent's connection and last-command state for status reporting, with every read and
 * write taken under one lock. The state starts as not connected with detail "Starter". Connected
 * and Heartbeat set the same fields. Snapshot copies all fields together, so readers never see a
 * half-updated state.
 */
namespace QualeZo.Windows;

public sealed class AgentRuntimeState : IAgentRuntimeStatus
{
    private readonly object _gate = new();
    /// <summary>
    /// Fixed at construction, so the snapshot's start time is when the singleton was first
    /// resolved.
    /// </summary>
    private readonly DateTimeOffset _startedAt;
    private bool _connected;
    private string _connectionDetail;
    private DateTimeOffset? _lastHeartbeatAt;
    private Guid? _lastCommandId;
    private string? _lastAction;
    private DateTimeOffset? _lastCommandAt;

    public AgentRuntimeState(TimeProvider time)
    {
        _startedAt = time.GetUtcNow();
        _connectionDetail = "Starter";
    }

    public AgentRuntimeSnapshot Snapshot()
    {
        lock (_gate)
            return new AgentRuntimeSnapshot(_startedAt, _connected, _connectionDetail,
                _lastHeartbeatAt, _lastCommandId, _lastAction, _lastCommandAt);
    }

    public void Connected(DateTimeOffset at)
    {
        lock (_gate)
        {
            _connected = true;
            _connectionDetail = "Forbundet til MQTT";
            _lastHeartbeatAt = at;
        }
    }

    public void Heartbeat(DateTimeOffset at)
    {
        lock (_gate)
        {
            _connected = true;
            _connectionDetail = "Forbundet til MQTT";
            _lastHeartbeatAt = at;
        }
    }

    public void Disconnected(string detail)
    {
        lock (_gate)
        {
            // Disconnecting keeps the last heartbeat time, so a snapshot still shows when contact
            // was last seen.
            _connected = false;
            _connectionDetail = detail;
        }
    }

    public void CommandReceived(Guid commandId, string action, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Command tracking is independent of connection state and is kept across disconnects.
            _lastCommandId = commandId;
            _lastAction = action;
            _lastCommandAt = at;
        }
    }
}
