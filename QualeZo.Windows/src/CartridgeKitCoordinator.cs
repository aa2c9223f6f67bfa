/*
 * Lists dashboard buttons for Cartridge with an effective hidden flag, which is set when the
 * button itself is hidden or its section is. Sections are matched to groups by name, ignoring
 * case. Toggle checks the id and refuses buttons in hidden sections. It then saves the whole
 * layout with one button's own flag flipped and returns the fresh list.
 */
using LorroVel;
using QualeZo.Contracts;
using QualeZo.Desktop;

namespace QualeZo.Windows;

public sealed class CartridgeKitCoordinator(DashboardLayoutStore dashboard)
{
    public CartridgeReply List()
    {
        var hiddenSections = dashboard.Sections()
            .Where(section => section.Hidden)
            .Select(section => section.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var buttons = dashboard.Buttons()
            .Select(button => new KitButtonChoice(
                button.Id,
                button.Name,
                button.Hidden || hiddenSections.Contains(button.Group)))
            .ToArray();
        return new CartridgeReply(true, "kit_buttons", KitButtons: buttons);
    }

    public async Task<CartridgeReply> ToggleAsync(string buttonId, CancellationToken ct)
    {
        // Only ids of at most 180 characters that start with steam_machine_ can be toggled; other
        // buttons are listed but never changed here.
        if (buttonId is null || buttonId.Length > 180 || !buttonId.StartsWith("steam_machine_", StringComparison.Ordinal))
            return new CartridgeReply(false, "invalid_button_id");
        var buttons = dashboard.Buttons();
        var button = buttons.FirstOrDefault(item => item.Id == buttonId);
        if (button is null) return new CartridgeReply(false, "button_not_found");
        var sections = dashboard.Sections();
        if (sections.Any(section => section.Hidden && section.Name.Equals(button.Group, StringComparison.OrdinalIgnoreCase)))
            return new CartridgeReply(false, "section_hidden");
        // Every entry is copied unchanged except the matching one, whose Hidden flag is inverted.
        var update = buttons.Select(item => new DesktopDashboardLayoutEntry(
            item.Id,
            item.Group,
            item.Width,
            item.Icon,
            item.Id == buttonId ? !item.Hidden : item.Hidden)).ToArray();
        await dashboard.SaveAsync(update, sections, ct);
        return List();
    }
}
