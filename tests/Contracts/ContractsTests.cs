/*
 * Tests MessageValidator against JSON text built in the tests themselves. A fixed clock and small
 * builders produce agent commands, application commands, environment catalogs and workflows, and
 * Refusal turns each expected failure into its error code so it can be compared. One test
 * round-trips a catalog and a command through Serialize and the parsers to pin down the wire
 * shape. The others feed in valid and broken messages and check the exact code each one is refused
 * with.
 */
using System.Text;
using QualeZo.Contracts;

namespace Kit.Tests.Contracts;

public sealed class ContractsTests
{
    /// <summary>
    /// A fixed instant keeps every timestamp deterministic. Both the builders and the parse calls
    /// use it as the receiver's clock unless a test shifts it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static byte[] Utf8(string json) => Encoding.UTF8.GetBytes(json);

    /// <summary>
    /// The action is spliced in raw, so callers pass a complete JSON token: a quoted enum name such
    /// as "\"sleep\"" or a bare number such as 3. The command is issued at Now and expires
    /// lifetimeMinutes later.
    /// </summary>
    private static string Command(string action, int version = 1, int lifetimeMinutes = 5) =>
        $$"""{"protocolVersion":{{version}},"commandId":"{{Guid.NewGuid()}}","action":{{action}},"issuedAtUtc":"{{Now:O}}","expiresAtUtc":"{{Now.AddMinutes(lifetimeMinutes):O}}"}""";

    /// <summary>
    /// Fails the test if no ProtocolException is thrown; otherwise it returns the refusal code for
    /// an exact comparison.
    /// </summary>
    private static string Refusal(Action parse) => Assert.Throws<ProtocolException>(parse).Code;

    private static ApplicationDeviceAction Step(ApplicationTargetType type, string id, ApplicationTargetAction action,
        string? source, CartridgeTelevisionPreparation? television = null) => new(type, id, action, source, television);

    /// <summary>
    /// The id and name only satisfy the entry's constructor, because ValidateApplicationWorkflow
    /// reads just the Actions list.
    /// </summary>
    private static ApplicationCatalogEntry Workflow(params ApplicationDeviceAction[] actions) => new("movie", "Film", actions);

    // The records travel as strict camelCase JSON with snake_case enum names and come back equal;
    // derived and null optional members stay off the wire, unknown or miscased properties are refused.
    [Fact]
    public void Wire_schema_round_trips_and_refuses_unknown_properties()
    {
        // Version 4 is the application protocol version the catalog parser demands. Only the
        // cartridge step carries a television preparation; the other two leave it null.
        var catalog = new ApplicationCatalog(4, "r1", Now,
        [
            new ApplicationCatalogEntry("movie", "Film",
            [
                new ApplicationDeviceAction(ApplicationTargetType.MediaPlayer, "media_player.tv", ApplicationTargetAction.PowerOn, "HDMI 1"),
                new ApplicationDeviceAction(ApplicationTargetType.Cartridge, "cartridge", ApplicationTargetAction.Open, null,
                    new CartridgeTelevisionPreparation("media_player.tv", "HDMI 2")),
                new ApplicationDeviceAction(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Close, null),
            ]),
        ], [new DashboardLayoutEntry("steam_machine_movie", "Stue", "half", "mdi:movie", false)], CartridgeOpensOnTelevision: false);

        var json = Encoding.UTF8.GetString(MessageValidator.Serialize(catalog));
        Assert.Contains("\"targetType\":\"media_player\"", json);
        Assert.Contains("\"action\":\"power_on\"", json);
        Assert.Contains("\"televisionPreparation\":{\"entityId\":\"media_player.tv\"", json);
        Assert.DoesNotContain("prepareCartridgeTelevision", json);
        // Splitting on the name gives one more piece than there are occurrences. One occurrence
        // means the two steps with a null preparation wrote nothing for it.
        Assert.Equal(1, json.Split("televisionPreparation").Length - 1);

        // Parsing the serializer's own output shows that what Serialize writes also passes the
        // strict options and every catalog rule.
        var back = MessageValidator.ParseApplicationCatalog(Utf8(json));
        Assert.Equal(catalog.Applications[0].Actions, back.Applications[0].Actions);
        Assert.Equal(catalog.Layout, back.Layout);
        Assert.False(back.PrepareCartridgeTelevision);

        var command = new AgentCommand(1, Guid.NewGuid(), AgentAction.StartContinue, Now, Now.AddMinutes(1));
        var wire = Encoding.UTF8.GetString(MessageValidator.Serialize(command));
        Assert.Contains("\"action\":\"start_continue\"", wire);
        Assert.Equal(command, MessageValidator.ParseCommand(Utf8(wire), Now));

        // The flat command object has only one closing brace, so the replacement appends a single
        // unknown property. The disallow-unmapped setting turns that into invalid_json.
        Assert.Equal("invalid_json", Refusal(() => MessageValidator.ParseCommand(Utf8(wire.Replace("}", ",\"extra\":1}")), Now)));
        // With case-sensitive matching, "Action" is an unknown property rather than the action
        // field, so it is refused in the same way.
        Assert.Equal("invalid_json", Refusal(() => MessageValidator.ParseCommand(Utf8(wire.Replace("\"action\"", "\"Action\"")), Now)));
        Assert.Equal("invalid_json", Refusal(() => MessageValidator.ParseCommand(Utf8("null"), Now)));
    }

    // Each incoming message kind is accepted when well formed and refused with a stable code otherwise.
    [Fact]
    public void Parsers_accept_valid_messages_and_refuse_bad_ones()
    {
        Assert.Equal(AgentAction.Sleep, MessageValidator.ParseCommand(Utf8(Command("\"sleep\"")), Now).Action);
        // The agent command protocol is expected at version 1, while the application messages in
        // this file use 4.
        Assert.Equal("unsupported_version", Refusal(() => MessageValidator.ParseCommand(Utf8(Command("\"sleep\"", version: 4)), Now)));
        // Issued at Now with a 20-minute lifetime, the command passes the ordering, skew and
        // expiry checks and is refused only by the 15-minute cap.
        Assert.Equal("expiry_too_long", Refusal(() => MessageValidator.ParseCommand(Utf8(Command("\"sleep\"", lifetimeMinutes: 20)), Now)));
        // The expiry is Now+5 and the receiver's clock is Now+6, so the expired check fires.
        Assert.Equal("expired", Refusal(() => MessageValidator.ParseCommand(Utf8(Command("\"sleep\"")), Now.AddMinutes(6))));

        string Application(string applicationId, string action = "execute_application_action") =>
            $$"""{"protocolVersion":4,"commandId":"{{Guid.NewGuid()}}","action":"{{action}}","applicationId":"{{applicationId}}","stepId":"kit","issuedAtUtc":"{{Now:O}}","expiresAtUtc":"{{Now.AddMinutes(2):O}}"}""";
        var accepted = MessageValidator.ParseApplicationCommand(Utf8(Application("movie")), Now);
        Assert.Equal(("movie", "kit"), (accepted.ApplicationId, accepted.StepId));
        // "bad.id" would pass as a target id, but application ids may not contain dots.
        Assert.Equal("invalid_application_id", Refusal(() => MessageValidator.ParseApplicationCommand(Utf8(Application("bad.id")), Now)));
        // Only the literal "execute_application_action" is accepted; "sleep" is a valid agent
        // action but not an application one.
        Assert.Equal("unsupported_action", Refusal(() => MessageValidator.ParseApplicationCommand(Utf8(Application("movie", "sleep")), Now)));

        string Environment(string wakeEntity, string mediaId = "tv") =>
            $$"""{"protocolVersion":4,"revision":"r1","observedAtUtc":"{{Now:O}}","wakeTargets":[{"id":"pc","name":"PC","entityId":"{{wakeEntity}}","domain":"switch"}],"mediaTargets":[{"id":"{{mediaId}}","name":"TV","entityId":"media_player.tv","sources":["HDMI 1"]}]}""";
        var environment = MessageValidator.ParseEnvironmentCatalog(Utf8(Environment("switch.pc")));
        Assert.Equal(new[] { "HDMI 1" }, environment.MediaTargets[0].Sources);
        // The wake target declares domain "switch", so an entity id in the "button." namespace is
        // a mismatch even though "button" is itself an allowed domain.
        Assert.Equal("wake_domain_mismatch", Refusal(() => MessageValidator.ParseEnvironmentCatalog(Utf8(Environment("button.pc")))));
        // The media target reuses the wake target's id "pc". Both lists feed one id set, so the
        // clash is caught in the media loop.
        Assert.Equal("duplicate_target_id", Refusal(() => MessageValidator.ParseEnvironmentCatalog(Utf8(Environment("switch.pc", mediaId: "pc")))));
        // The test expects the missing entityId to reach validation rather than fail
        // deserialization. ValidateTarget then refuses the empty value before any StartsWith on
        // it.
        Assert.Equal("invalid_target_id", Refusal(() => MessageValidator.ParseEnvironmentCatalog(Utf8(Environment("switch.pc").Replace("\"entityId\":\"switch.pc\",", "")))));
    }

    // Workflow rules. Every local target (cartridge, kit, application) takes Open/Close, kit and
    // cartridge need their literal ids, and a sleeping workflow may not open anything locally.
    [Fact]
    public void Application_workflow_rules()
    {
        // The valid workflows mix step types. This one opens two local targets with no Sleep, and
        // the next ends on Sleep with no local Open.
        MessageValidator.ValidateApplicationWorkflow(Workflow(
            Step(ApplicationTargetType.Computer, "pc", ApplicationTargetAction.PowerOn, null),
            Step(ApplicationTargetType.Application, "player", ApplicationTargetAction.Open, null),
            Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Open, null)));
        MessageValidator.ValidateApplicationWorkflow(Workflow(
            Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Close, null),
            Step(ApplicationTargetType.MediaPlayer, "media_player.tv", ApplicationTargetAction.PowerOff, null),
            Step(ApplicationTargetType.Computer, "pc", ApplicationTargetAction.Sleep, null)));

        string Code(params ApplicationDeviceAction[] actions) => Refusal(() => MessageValidator.ValidateApplicationWorkflow(Workflow(actions)));
        Assert.Equal("invalid_kit_action", Code(Step(ApplicationTargetType.Kit, "settings", ApplicationTargetAction.Open, null)));
        // The literal id "kit" is correct here, so only the PowerOn action causes the refusal.
        Assert.Equal("invalid_kit_action", Code(Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.PowerOn, null)));
        // The cartridge step is refused because it does not carry the literal id "cartridge", even
        // though the action is Open.
        Assert.Equal("invalid_cartridge_action", Code(Step(ApplicationTargetType.Cartridge, "kit", ApplicationTargetAction.Open, null)));
        Assert.Equal("invalid_computer_action", Code(Step(ApplicationTargetType.Computer, "pc", ApplicationTargetAction.PowerOff, null)));
        Assert.Equal("source_requires_power_on", Code(Step(ApplicationTargetType.MediaPlayer, "media_player.tv", ApplicationTargetAction.PowerOff, "HDMI 1")));
        Assert.Equal("television_preparation_requires_cartridge_open", Code(
            Step(ApplicationTargetType.Cartridge, "cartridge", ApplicationTargetAction.Close, null, new("media_player.tv", "HDMI 1"))));
        // The cartridge Open counts as a local open, so the Sleep at the end makes the workflow
        // contradict itself.
        Assert.Equal("sleep_cannot_open_application", Code(
            Step(ApplicationTargetType.Cartridge, "cartridge", ApplicationTargetAction.Open, null),
            Step(ApplicationTargetType.Computer, "pc", ApplicationTargetAction.Sleep, null)));
        // Sleep at index 0 fails as soon as it is seen, so the kit step after it is never
        // examined.
        Assert.Equal("sleep_must_be_last", Code(
            Step(ApplicationTargetType.Computer, "pc", ApplicationTargetAction.Sleep, null),
            Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Close, null)));
        // Local step ids must be unique even when the actions differ, so opening and then closing
        // the kit in one workflow is refused.
        Assert.Equal("duplicate_application_step", Code(
            Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Open, null),
            Step(ApplicationTargetType.Kit, "kit", ApplicationTargetAction.Close, null)));
    }

    // The agent handler carries out only open-cartridge, open-Codex and sleep; the validator must let
    // exactly those through, so no other action can reach the handler's sleep path.
    [Theory]
    [InlineData("\"start_continue\"", null)]
    [InlineData("\"open_codex\"", null)]
    [InlineData("\"sleep\"", null)]
    [InlineData("\"restart\"", "invalid_json")]
    [InlineData("\"shutdown\"", "invalid_json")]
    [InlineData("\"open_application\"", "unsupported_action")]
    [InlineData("\"media_power_off\"", "unsupported_action")]
    [InlineData("3", "unsupported_action")]
    [InlineData("42", "unsupported_action")]
    public void Agent_commands_admit_only_the_actions_the_handler_carries_out(string action, string? refusal)
    {
        // With no expected refusal the parse simply has to succeed. Quoted names that are not
        // AgentAction members are expected to fail inside the serializer as invalid_json. Names
        // that are members but outside the allowed three, and bare numbers, are expected to reach
        // the action check as unsupported_action.
        var payload = Utf8(Command(action));
        if (refusal is null) MessageValidator.ParseCommand(payload, Now);
        else Assert.Equal(refusal, Refusal(() => MessageValidator.ParseCommand(payload, Now)));
    }
}
