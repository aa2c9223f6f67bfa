/*
 * Names the input family in use (keyboard, Xbox or PlayStation) with fixed numeric values.
 */
namespace QualeZo.Controls;

public enum InputFamily
{
    Keyboard = 0,
    Xbox = 1,
    PlayStation = 2,
}
