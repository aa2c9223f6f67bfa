/*
 * Models and draws an on-screen keyboard that a game controller drives. ControllerKeyboardModel
 * holds the cursor row and column plus the shift and symbol modes. It clamps moves into the
 * current grid and turns a press into a KeyboardOutput carrying a character, a numeric code or a
 * done flag. ControllerKeyboardWindow builds its button grid from the same BuildRows layout,
 * rebuilds it only when shift or symbol mode changes, recolours the selected key on every Render,
 * and raises KeyPressed with the row and column of a clicked key. PlaceAtPointer sizes and
 * positions the window on the screen under the mouse cursor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using QualeZo.Controls;

namespace LorroVel.Sofa;

internal sealed class ControllerKeyboardModel
{
    /// <summary>
    /// Rows always builds the letter layout, whatever the current Symbols mode is.
    /// </summary>
    public static string[][] Rows => BuildRows(false);

    /// <summary>
    /// Every call builds new arrays. Each character of the chosen layout row becomes a
    /// one-character string, and a final row of five command keys is appended, so the grid has one
    /// more row than the layout and its rows can differ in length.
    /// </summary>
    public static string[][] BuildRows(bool symbols) => (symbols ? ConsoleKeyboardLayout.Symbols : ConsoleKeyboardLayout.Letters)
        .Select(row => row.Select(c => c.ToString()).ToArray())
        .Append(new[] { "#+=", "Shift", "Mellemrum", "Slet", "Færdig" })
        .ToArray();
    public int Row { get; private set; }
    public int Column { get; private set; }
    public bool Shift { get; private set; }
    public bool Symbols { get; private set; }

    /// <summary>
    /// Rebuilds the grid on every read, so it follows the current Symbols mode.
    /// </summary>
    public string Selected => BuildRows(Symbols)[Row][Column];
    /// <summary>
    /// Clamps the row first and then the column against that row's own length, so moving onto a
    /// shorter row snaps to its last key. For example, Select(last row, 9) lands on column 4 of the
    /// five-key command row.
    /// </summary>
    public void Select(int row, int column)
    {
        var rows = BuildRows(Symbols);
        Row = Math.Clamp(row, 0, rows.Length - 1);

        Column = Math.Clamp(column, 0, rows[Row].Length - 1);
    }

    /// <summary>
    /// Moves are relative and never wrap: moving left at column 0 calls Select with -1, which
    /// clamps back to 0.
    /// </summary>
    public void Move(int horizontal, int vertical) => Select(Row + vertical, Column + horizontal);

    public void ToggleCase() => Shift = !Shift;

    /// <summary>
    /// The two mode keys change state and return default, which callers must read as no output.
    /// "Mellemrum" yields a space, "Slet" yields code 8 with no character, and "Færdig" sets only
    /// the done flag. Every other key yields its single character, upper-cased while Shift is on.
    /// Shift stays on after typing a letter and only flips through ToggleCase or the Shift key.
    /// </summary>
    public KeyboardOutput Press()
    {
        switch (Selected)
        {
            case "#+=":
                Symbols = !Symbols;
                return default;
            case "Shift":
                ToggleCase();
                return default;
            case "Mellemrum":
                return new KeyboardOutput(' ', null, false);
            case "Slet":
                return new KeyboardOutput(null, 8, false);
            case "Færdig":
                return new KeyboardOutput(null, null, true);
            default:
                return new KeyboardOutput(Shift ? char.ToUpperInvariant(Selected[0]) : Selected[0], null, false);
        }
    }
}

internal sealed class ControllerKeyboardWindow : Window
{
    private readonly StackPanel _keys = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// These start as null, so the first Render always sees a change and builds both the grid and
    /// the hints.
    /// </summary>
    private bool? _symbols;
    private bool? _shift;
    private bool? _playStation;
    private readonly StackPanel _hints = new() { Spacing = 4 };
    /// <summary>
    /// Keeps each button with its grid position, so Render can recolour the selection without
    /// rebuilding the grid.
    /// </summary>
    private readonly List<(Button Button, int Row, int Column)> _buttons = [];
    /// <summary>
    /// Carries the row and column of a clicked key. The window only reports the click and leaves
    /// the model unchanged.
    /// </summary>
    public event Action<int, int>? KeyPressed;

    public ControllerKeyboardWindow()
    {
        Title = "Selmenex's Cartridge · Tastatur";
        Width = 1000;
        Height = 435;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        WindowDecorations = WindowDecorations.None;
        Background = KeyboardAppearance.Panel;
        FontFamily = new FontFamily("Segoe UI");
        // ORs one extra bit into the extended window style and leaves the base style as it is.
        Win32Properties.AddWindowStylesCallback(this, (style, extended) =>
            (style, extended | 0x08000000u));

        // For one message the hook marks it handled and returns 3. Every other message returns
        // default with handled left false, so normal processing continues.
        Win32Properties.AddWndProcHookCallback(this, (IntPtr _, uint message, IntPtr _, IntPtr _, ref bool handled) =>
        {
            if (message != 0x21)
                return default;
            handled = true;
            return 3;
        });

        var stack = new StackPanel { Margin = new Thickness(32), Spacing = 20 };
        stack.Children.Add(new TextBlock
        {
            Text = "Tastatur",
            FontSize = 30,
            Foreground = Brushes.White
        });
        stack.Children.Add(_keys);
        stack.Children.Add(_hints);
        // The Viewbox scales the fixed 1110 by 535 border uniformly, so the layout keeps its
        // proportions at whatever size PlaceAtPointer sets.
        Content = new Viewbox { Stretch = Stretch.Uniform, Child = new Border { Width = 1110, Height = 535, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.Parse("#424855")), Child = stack } };
    }

    public void Render(int selectedRow, int selectedColumn, bool shift, bool symbols = false, bool playStation = false)
    {
        // Labels depend on both shift and symbols, so the grid is rebuilt only when one of them
        // changes. A cursor move alone only recolours the keys.
        if (_symbols != symbols || _shift != shift)
        {
            _symbols = symbols;
            _shift = shift;
            _keys.Children.Clear();
            _buttons.Clear();
            var rows = ControllerKeyboardModel.BuildRows(symbols);
            for (var row = 0; row < rows.Length; row++)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
                for (var column = 0; column < rows[row].Length; column++)
                {
                    // Copies are taken for the click closure so that each handler reports its own
                    // position.
                    var capturedRow = row;
                    var capturedColumn = column;
                    var text = rows[row][column];
                    // The mode key reads "ABC" while symbols are shown, and the Shift key shows
                    // the current case. Single-character keys are upper-cased under shift, while
                    // multi-character command labels keep their text.
                    var label = text switch { "#+=" when !symbols => "#+=", "#+=" => "ABC", "Shift" when shift => "⇧  ABC", "Shift" => "⇧  abc", _ when text.Length == 1 && shift => text.ToUpperInvariant(), _ => text };
                    var button = new Button
                    {
                        Content = label,
                        Focusable = false,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center
                    };
                    // Sets the width for each key: command keys are wider, "Mellemrum" is widest
                    // at 290, and ordinary keys are 76.
                    KeyboardAppearance.Apply(button, text switch
                    {
                        "#+=" => 92,
                        "Shift" => 115,
                        "Mellemrum" => 290,
                        "Slet" => 115,
                        "Færdig" => 135,
                        _ => 76
                    });
                    button.Click += (_, _) => KeyPressed?.Invoke(capturedRow, capturedColumn);
                    _buttons.Add((button, row, column));
                    panel.Children.Add(button);
                }
                _keys.Children.Add(panel);
            }
        }
        // If the selected position matches no button, every key is simply drawn unselected.
        foreach (var (button, row, column) in _buttons)
        {
            var selected = row == selectedRow && column == selectedColumn;
            button.Background = selected ? Brushes.White : KeyboardAppearance.Key;
            button.Foreground = selected ? KeyboardAppearance.Ink : Brushes.White;
        }
        // Hints depend only on the controller style, so they are rebuilt only when that style
        // changes.
        if (_playStation == playStation)
            return;
        _playStation = playStation;
        _hints.Children.Clear();
        AddHints(playStation,
            ("accept", "Skriv / klik"),
            ("back", "Luk"),
            ("west", "Slet"),
            ("north", "Vis / skjul"));
        AddHints(playStation,
            ("l1", "Markør venstre"),
            ("r1", "Markør højre"),
            ("l2", "Store bogstaver"),
            ("r2", "Enter"));
    }

    /// <summary>
    /// Builds one horizontal row of glyph and label pairs. The two calls in Render produce two rows
    /// of four hints each.
    /// </summary>
    private void AddHints(bool playStation, params (string Glyph, string Label)[] hints)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 28 };
        foreach (var (glyph, label) in hints)
        {
            var parts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            parts.Children.Add(new ControllerGlyph(glyph, playStation));
            parts.Children.Add(new TextBlock { Text = label, FontSize = 16, Foreground = KeyboardAppearance.Soft, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(parts);
        }
        _hints.Children.Add(row);
    }

    public void PlaceAtPointer()
    {
        if (!GetCursorPos(out var pointer))
            return;
        var screen = Screens.ScreenFromPoint(new PixelPoint(pointer.X, pointer.Y)) ?? Screens.Primary;
        if (screen is null)
            return;
        var bounds = screen.WorkingArea;
        // Width is in scaled units: the working-area width is divided by the scaling, reduced by a
        // 48-unit margin and capped at 1110, and the height keeps the 1110:535 ratio. For example,
        // 1920 px at scaling 1.5 gives 1280 - 48 = 1232, which is capped to 1110 with a height of
        // 535.
        Width = Math.Min(1110, bounds.Width / screen.Scaling - 48);
        Height = Width * 535 / 1110;
        // Position is in physical pixels, so the size is multiplied back by the scaling. The
        // window is centred horizontally and sits 24 px above the bottom of the working area, with
        // both offsets kept from going negative.
        Position = new PixelPoint(
            bounds.X + Math.Max(0, (bounds.Width - (int)(Width * screen.Scaling)) / 2),
            bounds.Y + Math.Max(0, bounds.Height - (int)(Height * screen.Scaling) - 24));
    }

    /// <summary>
    /// If the cursor position cannot be read, this returns false and PlaceAtPointer returns without
    /// moving the window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point point);

    /// <summary>
    /// Holds the two integer coordinates that the native call fills in.
    /// </summary>
    private struct Point
    {
        public int X;
        public int Y;
    }
}
