using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace QualeZo.Desktop;

public sealed partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Code-behind for the settings panel; its layout is built in code (SettingsPanel.cs).
    /// </summary>
    public SettingsPanel()
    {
        // Must run first so the code-built controls exist before use.
        InitializeComponent();
    }
}
