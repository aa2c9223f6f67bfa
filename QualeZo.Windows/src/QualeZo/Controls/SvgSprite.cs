/*
 * Renders an embedded SVG icon as Avalonia geometry. Load accepts only path, g and defs elements
 * with no transform or style attributes, and turns each path into a filled shape plus the union of
 * all shape bounds. Results are cached for the whole process by asset name, so every instance
 * showing an asset shares one parsed sprite. Render scales that sprite uniformly to fit the
 * control, centers it, and optionally paints every shape with Tint.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
namespace QualeZo.Controls;
public class SvgSprite : Control {
	/// <summary>
	/// GetOrAdd may run Load more than once when the same asset is first requested concurrently,
	/// but only one result is stored.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Sprite> Sprites = new();
	private Sprite? _sprite;
	public string Asset { get; private set; } = "";
	public static readonly StyledProperty<IBrush?> TintProperty = AvaloniaProperty.Register<SvgSprite, IBrush?>(nameof(Tint));
	public IBrush? Tint { get => GetValue(TintProperty); set => SetValue(TintProperty, value); }
	/// <summary>
	/// Changing Tint redraws the control.
	/// </summary>
	static SvgSprite() => AffectsRender<SvgSprite>(TintProperty);
	/// <summary>
	/// With this constructor _sprite stays null, so Render draws nothing until SetAsset runs.
	/// </summary>
	public SvgSprite() { }
	public SvgSprite(string asset) { Width = Height = 24; SetAsset(asset); }
	protected void SetAsset(string asset) { Asset = asset; _sprite = Sprites.GetOrAdd(asset, Load); this.InvalidateVisual(); }
	private static Sprite Load(string asset) {
		// For example, asset "xbox_lb" reads resource "QualeZo.Glyphs.xbox_lb.svg".
		using var stream = typeof(SvgSprite).Assembly.GetManifestResourceStream("QualeZo.Glyphs." + asset + ".svg") ?? throw new InvalidOperationException("Missing embedded SVG: " + asset);
		XElement root;
		using (var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			root = XDocument.Load(reader).Root!;
		// Descendants skips the root element, so only its children are checked.
		if (root.Descendants().Any(e => e.Name.LocalName is not ("defs" or "g" or "path") || e.Attribute("transform") != null || e.Attribute("style") != null)) throw new InvalidDataException("Unsupported SVG: " + asset);
		var shapes = root.Descendants().Where(e => e.Name.LocalName == "path").Select(e => {
			var g = PathGeometry.Parse((string?)e.Attribute("d") ?? "");
			g.FillRule = (string?)e.Attribute("fill-rule") == "evenodd" ? FillRule.EvenOdd : FillRule.NonZero;
			// The fill comes from the path, then the root, then defaults to white; "currentColor"
			// also becomes white.
			var fill = (string?)e.Attribute("fill") ?? (string?)root.Attribute("fill") ?? "#FFFFFF";
			return new Shape(g, new SolidColorBrush(fill == "currentColor" ? Colors.White : Color.Parse(fill)));
		}).ToArray();
		if (shapes.Length == 0) throw new InvalidDataException("Empty SVG: " + asset);
		// Aggregate throws on an empty sequence, which the check above prevents.
		return new(shapes, shapes.Select(s => s.Geometry.Bounds).Aggregate((a, b) => a.Union(b)));
	}
	public override void Render(DrawingContext context) {
		var sprite = _sprite;
		if (sprite == null || Bounds.Width <= 0 || Bounds.Height <= 0) return;
		// For example, a 42x28 control with 64x64 bounds at the origin gives scale 0.4375, a 28x28
		// drawing, x offset 7 and y offset 0.
		double scale = System.Math.Min(Bounds.Width / sprite.Bounds.Width, Bounds.Height / sprite.Bounds.Height), x = (Bounds.Width - sprite.Bounds.Width * scale) / 2 - sprite.Bounds.X * scale, y = (Bounds.Height - sprite.Bounds.Height * scale) / 2 - sprite.Bounds.Y * scale;
		using var _ = context.PushTransform(new Matrix(scale, 0, 0, scale, x, y));
		foreach (var s in sprite.Shapes) context.DrawGeometry(Tint ?? s.Fill, null, s.Geometry);
	}
	private sealed record Sprite(Shape[] Shapes, Rect Bounds);
	private sealed record Shape(Geometry Geometry, IBrush Fill);
}
