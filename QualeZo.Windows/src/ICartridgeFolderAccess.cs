/*
 * Contract for opening or connecting a folder given by its root path.
 */
using Avalonia.Controls;

namespace QualeZo.Windows;

public interface ICartridgeFolderAccess
{
    void Open(string root);
    void Connect(string root);
}
