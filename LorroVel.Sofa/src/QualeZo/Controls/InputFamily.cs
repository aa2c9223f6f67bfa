/*
 * Kinds of controller or keyboard input a player can use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace QualeZo.Controls
{
    internal enum InputFamily
    {
        Keyboard,
        Xbox,
        PlayStation
    }
}
