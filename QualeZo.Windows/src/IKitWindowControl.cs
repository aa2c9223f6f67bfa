/*
 * Shows or hides the Kit window and returns a status string.
 */
using LorroVel;

namespace QualeZo.Windows;

public interface IKitWindowControl
{
    Task<string> SetVisibleAsync(bool visible);
}
