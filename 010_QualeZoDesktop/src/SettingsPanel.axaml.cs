using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace QualeZo.Desktop;

public sealed partial class SettingsPanel : UserControl
{
    /// <summary>
    /// Code-behind for the settings panel; its layout is defined in markup.
    /// </summary>
    public SettingsPanel()
    {
        // Must run first so the markup-defined controls exist before use.
        InitializeComponent();
    }
}
