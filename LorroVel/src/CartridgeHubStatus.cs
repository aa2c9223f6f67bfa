namespace LorroVel;

/// <summary>
/// State of the shared catalogue hub ("Cartridge Hub") for the settings page: whether the hub is
/// in use, the endpoint it talks to, and a user-facing note about the last exchange.
/// </summary>
public sealed record CartridgeHubStatus(bool Enabled, string? Endpoint, string? Message);
