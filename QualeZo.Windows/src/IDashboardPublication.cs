/*
 * Exposes the published dashboard layout, with a Changed event for subscribers.
 */
using QualeZo.Contracts;

namespace QualeZo.Windows;

public interface IDashboardPublication
{
    event Action? Changed;
    IReadOnlyList<DashboardLayoutEntry> PublishedLayout();
}
