/*
 * Draws one input-prompt icon by choosing an embedded SVG asset from a logical input name such as
 * "accept" or "l2" and an input family. The constructor stores the input and an optional keyboard
 * key, then calls SetFamily. SetFamily can be called again later to switch the same glyph to
 * another family, and each call resets the width, the asset and the accessible name together.
 * KeyboardAppearance holds shared brushes and a helper that styles an on-screen keyboard button.
 */
using Avalonia.Automation;
using Avalonia.Media;
namespace QualeZo.Controls;
public sealed class ControllerGlyph : SvgSprite {
	private readonly string? _keyboardKey;
	public string Input { get; }
	public InputFamily Family { get; private set; }
	public bool PlayStation => Family == InputFamily.PlayStation;
	public ControllerGlyph(string input, bool playStation) : this(input, playStation ? InputFamily.PlayStation : InputFamily.Xbox) { }
	/// <summary>
	/// keyboardKey replaces the input-to-key mapping, but only when the family is Keyboard.
	/// </summary>
	public ControllerGlyph(string input, InputFamily family, string? keyboardKey = null) {
		Input = input;
		_keyboardKey = keyboardKey;
		Height = 28;
		SetFamily(family);
	}
	public void SetFamily(bool playStation) => SetFamily(playStation ? InputFamily.PlayStation : InputFamily.Xbox);
	public void SetFamily(InputFamily family) {
		Family = family;
		// Shoulder and trigger inputs and every keyboard asset are 42 wide, and all others are 28;
		// the height stays at the 28 set in the constructor.
		Width = Input is "l1" or "r1" or "l2" or "r2" || family == InputFamily.Keyboard ? 42 : 28;
		// For example, "l2" with no keyboard key gives "keyboard_page_up". Unmatched inputs fall
		// back to the enter key or the A-button asset, except on PlayStation, where the name is
		// built from Input itself; SvgSprite.Load throws if that resource is absent.
		string asset = family == InputFamily.Keyboard ? "keyboard_" + (_keyboardKey ?? Input switch { "accept" => "enter", "back" => "escape", "west" => "f", "north" => "y", "l1" or "l2" => "page_up", "r1" => "page_down", "r2" => "enter", "desktop" => "tab", "delete" => "backspace", "space" => "space", _ => "enter" }) :
			family == InputFamily.PlayStation
				? Input switch { "accept" => "playstation_button_color_cross", "back" => "playstation_button_color_circle", "west" => "playstation_button_color_square", "north" => "playstation_button_color_triangle", "desktop" => "playstation5_button_options", _ => "playstation_trigger_" + Input }
				: Input switch { "accept" => "xbox_button_color_a", "back" => "xbox_button_color_b", "west" => "xbox_button_color_x", "north" => "xbox_button_color_y", "desktop" => "xbox_button_menu", "l1" => "xbox_lb", "r1" => "xbox_rb", "l2" => "xbox_lt", "r2" => "xbox_rt", _ => "xbox_button_color_a" };
		SetAsset(asset);
		// The PlayStation property reads Family, so this line relies on the assignment at the top
		// of the method. A keyboard name comes from the asset, so "keyboard_page_up" becomes "page
		// up"; unmatched inputs are named by Input itself.
		AutomationProperties.SetName(this, family == InputFamily.Keyboard ? asset["keyboard_".Length..].Replace('_', ' ') : Input switch { "accept" => PlayStation ? "Kryds" : "A", "back" => PlayStation ? "Cirkel" : "B", "west" => PlayStation ? "Firkant" : "X", "north" => PlayStation ? "Trekant" : "Y", "l1" => PlayStation ? "L1" : "LB", "r1" => PlayStation ? "R1" : "RB", "l2" => PlayStation ? "L2" : "LT", "r2" => PlayStation ? "R2" : "RT", "desktop" => PlayStation ? "Options" : "Menu", _ => Input });
	}
}
public static class KeyboardAppearance {
	public static readonly IBrush Panel = new SolidColorBrush(Color.Parse("#222733"));
	public static readonly IBrush Key = new SolidColorBrush(Color.Parse("#343B49"));
	public static readonly IBrush Ink = new SolidColorBrush(Color.Parse("#0C111C"));
	public static readonly IBrush Soft = new SolidColorBrush(Color.Parse("#B5C5DC"));
	/// <summary>
	/// The height is fixed at 55 and only the width varies per key; the focus adorner is removed
	/// and the border is transparent.
	/// </summary>
	public static void Apply(Avalonia.Controls.Button button, double width) {
		button.Width = width;
		button.Height = 55;
		button.FontSize = 24;
		button.FontFamily = new Avalonia.Media.FontFamily("Segoe UI");
		button.Padding = new Avalonia.Thickness(4);
		button.CornerRadius = new Avalonia.CornerRadius(5);
		button.Background = Key;
		button.Foreground = Avalonia.Media.Brushes.White;
		button.BorderBrush = Avalonia.Media.Brushes.Transparent;
		button.BorderThickness = new Avalonia.Thickness(2);
		button.FocusAdorner = null;
	}
}
