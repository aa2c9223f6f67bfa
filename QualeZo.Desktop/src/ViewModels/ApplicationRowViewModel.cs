using Avalonia.Media.Imaging;
using System;
using System.IO;

namespace QualeZo.Desktop.ViewModels;

/// <summary>
/// One row in an application list: resolved application metadata plus a display-ready icon.
/// </summary>
public sealed class ApplicationRowViewModel
{
    public ApplicationRowViewModel(DesktopTargetChoice choice)
    {
        Name = choice.Name;
        Publisher = choice.Secondary ?? "Ukendt udgiver";
        Version = choice.Version;
        ExecutablePath = choice.ExecutablePath;
        if (choice.IconPng is null)
        {
            return;
        }

        // Bad base64 throws FormatException, and unreadable image data is expected to surface as
        // ArgumentException; only those are caught.
        try
        {
            using var stream = new MemoryStream(Convert.FromBase64String(choice.IconPng));
            Icon = new Bitmap(stream);
        }
        catch (Exception error) when (error is FormatException or ArgumentException)
        {
            // The icon is display garnish; a corrupt PNG just leaves the row without an icon.
            Icon = null;
        }
    }

    public string Name { get; }

    public string Publisher { get; }

    public string? Version { get; }

    public string? ExecutablePath { get; }

    public Bitmap? Icon { get; }

    public bool HasIcon => Icon is not null;

    /// <summary>
    /// With publisher "Ukendt udgiver" and version 2.1 this gives "Ukendt udgiver · 2.1"; with no
    /// version, only the publisher.
    /// </summary>
    public string Detail => Version is null ? Publisher : $"{Publisher} · {Version}";
}
