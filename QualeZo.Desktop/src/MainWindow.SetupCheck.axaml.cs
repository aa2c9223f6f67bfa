/*
 * Decides whether to open the setup view after startup, and builds left-aligned action buttons.
 * ShowSetupIfNeededAsync first honours a restart flag, and otherwise asks the backend for the
 * setup status. It opens setup unless setup is already complete. A generation value captured
 * before the await lets a newer check override results and errors from an older one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using LorroVel;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
        /// <summary>
        /// Wires the click to the action, appends the button to the parent and returns it for
        /// further tweaks.
        /// </summary>
        private static Button addButton(Panel parent, string label, Action action)
        { var button = new Button {
            Content                  = label,
            FontSize                 = 14,
            MinHeight                = 40,
            HorizontalAlignment      = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding                  = new Thickness(12,8)
        }; button.Click += (_, _) => action(); parent.Children.Add(button); return button; }

    /// <summary>
    /// Opens setup with the same true argument as the restart path, passing the snapshot through.
    /// </summary>
    private async Task ShowInitialVisualsAsync(
        bool          folders,
        CartridgeSetupSnapshot? initial)
    {
        await ShowSetupAsync(true, initial);
    }

    private async Task ShowSetupIfNeededAsync()
    {
        if(_observedViewModel is null)
        {
            return;
        }

        if(App.OpenDataStatusAfterRestart)
        {
            // The flag is cleared before awaiting, so a forced reopen happens once.
            App.OpenDataStatusAfterRestart = false;
            await ShowSetupAsync(true);
            return;
        }

        var generation = _setupGeneration;

        try
        {
            var status = await _observedViewModel.SetupBackend.SetupAsync(
                new CartridgeRequest(1, "setup.status"));

            // Stops silently if a newer check started, the call failed, or there is no next step
            // and activation is "active".
            if(generation != _setupGeneration
            || !status.Success
            || status.Setup is not { } snapshot
            || (snapshot.State.NextStep is null && snapshot.State.Activation == "active"))
            {
                return;
            }

            await ShowSetupAsync(false, snapshot);
        }
        catch(Exception exception)
            when(exception is IOException
              or InvalidOperationException
              or OperationCanceledException)
        {
            // Reports only if no newer check has superseded this one.
            if(generation == _setupGeneration)
            {
                _observedViewModel?.ReportStartupError(
                    "Opsætningen kunne ikke læses. Åbn Opsætning for at prøve igen.");
            }
        }
    }
}
