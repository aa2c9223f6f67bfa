/*
 * Defines the message contract that both ends share. Each enum is written to JSON as the
 * snake_case string in its attributes, not as a number. Topic paths are constant strings built on
 * a root prefix. Two protocol generations sit side by side, each with its own version and root.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QualeZo.Contracts;

/// <summary>
/// The converter is declared on the type itself, so these string names apply without any serializer
/// options setup. Changing an attribute string changes the wire value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AvailabilityState>))]
public enum AvailabilityState
{
    [JsonStringEnumMemberName("online")]
    Online,
    [JsonStringEnumMemberName("offline")]
    Offline,
}

[JsonConverter(typeof(JsonStringEnumConverter<AgentAction>))]
public enum AgentAction
{
    [JsonStringEnumMemberName("start_continue")]
    StartContinue,
    [JsonStringEnumMemberName("open_codex")]
    OpenCodex,
    [JsonStringEnumMemberName("sleep")]
    Sleep,
    [JsonStringEnumMemberName("open_application")]
    OpenApplication,
    [JsonStringEnumMemberName("wake_target")]
    WakeTarget,
    [JsonStringEnumMemberName("media_power_on")]
    MediaPowerOn,
    [JsonStringEnumMemberName("media_power_off")]
    MediaPowerOff,
}

public static class Protocol
{
    public const int Version = 1;

    public const string DeviceId = "am5gamingpc";
    /// <summary>
    /// The last segment repeats DeviceId literally, so changing one does not update the other.
    /// </summary>
    public const string Root = "homelab/steammachine/am5gamingpc";
    /// <summary>
    /// Interpolation is allowed in a const because every part is const. This yields
    /// "homelab/steammachine/am5gamingpc/command".
    /// </summary>
    public const string CommandTopic = $"{Root}/command";
    public const string AvailabilityTopic = $"{Root}/availability";
    public const string StatusTopic = $"{Root}/status";
    public const string ResultTopic = $"{Root}/result";
}

[JsonConverter(typeof(JsonStringEnumConverter<ApplicationTargetType>))]
public enum ApplicationTargetType
{
    [JsonStringEnumMemberName("computer")]
    Computer,
    [JsonStringEnumMemberName("media_player")]
    MediaPlayer,
    [JsonStringEnumMemberName("application")]
    Application,
    [JsonStringEnumMemberName("cartridge")]
    Cartridge,
    [JsonStringEnumMemberName("kit")]
    Kit,
}

[JsonConverter(typeof(JsonStringEnumConverter<ApplicationTargetAction>))]
public enum ApplicationTargetAction
{
    [JsonStringEnumMemberName("power_on")]
    PowerOn,
    [JsonStringEnumMemberName("power_off")]
    PowerOff,
    [JsonStringEnumMemberName("sleep")]
    Sleep,
    [JsonStringEnumMemberName("open")]
    Open,
    [JsonStringEnumMemberName("close")]
    Close,
}

public static class ApplicationProtocol
{
    public const int Version = 4;

    /// <summary>
    /// Extends Protocol.Root with "/v2", but the path is typed out literally rather than built from
    /// Protocol.Root.
    /// </summary>
    public const string Root = "homelab/steammachine/am5gamingpc/v2";
    public const string CommandTopic = $"{Root}/application/command";
    public const string StatusTopic = $"{Root}/application/status";
    public const string ResultTopic = $"{Root}/application/result";
    public const string CatalogTopic = $"{Root}/application/catalog";
    /// <summary>
    /// Sits outside the application segment, at ".../v2/environment/catalog".
    /// </summary>
    public const string EnvironmentCatalogTopic = $"{Root}/environment/catalog";
    public const string CartridgeTelevisionRequestTopic = $"{Root}/cartridge/television/request";
}
