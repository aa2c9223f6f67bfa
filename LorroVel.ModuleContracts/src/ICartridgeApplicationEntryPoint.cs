/*
 * Contract a package implements to run as an application, returning an int.
 */
namespace LorroVel.ModuleContracts;

public interface ICartridgeApplicationEntryPoint
{
    int ApiVersion { get; }

    string PackageId { get; }

    string Version { get; }

    int Run(ICartridgeApplicationContext context, string[] arguments);
}
