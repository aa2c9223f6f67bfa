using System.Globalization;

namespace LorroVel;

/// <summary>
/// Pure keyboard state and editing rules so cursor movement and editing remain testable.
/// </summary>
public sealed class ConsoleKeyboard
{
    public ConsoleKeyboard(string initial = "", int maxLength = 256) { Text = initial; Cursor = initial.Length; MaxLength = maxLength; }

    /// <summary>Current text.</summary>
    public string Text { get; private set; }
    /// <summary>Caret index in UTF-16 code units, but always aligned to a text element.</summary>
    public int Cursor { get; private set; }
    /// <summary>Shift state.</summary>
    public bool Uppercase { get; set; }
    /// <summary>Whether the symbol page is shown.</summary>
    public bool Symbols { get; set; }
    /// <summary>Maximum player preference length.</summary>
    public int MaxLength { get; }

    public void Insert(string value)
    {
        // Control characters are stripped before the length check, so only visible input counts
        // toward MaxLength.
        value = new(value.Where(c => !char.IsControl(c)).ToArray());
        // Input that would exceed MaxLength is dropped entirely rather than truncated.
        if (Text.Length + value.Length > MaxLength) return;
        Text = Text.Insert(Cursor, value);
        Cursor += value.Length;
    }
    /// <summary>Moves by text element; combining letters never split.</summary>
    public void MoveCursor(int direction)
    {
        // Text.Length is appended so the caret can reach the end; for "ab" the stops are 0, 1 and
        // 2.
        var boundaries = StringInfo.ParseCombiningCharacters(Text).Append(Text.Length).ToArray();
        Cursor = direction < 0
            ? boundaries.LastOrDefault(index => index < Cursor)
            : boundaries.FirstOrDefault(index => index > Cursor, Text.Length);
    }
    /// <summary>
    /// Removes the whole text element before the caret, so a letter and its combining mark go
    /// together.
    /// </summary>
    public void Backspace() { var end = Cursor; MoveCursor(-1); Text = Text.Remove(Cursor, end - Cursor); }
    /// <summary>
    /// The caret is restored because deleting forward never moves it.
    /// </summary>
    public void Delete() { var start = Cursor; MoveCursor(1); Text = Text.Remove(start, Cursor - start); Cursor = start; }
}
