namespace LorroVel;

/// <summary>One currently connected Windows display.</summary>
public sealed record ConnectedDisplay(string Id, string Name, int X, int Y,
    int Width, int Height, bool IsTelevision, bool IsPrimary, string DeviceName);
