/*
 * Cancellable power contracts: local lock, shutdown and restart, plus Cartridge steps that prepare
 * shutdown or power off the television and return a reply.
 */
namespace QualeZo.Windows;
public interface ILocalPowerActions{Task LockAsync(CancellationToken ct);Task ShutdownAsync(CancellationToken ct);Task RestartAsync(CancellationToken ct);}
public interface ICartridgePowerDisplay{Task<LorroVel.CartridgeReply> PrepareShutdownAsync(CancellationToken ct);Task<LorroVel.CartridgeReply> PowerOffTelevisionAsync(CancellationToken ct);}
