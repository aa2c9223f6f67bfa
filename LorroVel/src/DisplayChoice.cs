namespace LorroVel;

/// <summary>
/// One physical output, contract-shaped for the carousel. The dropdown list
/// always carries real choices — the card only falls back to its default
/// placeholder when this list is genuinely empty.
/// </summary>
/// <param name="IsPrimary">True on the ONE display the overlay actually
/// renders onto (its monitor pin) — what the card's center screen animates
/// instead of a hardcoded inset. Exactly one choice should carry it; every
/// other choice's carousel entrance plays from the screen's true center.
/// </param>
public sealed record DisplayChoice(string Id, string Name, int Width, int Height,
    bool IsConnected, bool IsTelevision, bool IsPrimary = false);
