/*
 * Turns incoming UTF-8 JSON protocol messages into typed objects and rejects any that break the
 * protocol's rules, reporting each failure as a ProtocolException whose Code is a short
 * machine-readable string. Every parser first deserializes with the shared ProtocolJson.Options,
 * so malformed JSON and unknown properties become invalid_json. It then checks the protocol
 * version, ids, time windows and size limits in a fixed order, so the first broken rule decides
 * the code. Time checks compare against a now value passed in by the caller rather than reading
 * the clock. The catalog parsers share the id, source and workflow validators, and Serialize
 * writes outgoing messages with the same options.
 */
namespace QualeZo.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public static class ProtocolJson
    {
        /// <summary>
        /// Property names are camelCase and matched case-sensitively, so "RequestId" does not bind
        /// to requestId. Disallowing unmapped members makes the serializer throw a JsonException on
        /// any extra property, which the parsers report as invalid_json.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = false
        };
    }

    /// <summary>
    /// The code doubles as the exception message, so logging Message shows the same string callers
    /// match on through Code.
    /// </summary>
    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string code, Exception? inner = null) : base(code, inner) => Code = code;
        public string Code { get; }
    }

    public static class MessageValidator
    {
        /// <summary>
        /// The issue time must fall within two minutes either side of now. With now at 12:00, 11:57
        /// or 12:03 is refused and 11:58 is accepted. Media targets must be media_player entities,
        /// and a source may only be named when PowerOn is true.
        /// </summary>
        public static CartridgeTelevisionRequest ParseCartridgeTelevisionRequest(ReadOnlySpan<byte> utf8, DateTimeOffset now)
        {
            var request = Deserialize<CartridgeTelevisionRequest>(utf8);
            if (request.ProtocolVersion != ApplicationProtocol.Version) throw new ProtocolException("unsupported_version");
            if (request.RequestId == Guid.Empty) throw new ProtocolException("invalid_cartridge_request");
            if (request.IssuedAtUtc < now.AddMinutes(-2) || request.IssuedAtUtc > now.AddMinutes(2)) throw new ProtocolException("invalid_cartridge_request");
            ValidateTargetId(request.EntityId);
            if (!request.EntityId.StartsWith("media_player.", StringComparison.Ordinal)) throw new ProtocolException("invalid_media_target");
            ValidateOptionalSource(request.Source);
            if (!request.PowerOn && request.Source is not null) throw new ProtocolException("source_requires_power_on");
            return request;
        }

        public static AgentCommand ParseCommand(ReadOnlySpan<byte> utf8, DateTimeOffset now)
        {
            AgentCommand command;
            // The Deserialize helper's steps are repeated inline here: a JSON null body and any
            // JsonException both become invalid_json.
            try { command = JsonSerializer.Deserialize<AgentCommand>(utf8, ProtocolJson.Options) ?? throw new ProtocolException("invalid_json"); }
            catch (ProtocolException) { throw; }
            catch (JsonException ex) { throw new ProtocolException("invalid_json", ex); }
            // This compares against Protocol.Version, a different constant from
            // ApplicationProtocol.Version, which the other parsers use.
            if (command.ProtocolVersion != Protocol.Version) throw new ProtocolException("unsupported_version");
            if (command.CommandId == Guid.Empty) throw new ProtocolException("invalid_command_id");
            // Only the three actions the agent handler carries out are accepted (open the
            // cartridge, open Codex, sleep), so enum values outside that set, including numeric
            // ones the serializer may let through, end up here.
            if (command.Action is not (AgentAction.StartContinue or AgentAction.OpenCodex or AgentAction.Sleep)) throw new ProtocolException("unsupported_action");
            // The order decides which code is reported. Expiry must follow issue, issue may run at
            // most two minutes ahead of now, expiry must still be ahead of now, and the lifetime
            // is capped at 15 minutes. Issued at 12:00 and expiring at 12:20 gives 20 minutes, so
            // expiry_too_long.
            if (command.ExpiresAtUtc <= command.IssuedAtUtc) throw new ProtocolException("invalid_expiry");
            if (command.IssuedAtUtc > now.AddMinutes(2)) throw new ProtocolException("issued_in_future");
            if (command.ExpiresAtUtc <= now) throw new ProtocolException("expired");
            if (command.ExpiresAtUtc - command.IssuedAtUtc > TimeSpan.FromMinutes(15)) throw new ProtocolException("expiry_too_long");
            return command;
        }

        /// <summary>
        /// The action must be the exact literal string. The step id only has to pass the target-id
        /// character rules; it is not looked up in any catalog here. The time rules are the same as
        /// in ParseCommand, applied through ValidateTimes.
        /// </summary>
        public static ApplicationCommand ParseApplicationCommand(ReadOnlySpan<byte> utf8, DateTimeOffset now)
        {
            var command = Deserialize<ApplicationCommand>(utf8);
            if (command.ProtocolVersion != ApplicationProtocol.Version) throw new ProtocolException("unsupported_version");
            if (command.CommandId == Guid.Empty) throw new ProtocolException("invalid_command_id");
            if (command.Action != "execute_application_action") throw new ProtocolException("unsupported_action");
            ValidateApplicationId(command.ApplicationId);
            ValidateTargetId(command.StepId);
            ValidateTimes(command.IssuedAtUtc, command.ExpiresAtUtc, now);
            return command;
        }

        /// <summary>
        /// The revision must be 1 to 64 characters and not blank. Each application is checked for
        /// id, then name, then uniqueness, then workflow. Ids are compared ordinally, so "App" and
        /// "app" count as different applications.
        /// </summary>
        public static ApplicationCatalog ParseApplicationCatalog(ReadOnlySpan<byte> utf8)
        {
            var catalog = Deserialize<ApplicationCatalog>(utf8);
            if (catalog.ProtocolVersion != ApplicationProtocol.Version) throw new ProtocolException("unsupported_version");
            if (string.IsNullOrWhiteSpace(catalog.Revision) || catalog.Revision.Length > 64) throw new ProtocolException("invalid_revision");
            if (catalog.Applications.Count > 100) throw new ProtocolException("catalog_too_large");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var application in catalog.Applications)
            {
                ValidateApplicationId(application.Id);
                if (string.IsNullOrWhiteSpace(application.Name) || application.Name.Length > 80) throw new ProtocolException("invalid_application_name");
                if (!ids.Add(application.Id)) throw new ProtocolException("duplicate_application_id");
                ValidateApplicationWorkflow(application);
            }
            // Layout is optional; when it is null, none of the layout checks run.
            if (catalog.Layout is { } layout)
            {
                if (layout.Count > 600) throw new ProtocolException("layout_too_large");
                var layoutIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in layout)
                {
                    // A layout id must carry the fixed prefix, be unique within the layout and be
                    // at most 120 characters. Layout ids are not matched against application ids.
                    if (string.IsNullOrWhiteSpace(entry.Id) || entry.Id.Length > 120 || !entry.Id.StartsWith("steam_machine_", StringComparison.Ordinal) || !layoutIds.Add(entry.Id)) throw new ProtocolException("invalid_layout_id");
                    if (string.IsNullOrWhiteSpace(entry.Group) || entry.Group.Length > 60 || entry.Group.Any(char.IsControl)) throw new ProtocolException("invalid_layout_group");
                    if (entry.Width is not ("small" or "half" or "full")) throw new ProtocolException("invalid_layout_width");
                    // Because && binds tighter than ||, an icon passes when it is exactly "exe",
                    // or when it is an "mdi:" name of at most 80 characters with no control
                    // characters. A null icon always fails.
                    if (entry.Icon is null || entry.Icon != "exe" && (entry.Icon.Length > 80 || !entry.Icon.StartsWith("mdi:", StringComparison.Ordinal) || entry.Icon.Any(char.IsControl))) throw new ProtocolException("invalid_layout_icon");
                    // A PNG payload is allowed only alongside the "exe" icon. The 44,000-character
                    // length check runs before decoding, which keeps the input within the decode
                    // buffer.
                    if (entry.IconPng is { } iconPng && (entry.Icon != "exe" || iconPng.Length > 44_000 || !IsValidPngBase64(iconPng))) throw new ProtocolException("invalid_layout_icon_png");
                }
            }
            return catalog;
        }

        /// <summary>
        /// 44,000 Base64 characters decode to at most 44,000 / 4 × 3 = 33,000 bytes, so the stack
        /// buffer holds any string that passes the caller's length check. Malformed Base64 makes
        /// TryFromBase64String return false. The first eight decoded bytes must equal a fixed
        /// eight-byte sequence.
        /// </summary>
        private static bool IsValidPngBase64(string value)
        {
            Span<byte> decoded = stackalloc byte[33_000];
            return Convert.TryFromBase64String(value, decoded, out var bytes) && bytes >= 8 && decoded[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        }

        /// <summary>
        /// Wake targets and media targets share one id set, so a wake target and a media target may
        /// not use the same id. Each list is capped at 100 entries.
        /// </summary>
        public static HomeAssistantEnvironmentCatalog ParseEnvironmentCatalog(ReadOnlySpan<byte> utf8)
        {
            var catalog = Deserialize<HomeAssistantEnvironmentCatalog>(utf8);
            if (catalog.ProtocolVersion != ApplicationProtocol.Version) throw new ProtocolException("unsupported_version");
            if (string.IsNullOrWhiteSpace(catalog.Revision) || catalog.Revision.Length > 64) throw new ProtocolException("invalid_revision");
            if (catalog.WakeTargets.Count > 100 || catalog.MediaTargets.Count > 100) throw new ProtocolException("catalog_too_large");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in catalog.WakeTargets)
            {
                ValidateTarget(target.Id, target.Name, target.EntityId);
                if (target.Domain is not ("button" or "switch")) throw new ProtocolException("invalid_wake_domain");
                // The entity id must begin with the domain followed by a dot: domain "switch"
                // accepts "switch.pc_power" and refuses "button.pc_power".
                if (!target.EntityId.StartsWith(target.Domain + ".", StringComparison.Ordinal)) throw new ProtocolException("wake_domain_mismatch");
                if (!ids.Add(target.Id)) throw new ProtocolException("duplicate_target_id");
            }
            foreach (var target in catalog.MediaTargets)
            {
                ValidateTarget(target.Id, target.Name, target.EntityId);
                if (!target.EntityId.StartsWith("media_player.", StringComparison.Ordinal)) throw new ProtocolException("invalid_media_target");
                if (!ids.Add(target.Id)) throw new ProtocolException("duplicate_target_id");
                // Duplicate sources are found by comparing the distinct count with the full count.
                // ["HDMI 1", "HDMI 1"] gives 1 against 2, so invalid_sources.
                if (target.Sources.Count > 100 || target.Sources.Distinct(StringComparer.Ordinal).Count() != target.Sources.Count) throw new ProtocolException("invalid_sources");
                foreach (var source in target.Sources) ValidateOptionalSource(source);
            }
            return catalog;
        }

        public static void ValidateApplicationId(string id)
        {
            // An id must be 1 to 40 ASCII letters, digits, hyphens or underscores. "my-app_2"
            // passes, while "my app" fails on the space.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 40 || id.Any(static c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))) throw new ProtocolException("invalid_application_id");
        }

        /// <summary>
        /// A null id is accepted as absent. Any non-null value, including an empty string, must
        /// pass the full target-id rules.
        /// </summary>
        public static void ValidateOptionalTargetId(string? id)
        {
            if (id is null) return;
            ValidateTargetId(id);
        }

        public static void ValidateTargetId(string id)
        {
            // Target ids also allow dots and run up to 120 characters, so entity ids such as
            // "media_player.living_room" pass.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 120 || id.Any(static c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_'))) throw new ProtocolException("invalid_target_id");
        }

        /// <summary>
        /// Only cartridge, kit and application steps enter the duplicate set, so computer and media
        /// steps may repeat a target. Sleep is accepted only in the Computer case, so the sleep
        /// counters only ever see computer steps.
        /// </summary>
        public static void ValidateApplicationWorkflow(ApplicationCatalogEntry application)
        {
            if (application.Actions is null) throw new ProtocolException("invalid_application_actions");
            if (application.Actions.Count == 0) throw new ProtocolException("empty_application_workflow");
            if (application.Actions.Count > 20) throw new ProtocolException("too_many_application_actions");
            var steps = new HashSet<string>(StringComparer.Ordinal);
            var sleeps = 0;
            var localOpens = 0;
            for (var index = 0; index < application.Actions.Count; index += 1)
            {
                var action = application.Actions[index];
                ValidateTargetId(action.TargetId);
                // This check runs before the target-type switch. A step with television
                // preparation and an unknown target type therefore reports
                // television_preparation_requires_cartridge_open.
                if (action.TelevisionPreparation is { } television)
                {
                    // Television preparation is only accepted on a cartridge open step.
                    if (action.TargetType != ApplicationTargetType.Cartridge || action.Action != ApplicationTargetAction.Open) throw new ProtocolException("television_preparation_requires_cartridge_open");
                    ValidateTargetId(television.EntityId);
                    if (!television.EntityId.StartsWith("media_player.", StringComparison.Ordinal)) throw new ProtocolException("invalid_media_target");
                    ValidateOptionalSource(television.Source);
                }
                switch (action.TargetType)
                {
                    case ApplicationTargetType.Computer:
                        if (action.Action is not (ApplicationTargetAction.PowerOn or ApplicationTargetAction.Sleep)) throw new ProtocolException("invalid_computer_action");
                        if (action.Source is not null) throw new ProtocolException("computer_source_not_allowed");
                        break;
                    case ApplicationTargetType.MediaPlayer:
                        if (action.Action is not (ApplicationTargetAction.PowerOn or ApplicationTargetAction.PowerOff)) throw new ProtocolException("invalid_media_action");
                        ValidateOptionalSource(action.Source);
                        // A source may accompany PowerOn only, so a PowerOff step that names a
                        // source is refused.
                        if (action.Action is not ApplicationTargetAction.PowerOn && action.Source is not null) throw new ProtocolException("source_requires_power_on");
                        break;
                    case ApplicationTargetType.Cartridge or ApplicationTargetType.Kit or ApplicationTargetType.Application:
                        // A cartridge step must target the literal id "cartridge", and a kit step
                        // the literal id "kit"; for all three only Open and Close are accepted.
                        if (action.TargetType == ApplicationTargetType.Cartridge && (action.TargetId != "cartridge" || action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close))) throw new ProtocolException("invalid_cartridge_action");
                        if (action.TargetType == ApplicationTargetType.Kit && (action.TargetId != "kit" || action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close))) throw new ProtocolException("invalid_kit_action");
                        if (action.TargetType == ApplicationTargetType.Application && action.Action is not (ApplicationTargetAction.Open or ApplicationTargetAction.Close)) throw new ProtocolException("invalid_local_application_action");
                        if (action.Source is not null) throw new ProtocolException("application_source_not_allowed");
                        // Steps are keyed by target id alone, so opening and later closing
                        // "cartridge" in one workflow fails as duplicate_application_step.
                        if (!steps.Add(action.TargetId)) throw new ProtocolException("duplicate_application_step");
                        if (action.Action == ApplicationTargetAction.Open) localOpens += 1;
                        break;
                    default:
                        throw new ProtocolException("invalid_application_target_type");
                }
                // The sleep step must be the final action, so no later step can run after it.
                if (action.Action == ApplicationTargetAction.Sleep)
                {
                    sleeps += 1;
                    if (index != application.Actions.Count - 1) throw new ProtocolException("sleep_must_be_last");
                }
            }
            if (sleeps > 1) throw new ProtocolException("multiple_sleep_actions");
            // A workflow that ends in sleep may not open any cartridge, kit or local application
            // earlier in the same list.
            if (sleeps > 0 && localOpens > 0) throw new ProtocolException("sleep_cannot_open_application");
        }

        private static void ValidateTarget(string id, string name, string entityId)
        {
            // Id and entityId are required, so a missing one is refused before the callers'
            // StartsWith calls operate on entityId.
            ValidateTargetId(id);
            ValidateTargetId(entityId);
            // The display name must be non-blank and at most 120 characters, the same limit as
            // target ids.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 120) throw new ProtocolException("invalid_target_name");
        }

        private static void ValidateOptionalSource(string? source)
        {
            if (source is null) return;
            // A present source must be non-blank, at most 120 characters and free of control
            // characters, such as "HDMI 1".
            if (string.IsNullOrWhiteSpace(source) || source.Length > 120 || source.Any(char.IsControl)) throw new ProtocolException("invalid_source");
        }


        /// <summary>
        /// A body of literal JSON null deserializes to null and is reported as invalid_json. A
        /// JsonException is wrapped with the original kept as the inner exception.
        /// ProtocolException passes through unchanged, and other exception types are not caught
        /// here.
        /// </summary>
        private static T Deserialize<T>(ReadOnlySpan<byte> utf8)
        {
            try { return JsonSerializer.Deserialize<T>(utf8, ProtocolJson.Options) ?? throw new ProtocolException("invalid_json"); }
            catch (ProtocolException) { throw; }
            catch (JsonException ex) { throw new ProtocolException("invalid_json", ex); }
        }

        /// <summary>
        /// These are the same four rules, in the same order, that ParseCommand applies inline, so
        /// both command kinds report identical codes for identical times.
        /// </summary>
        private static void ValidateTimes(DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, DateTimeOffset now)
        {
            if (expiresAtUtc <= issuedAtUtc) throw new ProtocolException("invalid_expiry");
            if (issuedAtUtc > now.AddMinutes(2)) throw new ProtocolException("issued_in_future");
            if (expiresAtUtc <= now) throw new ProtocolException("expired");
            if (expiresAtUtc - issuedAtUtc > TimeSpan.FromMinutes(15)) throw new ProtocolException("expiry_too_long");
        }

        /// <summary>
        /// Outgoing messages use the same options as parsing, so property names are written in
        /// camelCase.
        /// </summary>
        public static byte[] Serialize<T>(T message) => JsonSerializer.SerializeToUtf8Bytes(message, ProtocolJson.Options);
    }

    /// <summary>
    /// Status and result messages carry identical fields. When written through Serialize, they
    /// differ only by record type, not by JSON shape.
    /// </summary>
    public sealed record ApplicationStatus(int ProtocolVersion, Guid CommandId, string Phase, DateTimeOffset ObservedAtUtc, string DetailCode, string AgentVersion, Guid BootId);
    public sealed record ApplicationResult(int ProtocolVersion, Guid CommandId, string Phase, DateTimeOffset ObservedAtUtc, string DetailCode, string AgentVersion, Guid BootId);
}
