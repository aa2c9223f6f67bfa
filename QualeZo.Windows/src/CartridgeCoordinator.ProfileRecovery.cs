/*
 * Repairs a game's save profile after a profile switch, one effect at a time under a semaphore,
 * and records the attempt in a journal. It refuses if the game or profile support is missing, a
 * session is active, or the game is running; otherwise it opens a journal session and effect, runs
 * the recovery, and records completed or unknown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorroVel;
using QualeZo.Desktop;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using QualeZo.Contracts;
using Color = Avalonia.Media.Color;

namespace QualeZo.Windows
{
    public sealed partial class CartridgeCoordinator : IDisposable
    {
        private async Task<CartridgeReply> RecoverProfileAsync(string id, CancellationToken ct)
        {
            // Awaited before the try, so if the wait is cancelled, the finally block does not
            // release a slot that was never taken.
            await _effects.WaitAsync(ct);
            try
            {
                var game = FindGame(id);
                if (game is null || _saves is not ICartridgeSaveProfiles saveProfiles)
                    return new(false, "profile_unavailable");
                lock (_stateGate)
                {
                    // Checked under _stateGate, but the lock is released again before recovery
                    // starts.
                    if (_active is not null)
                        return new(false, "session_already_active");
                }
                if (_runtime.IsRunning(game))
                    return new(false, "game_still_running", Message: "Luk spillet først.");

                var session = _journal.Begin(id);
                var effect = _journal.BeginEffect(session.Id, "recover_profile_switch");
                try
                {
                    await saveProfiles.RecoverAsync(game, ct);
                    _journal.CompleteEffect(effect, "completed", "profile_recovered");
                    _journal.SetState(session.Id, "completed", "profile_recovered");
                    return new(true, "profile_recovered", Message: "Profilskift repareret. De oprindelige saves er gendannet.");
                }
                catch (Exception)
                {
                    // Any failure, cancellation included, leaves the effect uncompleted and the
                    // session marked unknown.
                    _journal.SetState(session.Id, "unknown", "profile_recovery_unknown");
                    return new(false, "profile_recovery_unknown", Message: "Profilskiftet kunne ikke repareres. Sikkerhedskopierne er bevaret.");
                }
            }
            finally
            {
                // Runs on every return after the wait succeeds.
                _effects.Release();
            }
        }
    }
}
