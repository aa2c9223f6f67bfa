/*
 * Runs the main window and the setup panel shown inside its settings view. The window follows
 * whichever MainWindowViewModel is its DataContext. Setup can be asked for by that view model's
 * SetupRequested event, by a deferred setup found when the window opens, or by the panel's own
 * FoldersRequested event. Each request moves the view model to the settings page, builds a new
 * CartridgeSetupPanel in the SetupContent host, and starts a 16 ms timer that feeds
 * guide-controller actions to the panel. A page or category change, a new DataContext, or closing
 * the window tears down the panel, the timer and the controller state through HideSetup. The panel
 * gets this window's folder picker and modal text prompt as callbacks.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorroVel;
using QualeZo.Controls;
using QualeZo.Desktop.ViewModels;

namespace QualeZo.Desktop;

public sealed partial class MainWindow : Window
{
    private readonly GuideControllerInput _guideController=new(null);
    private DispatcherTimer? _guideTimer;
    private CartridgeSetupPanel? _setupPanel;
    private int _setupGeneration;

    public MainWindow()
    {
        InitializeComponent();
        Title=RalnodorInstallation.Current.KitName;
        if(RalnodorInstallation.Current.IsAlpha)
            Title+=" "+
                typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        Focusable=true;
        // Tunnel routing with handledEventsToo set lets the window see every press before its
        // children do, even presses a child marks handled.
        AddHandler(PointerPressedEvent,OnPointerPressedOutsideEditor,Avalonia.Interactivity.RoutingStrategies.Tunnel,true);
        Opened+=(_,_)=>
        {
            UpdateScrollCue();
            // After a restart that finished a data task the folders show its result; otherwise a
            // setup left unfinished opens again.
            if(App.OpenDataStatusAfterRestart) _=ShowSetupIfNeededAsync();
            else StartSetupIfRequiredAsync();
        };
        Closed+=(_,_)=>HideSetup();
        SizeChanged+=(_,_)=>UpdateScrollCue();
        DataContextChanged+=(_,_)=>ObserveViewModel();
    }
    private MainWindowViewModel? _observedViewModel;

    private void ObserveViewModel()
    {
        // A new DataContext drops any open panel, and the handlers move to the new view model so
        // events from the old one no longer reach this window.
        HideSetup();
        if(_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged-=ViewModelPropertyChanged;
            _observedViewModel.SetupRequested-=SetupRequested;
        }
        _observedViewModel=DataContext as MainWindowViewModel;
        if(_observedViewModel is not null)
        {
            _observedViewModel.PropertyChanged+=ViewModelPropertyChanged;
            _observedViewModel.SetupRequested+=SetupRequested;
        }
    }

    private void ViewModelPropertyChanged(object? sender,PropertyChangedEventArgs e)
    {
        // Only page and category changes matter here. ShowSetupAsync sets both before it builds
        // its panel, so the hide they cause runs while no new panel exists yet.
        if(e.PropertyName is not(nameof(MainWindowViewModel.SettingsCategory)
            or nameof(MainWindowViewModel.CurrentPage))) return;
        HideSetup();
        // Scrolls the content back to the top after navigation.
        if(this.FindControl<ScrollViewer>("ContentScroller") is {} scroller) scroller.Offset=default;
        UpdateScrollCue();
    }

    private void ContentScroller_OnScrollChanged(object? sender,ScrollChangedEventArgs e)
    {
        UpdateScrollCue();
    }

    private void OnPointerPressedOutsideEditor(object? sender,PointerPressedEventArgs e)
    {
        if(e.Source is not Visual visual) return;
        // Checks the pressed visual and each of its ancestors. If none is a TextBox, ComboBox or
        // Popup, the window takes focus, which pulls it away from any editor.
        var editorSurface=visual.GetVisualAncestors().Prepend(visual).Any(visual=>
            visual is TextBox or ComboBox or Avalonia.Controls.Primitives.Popup);
        if(!editorSurface) Focus();
    }

    private void UpdateScrollCue()
    {
        if(this.FindControl<ScrollViewer>("ContentScroller") is not {} scroller
            ||this.FindControl<Border>("ScrollCue") is not {}cue)return;
        // Shows the cue only when content is more than 12 px taller than the viewport and the view
        // is more than 12 px from the bottom. For example, with extent 1000 and viewport 600, the
        // cue shows while Offset.Y is below 388.
        cue.IsVisible=scroller.Extent.Height>scroller.Viewport.Height+12
            &&scroller.Offset.Y<scroller.Extent.Height-scroller.Viewport.Height-12;
    }
    private async Task StartSetupIfRequiredAsync()
    {
        // No setup is shown on opening while the safety check is required.
        if(SetupSafetyCheck.IsSafetyCheckRequired) return;
        if(await CartridgeSetupPanel.WaitForDeferredSetupAsync()
            is not CartridgeSetupSnapshot setup) return;
        // A null snapshot means there is no deferred setup to resume.
        await ShowSetupAsync(SetupRequest.IsFoldersComplete(setup),setup);
    }

    private void SetupRequested(bool folders)
    {
        _=ShowSetupAsync(folders);
    }

    private async Task ShowSetupAsync(bool folders,CartridgeSetupSnapshot? initial=null)
    {
        if(_observedViewModel is null) return;
        _observedViewModel.CurrentPage="settings";
        _observedViewModel.SettingsCategory=folders?"folders":"setup";
        var content=(this.FindControl<SettingsPanel>("SettingsView"))?.FindControl<ContentControl>("SetupContent");
        if(content is null) return;
        // Clears out any earlier panel, its timer and the controller state, so that only one panel
        // and one polling timer exist at a time.
        _setupGeneration++;
        _guideTimer?.Stop();
        _guideController.Reset();
        _setupPanel?.Dispose();
        _setupPanel=new(
            _observedViewModel.SetupBackend.SetupAsync,
            PickSetupFolderAsync,
            SetupTextAsync,
            (panel,label,setDefault)=>panel.AddSetupButton(
                label,setDefault,Avalonia.Media.Brushes.White,Avalonia.Media.Brushes.Transparent),
            ()=>{HideSetup();_observedViewModel?.ShowSettingsOverviewCommand.Execute(null);},
            padding:24,helpFontSize:16,statusFontSize:14,fieldFontSize:16);
        content.Content=_setupPanel;
        // The panel's own folder request goes through the same path, which replaces the panel with
        // a new one.
        _setupPanel.FoldersRequested+=()=>SetupRequested(true);
        _setupPanel.Rebuilt+=UpdateScrollCue;
        _guideTimer=new (TimeSpan.FromMilliseconds(16),DispatcherPriority.Input,
            (_,_)=>
            {
                // When the window is inactive, hidden or minimized, or the panel is gone, the tick
                // resets the controller instead of polling it.
                if(!IsActive || !IsVisible || WindowState==WindowState.Minimized
                    ||_setupPanel is null)
                {
                    _guideController.Reset();
                    return;
                }
                foreach(var action in _guideController.Poll())
                    _setupPanel.Navigate(action);
            });
        _guideTimer.Start();
        await _setupPanel.ShowAsync(folders,initial:initial);
    }

    private void HideSetup()
    {
        _setupGeneration++;
        _guideTimer?.Stop();
        _guideController.Reset();
        _setupPanel?.Dispose();
        _setupPanel=null;
        // Empties the host so the disposed panel is no longer shown.
        if((this.FindControl<SettingsPanel>("SettingsView"))?.FindControl<ContentControl>("SetupContent") is {} content)
            content.Content=null;
    }

    private async Task<string?> PickSetupFolderAsync(string title,string? root)
    {
        // A start location is only looked up when root names an existing directory; otherwise the
        // picker opens at its own default.
        var location=root is not null&&Directory.Exists(root)
            ?await StorageProvider.TryGetFolderFromPathAsync(root)
            :null;
        var folders=await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title=title,
            AllowMultiple=false,
            SuggestedStartLocation=location
        });
        // Returns null when the picker is cancelled or the chosen folder has no local path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task<string?> SetupTextAsync(string title,string initial)
    {
        var input=new TextBox{Text=initial,FontSize=14,MinHeight=40,
            PlaceholderText=title};
        var back=new Button{Content="Tilbage",MinHeight=40};
        var proceed=new Button{Content="Fortsæt",MinHeight=40};
        var panel=new StackPanel{Margin=new(24),Spacing=12};
        panel.Children.Add(new TextBlock{Text=title,FontSize=20});
        panel.Children.Add(input);
        panel.Children.Add(new StackPanel
        {
            Orientation=Avalonia.Layout.Orientation.Horizontal,
            Spacing=12,Children={back,proceed}
        });
        var dialog=new Window{Title="Selmenex's Kit",Width=720,Height=240,
            Icon=Icon,WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Content=panel};
        // Tilbage closes with null and Fortsæt closes with the typed text. ShowDialog hands that
        // value back to the panel's caller.
        back.Click+=(_,_)=>dialog.Close(null);
        proceed.Click+=(_,_)=>dialog.Close(input.Text);
        dialog.Opened+=(_,_)=>input.Focus();
        // The dialog is modal to this window.
        return await dialog.ShowDialog<string?>(this);
    }
}
