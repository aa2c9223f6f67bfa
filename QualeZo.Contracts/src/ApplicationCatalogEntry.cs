using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace QualeZo.Contracts;

/// <summary>
/// One dashboard application's device action: the target type, target id,
/// action and source, plus an optional television preparation step that is
/// left out of JSON when it is null.
/// </summary>
public sealed record ApplicationDeviceAction(
    ApplicationTargetType TargetType,
    string TargetId,
    ApplicationTargetAction Action,
    string? Source,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    CartridgeTelevisionPreparation? TelevisionPreparation = null);

/// <summary>
/// Television preparation step for a device action: the entity to prepare and the source to select.
/// It is left out of the parent action's JSON when null, so readers must treat a missing field as
/// no preparation.
/// </summary>
public sealed record CartridgeTelevisionPreparation(string EntityId, string Source);

/// <summary>
/// One entry in the application catalog: an id, a display name and the
/// device actions the application exposes.
/// </summary>
public sealed record ApplicationCatalogEntry(
    string Id,
    string Name,
    IReadOnlyList<ApplicationDeviceAction> Actions);
