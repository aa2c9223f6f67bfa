/*
 * Pairs the Commands and PlayerData endpoint strings for the cartridge pipes.
 */
namespace QualeZo.Windows;

public sealed record CartridgePipeEndpoints(string Commands, string PlayerData);
