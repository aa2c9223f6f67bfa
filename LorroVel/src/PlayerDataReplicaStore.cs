/*
 * Declares two immutable records with format versions: one ties a cartridge runtime to an import,
 * library and activation, the other describes a restore activation with its setup state.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace LorroVel;

public sealed record CartridgeRuntimeLocation(
    int FormatVersion,
    string ImportId,
    string LibraryId,
    string ActivationId);

internal sealed record RestoreActivationIntent(
    int FormatVersion,
    string Id,
    string ImportId,
    string LibraryId,
    string Root,
    string ParentIdentity,
    string InventoryHash,
    string State,
    string BeforeSetupHash,
    CartridgeSetupState Setup);
