/*
 * Declares the operations that publish agent and application status and results, each taking a
 * cancellation token.
 */
using QualeZo.Contracts;
using Microsoft.Extensions.Configuration;
using MQTTnet;
namespace QualeZo.Windows;
public interface IAgentPublisher
{
    Task StatusAsync(AgentStatus status, CancellationToken ct);
    Task ResultAsync(AgentResult result, CancellationToken ct);
    Task ApplicationStatusAsync(ApplicationStatus status, CancellationToken ct);
    Task ApplicationResultAsync(ApplicationResult result, CancellationToken ct);
}
