/*
 * Executes agent and application commands exactly once by claiming each command id in a journal
 * before acting. A duplicate id replays the stored outcome, or fails if the id carries a different
 * action. Outside "live" mode every new command is journaled and reported as failed. In live mode,
 * one semaphore serializes all executions of both command kinds. Each execution checks for a
 * pending setup restart and an interactive session, then either opens a cartridge, starts Codex,
 * toggles the kit window, runs a platform application action or requests S3 sleep. Exceptions are
 * turned into short failure codes that are both journaled and published.
 */
using LorroVel;
using QualeZo.Contracts;
using Microsoft.Extensions.Configuration;
using System.Linq;

namespace QualeZo.Windows;

/// <summary>
/// The launcher, kit window and setup may be null; actions that need a missing one fail with a
/// stable code instead of a null reference.
/// </summary>
public sealed class AgentCommandHandler(CommandJournal journal, IApplicationProfiles profiles,
    IWindowsPlatform platform, TimeProvider time, IConfiguration configuration,
    ICartridgeLauncher? cartridgeLauncher = null, IKitWindowControl? kitWindow = null,
    CartridgeSetup? setup = null)
{
    private readonly CommandJournal _journal = journal;
    private readonly IApplicationProfiles _profiles = profiles;
    private readonly IWindowsPlatform _platform = platform;
    private readonly TimeProvider _time = time;
    private readonly ICartridgeLauncher? _cartridgeLauncher = cartridgeLauncher;
    private readonly IKitWindowControl? _kitWindow = kitWindow;
    private readonly CartridgeSetup? _setup = setup;
    /// <summary>
    /// One permit shared by HandleAsync and HandleApplicationAsync, so no two commands of either
    /// kind run at once.
    /// </summary>
    private readonly SemaphoreSlim _powerMutex = new(1, 1);
    /// <summary>
    /// The comparison below is ordinal, so only the exact string "live" enables execution; a
    /// missing setting means "observe".
    /// </summary>
    private readonly string _mode = configuration["Agent:Mode"] ?? "observe";
    private readonly bool _powerActionsEnabled = configuration.GetValue("Agent:PowerActionsEnabled", false);

    public async Task HandleAsync(AgentCommand command, IAgentPublisher publisher,
        AgentIdentity identity, CancellationToken ct)
    {
        // Claiming records the command before any work, which is what lets a repeated id be
        // recognised below.
        var claim = await _journal.ClaimAsync(command, _time.GetUtcNow(), ct);
        if (!claim.SameAction)
        {
            await publisher.ResultAsync(identity.Result(command.CommandId, "failed",
                "command_id_reused"), ct);
            return;
        }
        // A "claimed" entry means an earlier run started but never recorded completion, so its
        // outcome is unknown and reported as failed; otherwise the stored phase and detail are
        // replayed.
        if (!claim.IsNew)
        {
            var phase = claim.State == "claimed" ? "failed" : claim.State;
            var detail = claim.State == "claimed" ? "previous_execution_unknown" : claim.DetailCode;
            await publisher.ResultAsync(identity.Result(command.CommandId, phase, detail), ct);
            return;
        }
        // Observation mode is journaled as a failure so a retry of the same id replays it, and it
        // returns before taking the semaphore.
        if (_mode != "live")
        {
            await _journal.CompleteAsync(command.CommandId, "failed", "observation_mode", _time.GetUtcNow(), ct);
            await publisher.ResultAsync(identity.Result(command.CommandId, "failed", "observation_mode"), ct);
            return;
        }
        // The wait sits outside the try, so a wait cancelled by ct never reaches the Release in
        // finally.
        await _powerMutex.WaitAsync(ct);
        try
        {
            if (_setup is not null && CartridgeSetup.RestartPending(_setup.DeviceRoot))
            {
                await FailAsync(command.CommandId, "setup_restart_pending", publisher, identity, ct);
                return;
            }
            if (!_platform.IsInteractiveSession)
            {
                await FailAsync(command.CommandId, "session_not_interactive", publisher, identity, ct);
                return;
            }
            if (command.Action == AgentAction.StartContinue)
            {
                await publisher.StatusAsync(identity.Status(command.CommandId, "waiting_for_display",
                    "accepted"), ct);
                await publisher.StatusAsync(identity.Status(command.CommandId, "opening_cartridge",
                    "display_found"), ct);
                // A null launcher throws "cartridge_unavailable"; the catch below turns that
                // message into the failure code through StableCode.
                var detail = _cartridgeLauncher?.Open()
                    ?? throw new InvalidOperationException("cartridge_unavailable");
                await _journal.CompleteAsync(command.CommandId, "completed", detail, _time.GetUtcNow(), ct);
                await publisher.ResultAsync(identity.Result(command.CommandId, "completed", detail), ct);
                return;
            }
            if (command.Action == AgentAction.OpenCodex)
            {
                await publisher.StatusAsync(identity.Status(command.CommandId, "starting_codex", "accepted"), ct);
                var detail = await _platform.StartOrFocusCodexAsync(ct);
                await _journal.CompleteAsync(command.CommandId, "completed", detail, _time.GetUtcNow(), ct);
                await publisher.ResultAsync(identity.Result(command.CommandId, "completed", detail), ct);
                return;
            }
            // Only an explicit sleep command may reach S3; any other action is refused, so a
            // restart or shutdown request can never put the PC to sleep.
            if (command.Action != AgentAction.Sleep)
            {
                await FailAsync(command.CommandId, "unsupported_action", publisher, identity, ct);
                return;
            }
            if (!_powerActionsEnabled)
            {
                await FailAsync(command.CommandId, "sleep_disabled", publisher, identity, ct);
                return;
            }
            // The journal records "sleeping" before S3 is requested, so a repeat of this id later
            // replays "sleeping" instead of previous_execution_unknown. No final result is
            // published for sleep.
            await publisher.StatusAsync(identity.Status(command.CommandId, "accepted", "accepted"), ct);
            await publisher.StatusAsync(identity.Status(command.CommandId, "sleeping", "s3_requested"), ct);
            await _journal.CompleteAsync(command.CommandId, "sleeping", "s3_requested", _time.GetUtcNow(), ct);
            await _platform.RequestS3Async(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            // CancellationToken.None keeps the failure record and result from being skipped by the
            // caller's token.
            await FailAsync(command.CommandId, StableCode(exception), publisher, identity, CancellationToken.None);
        }
        finally
        {
            _powerMutex.Release();
        }
    }

    public async Task HandleApplicationAsync(ApplicationCommand command, IAgentPublisher publisher,
        AgentIdentity identity, CancellationToken ct)
    {
        // For application "a1" and step "s2" the fingerprint is "ApplicationAction:a1:s2", so
        // reusing the id for another step reports command_id_reused.
        var fingerprint = "ApplicationAction:" + command.ApplicationId + ":" + command.StepId;
        var claim = await _journal.ClaimAsync(command.CommandId, fingerprint, _time.GetUtcNow(), ct);
        if (!claim.SameAction)
        {
            await publisher.ApplicationResultAsync(identity.ApplicationResult(command.CommandId,
                "failed", "command_id_reused"), ct);
            return;
        }
        if (!claim.IsNew)
        {
            var phase = claim.State == "claimed" ? "failed" : claim.State;
            var detail = claim.State == "claimed" ? "previous_execution_unknown" : claim.DetailCode;
            await publisher.ApplicationResultAsync(identity.ApplicationResult(command.CommandId, phase, detail), ct);
            return;
        }
        if (_mode != "live")
        {
            await CompleteApplicationFailureAsync(command.CommandId, "observation_mode",
                publisher, identity, ct);
            return;
        }
        await _powerMutex.WaitAsync(ct);
        try
        {
            if (_setup is not null && CartridgeSetup.RestartPending(_setup.DeviceRoot))
            {
                await CompleteApplicationFailureAsync(command.CommandId, "setup_restart_pending", publisher, identity, ct);
                return;
            }
            if (!_platform.IsInteractiveSession)
            {
                await CompleteApplicationFailureAsync(command.CommandId, "session_not_interactive",
                    publisher, identity, ct);
                return;
            }
            // The checks before this point match HandleAsync; application failures use the
            // application result channel.
            var profile = _profiles.Find(command.ApplicationId);
            if (profile is null)
            {
                await CompleteApplicationFailureAsync(command.CommandId, "application_not_found",
                    publisher, identity, ct);
                return;
            }
            // SingleOrDefault throws when a profile has two matching actions, and that exception
            // becomes a failure code. The && is not part of the or pattern, so the TargetId check
            // applies to all three target types.
            var action = profile.Actions.SingleOrDefault(candidate =>
                candidate.TargetType is ApplicationTargetType.Application or ApplicationTargetType.Cartridge
                    or ApplicationTargetType.Kit
                && candidate.TargetId.Equals(command.StepId, StringComparison.Ordinal));
            if (action is null)
            {
                await CompleteApplicationFailureAsync(command.CommandId, "application_action_not_found",
                    publisher, identity, ct);
                return;
            }
            // The status phase depends only on whether the action opens something; every other
            // action value reports closing_application.
            await publisher.ApplicationStatusAsync(identity.ApplicationStatus(command.CommandId,
                action.Action == ApplicationTargetAction.Open ? "opening_application" : "closing_application",
                "accepted"), ct);
            string detail;
            if (action.TargetType == ApplicationTargetType.Cartridge)
            {
                if (action.Action == ApplicationTargetAction.Open)
                {
                    // Cartridge opens pass the profile's LocalDisplayId, unlike the StartContinue
                    // path, which calls Open with no arguments.
                    detail = _cartridgeLauncher?.Open(action.LocalDisplayId)
                        ?? throw new InvalidOperationException("cartridge_unavailable");
                }
                else
                {
                    // The null check throws before anything is awaited, so a missing launcher
                    // never yields a null task.
                    var close = _cartridgeLauncher?.CloseAsync(ct)
                        ?? throw new InvalidOperationException("cartridge_unavailable");
                    detail = await close;
                }
            }
            else if (action.TargetType == ApplicationTargetType.Kit)
            {
                // Kit actions map Open to visible and any other action to hidden.
                var control = _kitWindow?.SetVisibleAsync(action.Action == ApplicationTargetAction.Open)
                    ?? throw new InvalidOperationException("kit_unavailable");
                detail = await control;
            }
            else
            {
                // Application targets are the remaining case; the platform receives the whole
                // action and the profile name.
                detail = await _platform.ExecuteApplicationActionAsync(action, profile.Name, ct);
            }
            await _journal.CompleteAsync(command.CommandId, "completed", detail, _time.GetUtcNow(), ct);
            await publisher.ApplicationResultAsync(identity.ApplicationResult(command.CommandId,
                "completed", detail), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            await CompleteApplicationFailureAsync(command.CommandId, StableCode(exception),
                publisher, identity, CancellationToken.None);
        }
        finally
        {
            _powerMutex.Release();
        }
    }

    /// <summary>
    /// Journals the failure first, then publishes it on the application result channel; FailAsync
    /// below does the same for agent results.
    /// </summary>
    private async Task CompleteApplicationFailureAsync(Guid commandId, string code,
        IAgentPublisher publisher, AgentIdentity identity, CancellationToken ct)
    {
        await _journal.CompleteAsync(commandId, "failed", code, _time.GetUtcNow(), ct);
        await publisher.ApplicationResultAsync(identity.ApplicationResult(commandId, "failed", code), ct);
    }

    private async Task FailAsync(Guid commandId, string code, IAgentPublisher publisher,
        AgentIdentity identity, CancellationToken ct)
    {
        await _journal.CompleteAsync(commandId, "failed", code, _time.GetUtcNow(), ct);
        await publisher.ResultAsync(identity.Result(commandId, "failed", code), ct);
    }

    /// <summary>
    /// A message passes through only if it is 1 to 64 characters of ASCII letters, digits, '-' or
    /// '_'. For example "kit_unavailable" is kept, while any message containing a space or a period
    /// becomes "agent_error".
    /// </summary>
    private static string StableCode(Exception exception) =>
        exception.Message.Length is > 0 and <= 64
        && exception.Message.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
            ? exception.Message
            : "agent_error";
}
