namespace LorroVel;

/// <summary>Gamepad/keyboard grid with Danish letters and a separate symbol page.</summary>
public static class ConsoleKeyboardLayout
{
    /// <summary>
    /// Rows differ in length: the digit row has 10 keys and the letter rows 11.
    /// </summary>
    public static string[] Letters => ["1234567890", "qwertyuiopå", "asdfghjklæø", "zxcvbnm,.?!"];
    public static string[] Symbols =>
    [
        "1234567890",
        "@#$%&*()[]",
        "!?+−=/:;_\\",
        "\"'€£<>.,~^"
    ];
}
