using LorroVel;

namespace Kit.Tests.Core;

public sealed class SetupTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("kit-setup-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>A setup answered to the end: downloads later, an existing games folder, a new player folder, a new profile.</summary>
    private static CartridgeSetupState Answered(CartridgeSetup setup, string games, string players)
    {
        var state = setup.Start();
        state = setup.Answer(new(CartridgeSetupSteps.Packages, state.Revision, Mode: "later"));
        state = setup.Answer(new(CartridgeSetupSteps.Games, state.Revision, Root: games));
        state = setup.Answer(new(CartridgeSetupSteps.Players, state.Revision, Root: players));
        state = setup.Answer(new(CartridgeSetupSteps.Profile, state.Revision, Name: " Anna "));
        return setup.Answer(new(CartridgeSetupSteps.Features, state.Revision, Features: ["sharing", "sofa"]));
    }

    // Sessions, their side effects, crash recovery and playtime per profile and playthrough.
    [Fact]
    public void Session_journal_records_recovers_and_sums_playtime()
    {
        var clock = new Clock(new DateTimeOffset(2025, 1, 1, 12, 0, 0, TimeSpan.Zero));
        var path = Path.Combine(_root, "sessions.sqlite");
        var journal = new SessionJournal(path, clock);
        var session = journal.Begin("game-1");
        var effect = journal.BeginEffect(session.Id, "save_backup");
        journal.StartPlaytime(session.Id, "game-1", "anna", null);
        journal.BindPlaytime(session.Id, "run-1");
        clock.Now = clock.Now.AddMinutes(62);
        journal.ObservePlaytime(session.Id, ended: true);
        journal.CompleteEffect(effect, "completed", "");
        journal.SetState(session.Id, "completed", "exited");
        Assert.Equal("completed", journal.Latest("game-1")!.State);
        Assert.False(journal.RequiresMigrationReview());
        Assert.Throws<InvalidOperationException>(() => journal.CompleteEffect("missing", "completed", ""));

        // A second run is cut off by a crash: its open playtime ends at the last observation.
        clock.Now = clock.Now.AddHours(1);
        var crashed = journal.Begin("game-1");
        journal.BeginEffect(crashed.Id, "save_restore");
        journal.StartPlaytime(crashed.Id, "game-1", "anna", "run-2");
        clock.Now = clock.Now.AddMinutes(10);
        journal.ObservePlaytime(crashed.Id);
        clock.Now = clock.Now.AddHours(5);
        Assert.Equal("Et spil kører eller afsluttes stadig. Luk spillet først.", InstallationQuiescence.BlockReason(_root));
        var restarted = new SessionJournal(path, clock);
        restarted.RecoverUnfinished();
        Assert.Equal("unknown", restarted.Latest("game-1")!.State);
        Assert.True(restarted.RequiresMigrationReview());

        Assert.Equal(62 * 60, restarted.Playtime("game-1", "anna", "run-1").Seconds);
        Assert.Equal(72 * 60, restarted.Playtime("game-1", "anna").Seconds);
        var choice = restarted.WithPlaytime("game-1", new SavedGameChoice("run-2", "Anden", "anna", "Anna", true, []));
        Assert.Equal((10 * 60, 72 * 60), (choice.PlayedSeconds, choice.TotalPlayedSeconds));
        Assert.Equal("Denne gennemspilning: 10 min. · Alle gennemspilninger: 1 t. 12 min.",
            PlaytimeText.Details(choice).Split('\n')[1]);
    }

    // Setup: answers with revisions, then activation builds and binds the player library.
    [Fact]
    public void Setup_answers_are_revisioned_and_activation_binds_player_data()
    {
        var device = Dir("Kit", "Cartridge");
        var setup = new CartridgeSetup(device);
        Assert.Null(setup.Status());
        Assert.Equal(Path.Combine(_root, "Kit", "Spillerdata"), setup.SuggestedPlayerRoot);
        var games = Dir("Spil");
        var players = Path.Combine(_root, "Spillerdata");

        var state = Answered(setup, games, players);
        Assert.Null(state.NextStep);
        Assert.Equal(6, state.Revision);
        Assert.Equal(("later", "read", "new", "write"), (state.Folder("packages").Mode, state.Folder("games").Access,
            state.Folder("players").Mode, state.Folder("players").Access));
        Assert.Equal(["sofa", "sharing"], state.Features);
        Assert.Equal(new CartridgeProfile(state.Profile.Id, "Anna"), Assert.Single(setup.ProfilesFor(state)));
        // An answer based on an older revision is refused, as is a folder inside Cartridge's own files.
        Assert.Throws<InvalidOperationException>(() => setup.Answer(new(CartridgeSetupSteps.Features, 5, Features: [])));
        Assert.ThrowsAny<InvalidDataException>(() => setup.Answer(new(CartridgeSetupSteps.Games, 6, Root: Dir("Kit", "Cartridge", "x"))));
        Assert.Throws<InvalidOperationException>(() => CartridgeSetup.RequirePlayerData(device));

        state = setup.RequestActivation(state.Revision);
        Assert.True(state.RequiresRestart);
        Assert.True(CartridgeSetup.RestartPending(device));
        Assert.Throws<InvalidOperationException>(() => setup.ActivateAfterWritersStopped(false));
        state = setup.ActivateAfterWritersStopped(true);

        Assert.Equal("active", state.Activation);
        Assert.False(CartridgeSetup.RestartPending(device));
        var location = PlayerDataBinding.Location(device)!;
        Assert.Equal((state.Folder("players").LibraryId, Path.GetFullPath(players)), (location.LibraryId, location.Root));
        Assert.True(File.Exists(Path.Combine(players, "cartridge.json")));
        CartridgeSetup.RequirePlayerData(device);
        // The module choice is stored; no module is installed beside the tests, so both report that.
        var plan = CartridgeModuleSelection.LoadBundled(device, Dir("Program"));
        Assert.Equal(["basis"], plan.Active.Select(m => m.Id));
        Assert.Equal("not_installed", plan.Readiness.Single(r => r.Id == "sofa").State);
        Assert.Equal("disabled", plan.Readiness.Single(r => r.Id == "store").State);
        Assert.Equal(state.Revision, setup.ActivateAfterWritersStopped(true).Revision);
    }

    // The durable hand-over between the setup process and its replacement.
    [Fact]
    public void Setup_restart_intent_moves_forward_only_and_checks_the_candidate()
    {
        var device = Dir("Kit", "Cartridge");
        var setup = new CartridgeSetup(device);
        var state = Answered(setup, Dir("Spil"), Path.Combine(_root, "Spillerdata"));
        var exe = Path.Combine(_root, "Kit.exe");
        var hash = new string('a', 64);
        var restart = new CartridgeSetupRestart(setup);
        Assert.Null(restart.Read());

        var intent = restart.Prepare(state.Revision, 100, 5000, exe, hash);
        Assert.Equal(("prepared", state.Revision + 1, "requested"), (intent.State, intent.SetupRevision, setup.Status()!.Activation));
        Assert.Equal(intent, restart.Read());
        // A second prepare, a skipped step and a foreign candidate all stop for review.
        Assert.Throws<IOException>(() => restart.Prepare(intent.SetupRevision, 100, 5000, exe, hash));
        Assert.Throws<IOException>(() => restart.Advance(intent.Id, "prepared", "launching"));
        restart.Advance(intent.Id, "prepared", "stopping");
        restart.Advance(intent.Id, "stopping", "ready");
        restart.Advance(intent.Id, "ready", "launching");
        intent = restart.Advance(intent.Id, "launching", "started", 200, 6000);
        Assert.Equal((200, 6000L), (intent.ChildId, intent.ChildStartedUtcTicks));
        Assert.Throws<IOException>(() => restart.CheckCandidate(intent.Id, exe, new string('b', 64)));
        Assert.Throws<IOException>(() => restart.CheckActivation(intent.Id, exe, hash, parentExited: false, writersStopped: true));
        restart.CheckActivation(intent.Id, exe, hash.ToUpperInvariant(), parentExited: true, writersStopped: true);
        restart.Advance(intent.Id, "started", "activating");
        setup.ActivateAfterWritersStopped(true);
        Assert.Equal("activated", restart.Advance(intent.Id, "activating", "activated").State);
        Assert.False(CartridgeSetup.RestartPending(device));

        // A data task records the typed command and leaves the setup revision as it is.
        var command = new CartridgeDataRestart("backup_capture", Guid.NewGuid().ToString("N"), Path.Combine(_root, "USB"));
        var data = restart.PrepareData(setup.Status()!.Revision, command, 100, 5000, exe, hash);
        Assert.Equal((command, setup.Status()!.Revision), (data.DataTask, data.SetupRevision));
        Assert.Throws<ArgumentException>(() => (command with { Resume = true }).Validate());
    }

    // The controller keyboard's layout and its editing buffer.
    [Fact]
    public void Console_keyboard_edits_whole_text_elements()
    {
        Assert.Equal([10, 11, 11, 11], ConsoleKeyboardLayout.Letters.Select(row => row.Length));
        Assert.Contains("æ", ConsoleKeyboardLayout.Letters[2]);
        var keyboard = new ConsoleKeyboard("Ane", maxLength: 6);
        keyboard.MoveCursor(-1);
        keyboard.Insert("e\u0301\n");
        Assert.Equal(("Ane\u0301e", 4), (keyboard.Text, keyboard.Cursor));
        keyboard.Backspace();
        Assert.Equal(("Ane", 2), (keyboard.Text, keyboard.Cursor));
        keyboard.Delete();
        // Input that would pass the maximum length is dropped whole.
        keyboard.Insert("lbert");
        Assert.Equal("An", keyboard.Text);
    }

    // The restricted browser stays inside its root and shows folders and the chosen file types.
    [Fact]
    public void File_browser_lists_only_folders_and_allowed_files_under_its_root()
    {
        var root = Dir("Arkiv");
        Dir("Arkiv", "Spil");
        File.WriteAllText(Path.Combine(root, "b.ZIP"), "");
        File.WriteAllText(Path.Combine(root, "a.txt"), "");
        var browser = new CartridgeFileBrowser(root + Path.DirectorySeparatorChar, false, [".zip"]);
        Assert.Equal([("Spil", true), ("b.ZIP", false)], browser.Read(root).Select(e => (e.Name, e.Directory)));
        Assert.Equal(root, Assert.Single(browser.Read(null)).Path);
        Assert.Null(browser.Parent(root));
        Assert.Equal(root, browser.Parent(Path.Combine(root, "Spil")));
        Assert.Throws<InvalidDataException>(() => browser.Read(_root));
        Assert.Equal(["Spil"], new CartridgeFileBrowser(root, true, [".zip"]).Read(root).Select(e => e.Name));
    }

    // Directional focus prefers the control in the same row or column.
    [Fact]
    public void Directional_focus_moves_to_the_nearest_control_in_line()
    {
        FocusTarget[] grid = [new(0, 0, 100, 50), new(120, 0, 100, 50), new(0, 70, 100, 50), new(400, 60, 100, 50)];
        Assert.Equal(1, DirectionalFocus.Move(grid, 0, "right"));
        Assert.Equal(2, DirectionalFocus.Move(grid, 0, "down"));
        Assert.Equal(3, DirectionalFocus.Move(grid, 2, "right"));
        Assert.Equal(0, DirectionalFocus.Move(grid, 0, "left"));
        Assert.Equal(1, DirectionalFocus.Move(grid, 9, "up"));
    }

    // Danish playtime text.
    [Fact]
    public void Playtime_text_is_danish()
    {
        Assert.Equal(["1 t. 2 min.", "0 min.", "59 min."], new long[] { 3725, -5, 3599 }.Select(PlaytimeText.Duration));
        Assert.Equal("Ikke registreret endnu", PlaytimeText.LastPlayed(null));
    }

    // Danish texts for the setup steps, folders and features.
    [Fact]
    public void Setup_texts_name_every_step_folder_and_feature()
    {
        Assert.Equal(CartridgeSetupSteps.All.Length, CartridgeSetupSteps.All.Select(CartridgeSetupPresentation.Question).Distinct().Count());
        Assert.Equal("Dine valg er gemt", CartridgeSetupPresentation.Question("done"));
        Assert.Equal("Cartridge Hub", CartridgeSetupPresentation.FeatureName("sharing"));
        Assert.Equal(CartridgeFeatures.Sharing, CartridgeFeatures.Hub);
        Assert.Equal("På denne pc", CartridgeSetupPresentation.FolderName("device"));
        Assert.Equal("Midlertidigt utilgængelig · tilslut mappen og prøv igen",
            CartridgeSetupPresentation.FolderStatus(new("players", "players", "/x", "pending", "write")));
        Assert.Equal("Skriveadgang kontrolleret", CartridgeSetupPresentation.FolderStatus(new("players", "device", "/x", "new", "write")));
        Assert.Throws<ArgumentException>(() => CartridgeSetupPresentation.FeatureName("hub"));
    }

    // Controllers get the lowest free player slot and hold one profile each.
    [Fact]
    public void Controller_players_take_free_slots_and_unique_profiles()
    {
        var players = new ControllerPlayers();
        Assert.True(players.UpdateConnections(["a", "b", "c", "a"]));
        Assert.False(players.UpdateConnections(["c", "b", "a"]));
        players.Assign("a", "anna");
        Assert.Equal("b", players.Pending!.ControllerId);
        Assert.Throws<ArgumentException>(() => players.Assign("b", "anna"));
        Assert.True(players.UpdateConnections(["a", "c", "d", "e", "f"]));
        Assert.Equal([("a", 1), ("c", 3), ("d", 2), ("e", 4)], players.Players.Select(p => (p.ControllerId, p.Number)));
        Assert.Equal(["anna"], players.ProfileIds);
    }
}
