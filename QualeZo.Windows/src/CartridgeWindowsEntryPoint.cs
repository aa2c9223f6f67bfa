/*
 * Implements the application entry point for the base package that the host calls with a verified
 * context. Run prepares the binding and checks required modules, then confirms the preview flag
 * and the Windows platform before binding. After binding it either runs composition verification
 * or hands control to Program.Main and returns its exit code.
 */
using System.Reflection;
using LorroVel;
using LorroVel.ModuleContracts;

namespace QualeZo.Windows;

/// <summary>
/// Windows-projektets binding til basismodulets signerede startindgang.
/// Kernen ved ikke noget om Avalonia; denne indgang tilsluttes først efter modulets manifest er verificeret.
/// </summary>
public sealed class CartridgeWindowsEntryPoint : ICartridgeApplicationEntryPoint
{
    public int ApiVersion => 1;
    public string PackageId => "cartridge.base";
    public string Version => typeof(CartridgeWindowsEntryPoint).Assembly.GetName().Version!.ToString(
        RalnodorInstallation.Current.IsAlpha ? 4 : 3);

    public int Run(ICartridgeApplicationContext context, string[] arguments)
    {
        CartridgeApplicationBinding.Prepare(context, CartridgeModuleProcess.Host, Version);
        CartridgeApplicationBinding.RequireImplementedModules(context);

        // The preview flag may appear anywhere and in any case, but it must agree with
        // context.Preview; a mismatch throws before Bind runs.
        var preview = arguments.Contains("--cartridge-preview", StringComparer.OrdinalIgnoreCase);
        if (context.Preview != preview)
            throw new InvalidDataException("Previewvalget passer ikke til den verificerede opstart.");
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Carl's Cartridge kræver Windows.");

        CartridgeApplicationBinding.Bind(context, CartridgeModuleProcess.Host, Version);
        // Verification mode runs only when the arguments are exactly these two strings in this
        // order; any other argument list starts the normal application.
        if (arguments.SequenceEqual(["--cartridge-preview", "--verify-modules"]))
            return CartridgeCompositionVerification.Run(context);
        // Resetting to 0 first makes the returned code reflect only what Program.Main sets.
        Environment.ExitCode = 0;
        Program.Main(arguments);
        return Environment.ExitCode;
    }
}
