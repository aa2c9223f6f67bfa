namespace LorroVel.Sofa;

/// <summary>
/// What one on-screen keyboard press produces: a character to type, a virtual key to tap, or a
/// request to close. A struct, so the default value means "type nothing".
/// </summary>
internal readonly record struct KeyboardOutput(char? Character, ushort? VirtualKey, bool Close);
