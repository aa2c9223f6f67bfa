/*
 * Tests the game catalog and the library code around it. The catalog merges manual, archive and
 * other entries and resolves aliases. It keeps user and source titles and play history for each
 * profile. The archive library scans a configured folder of ZIPs, and the game-folder library
 * moves each one into its own game folder with a manifest. The tests also cover start-file
 * discovery and registration, package version reading, and the content reader for payloads,
 * installed DLC and bonus media. Each test builds real files and ZIPs under a temporary root
 * through the small helpers and deletes them on dispose. The catalog is a SQLite file under that
 * same root.
 */
using System.IO.Compression;
using System.Text.Json;
using LorroVel;

namespace Kit.Tests.Core;

public sealed class CatalogTests : IDisposable
{
    /// <summary>
    /// A new root is made for each test instance, so catalog databases and library folders are
    /// never shared between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kit-catalog-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    /// <summary>
    /// Creates any missing parent folders before writing, so callers can name files deep in folders
    /// that do not exist yet; it returns the path so it can be used inline.
    /// </summary>
    private static string Touch(string path, string text = "MZ")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Each entry's writer is disposed inside the loop, so the entry is written completely before
    /// the next one is created; an archive in create mode allows only one open entry at a time.
    /// </summary>
    private static string Zip(string path, params (string Name, string Text)[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// Only the version varies, so two manifests differ just in the version they state.
    /// </summary>
    private static string Manifest(string version) =>
        JsonSerializer.Serialize(new PackageManifest(1, "pkg", "job", 1, "Game", "base", version, "FitGirl", []));

    // Games from several providers, a legacy archive entry linked to the manual install in its
    // folder (alias, receipt and sort name follow), user/source titles, and play history per profile.
    [Fact]
    public void Catalog_lists_links_archive_aliases_keeps_titles_and_play_history()
    {
        var catalog = new GameCatalog(Path.Combine(_root, "catalog.sqlite"));
        var install = Dir("Games", "Hollow Knight");
        var exe = Touch(Path.Combine(install, "hollow_knight.exe"));
        var manual = catalog.AddExecutable(exe);
        // Adding the same executable again returns the existing entry instead of a new one.
        Assert.Equal(manual.Id, catalog.AddExecutable(exe).Id);
        // The archive entry uses the manual install's folder, which is what links the two; its
        // sort name is meant to carry over.
        catalog.Upsert(new Game("archive:AA", "Hollow Knight", "archive", "archive:AA", install, "", true, null, "Ukendt") { SortName = "Knight" });
        catalog.Upsert(new Game("steam:1", "Elsewhere", "steam", "1", "", "", false, null, "Ukendt"));
        new LegacyGameRegistrationStore(_root).SaveReceipt(new InstallationReceipt("archive:AA", install, exe, "", "hk.zip", DateTimeOffset.UtcNow));

        // Exactly one game is listed, so the archive entry is folded into the manual one and the
        // steam entry, which has no folder and is not installed, is left out.
        var listed = Assert.Single(catalog.All());
        // The merged entry keeps the manual id and the name from the executable's file name
        // without extension, takes the archive's sort name, and is flagged both as having an
        // archive and as installed.
        Assert.Equal((manual.Id, "hollow_knight", "Knight", true, true), (listed.Id, listed.Name, listed.SortName, listed.HasArchive, listed.IsInstalled));
        Assert.Equal("[]", listed.LaunchArguments);
        // The archive id now works as an alias that resolves to the manual id, and the receipt
        // saved under the alias is found under the manual id.
        Assert.Equal(manual.Id, catalog.ResolveId("archive:AA"));
        Assert.Equal(exe, new LegacyGameRegistrationStore(_root).Receipt(manual.Id)!.Executable);

        // Renaming through the alias trims surrounding spaces.
        catalog.Rename("archive:AA", "  Hollow Knight  ");
        Assert.Equal("Hollow Knight", catalog.Find(manual.Id)!.Name);
        catalog.UpdateSourceTitle(manual.Id, "Hollow Knight: Voidheart");
        // Resetting drops the user's title, so the name falls back to the source title set just
        // before.
        catalog.ResetTitle(manual.Id);
        Assert.Equal("Hollow Knight: Voidheart", catalog.Find(manual.Id)!.Name);
        Assert.Throws<ArgumentException>(() => catalog.Rename("manual:none", "Navn"));

        var played = new DateTimeOffset(2025, 5, 1, 20, 0, 0, TimeSpan.Zero);
        // Play time is recorded through the alias and kept per profile: the first profile sees it
        // and the second sees null for the same game.
        catalog.RecordPlayed("p1", "archive:AA", played);
        Assert.Equal(played, Assert.Single(catalog.ForProfile("p1")).LastPlayedUtc);
        Assert.Null(Assert.Single(catalog.ForProfile("p2")).LastPlayedUtc);
    }

    // A folder of repack ZIPs (with one still arriving) becomes archive games; organising
    // files each ZIP into "<Game>/Grundspil" with a cartridge-game.json, and a rescan finds them there.
    [Fact]
    public void Archive_scan_registers_zips_and_organise_files_them_into_game_folders()
    {
        var library = Dir("Bibliotek");
        var knight = Zip(Path.Combine(library, "Hollow Knight v1.5.78 [FitGirl Repack].zip"), ("setup.exe", "MZ"));
        Zip(Path.Combine(library, "Platformere", "Celeste (DODI Repack).zip"), ("setup.exe", "MZ"));
        // ZIPs under the incoming folder are skipped, which is why the scan counts two of the
        // three archives.
        Zip(Path.Combine(library, ".cartridge-incoming", "Half.zip"), ("a", "b"));
        var catalog = new GameCatalog(Path.Combine(_root, "catalog.sqlite"));
        var archives = new ArchiveLibrary(_root, catalog);
        // A trailing separator on the library folder is accepted.
        archives.Configure(library + Path.DirectorySeparatorChar);

        Assert.Equal(2, archives.Scan());
        var games = catalog.All();
        // Names are taken from the file names with the version and the bracketed or parenthesised
        // repack tag removed.
        Assert.Equal(["Celeste", "Hollow Knight"], games.Select(g => g.Name).Order());
        Assert.All(games, g => Assert.True(g.PackageState == "downloaded" && g.CanInstallFromArchive && g.Provider == "archive"));

        new GameFolderLibrary(_root, catalog, new StoreCatalog(_root)).Organize(library, archives);
        // Organising moves the ZIP into the game folder's base-game subfolder and leaves nothing
        // at the old path.
        var filed = Path.Combine(library, "Hollow Knight", "Grundspil", Path.GetFileName(knight));
        Assert.True(File.Exists(filed) && !File.Exists(knight));
        var manifest = GameFolderLibrary.Read(Path.Combine(library, "Hollow Knight"));
        // The manifest takes the variant from the repack tag in the file name, and each package
        // file gets a fingerprint with this prefix.
        Assert.Equal(("Hollow Knight", "FitGirl"), (manifest.DisplayName, manifest.Source.Variant));
        Assert.StartsWith("sample-sha256-v1:", Assert.Single(Assert.Single(manifest.Packages).Files).Fingerprint);
        Assert.Equal("DODI", GameFolderLibrary.Read(Path.Combine(library, "Celeste")).Source.Provider);

        // Rescanning the organised folders finds the same two archives, keeps the game ids
        // unchanged, and points each archive at its new path and at the game id from the manifest.
        Assert.Equal(2, archives.Scan());
        Assert.Equal(games.Select(g => g.Id).Order(), catalog.All().Select(g => g.Id).Order());
        Assert.Contains(archives.All(), a => a.Path == filed && a.Available && a.GameId == manifest.GameId);
    }

    // A moved package file is found again by size and fingerprint; a removed one turns the game into
    // "Ikke hentet"; a changed one, a relative folder, no folder or a path out of a root is refused.
    [Fact]
    public void Library_rebinds_moved_files_marks_missing_and_refuses_changes()
    {
        var library = Dir("Bibliotek");
        Zip(Path.Combine(library, "Hollow Knight [FitGirl Repack].zip"), ("setup.exe", "MZ"));
        Zip(Path.Combine(library, "Celeste.zip"), ("setup.exe", "MZ"));
        var catalog = new GameCatalog(Path.Combine(_root, "catalog.sqlite"));
        var archives = new ArchiveLibrary(_root, catalog);
        // Scanning before a library folder is configured is refused, and so is a relative folder.
        Assert.Throws<InvalidOperationException>(() => archives.Scan());
        Assert.Throws<ArgumentException>(() => archives.Configure("Bibliotek"));
        archives.Configure(library);
        archives.Scan();
        new GameFolderLibrary(_root, catalog, new StoreCatalog(_root)).Organize(library, archives);

        var knight = Directory.GetFiles(Path.Combine(library, "Hollow Knight", "Grundspil")).Single();
        var moved = Path.Combine(library, "Hollow Knight", "hk.zip");
        // The file is moved within the game folder, so the rescan has to find it by size and
        // fingerprint rather than by path.
        File.Move(knight, moved);
        archives.Scan();
        // The manifest's package path is stored relative to the game folder.
        Assert.Equal("hk.zip", Assert.Single(GameFolderLibrary.Read(Path.Combine(library, "Hollow Knight")).Packages).Path);
        Assert.Contains(archives.All(), a => a.Path == moved && a.Available);

        File.Delete(Directory.GetFiles(Path.Combine(library, "Celeste", "Grundspil")).Single());
        // After the file is deleted, a refresh marks the game as missing and no longer installable
        // from an archive, and the library view shows the matching status text.
        archives.RefreshAvailability();
        var celeste = catalog.All().Single(g => g.Name == "Celeste");
        Assert.Equal(("missing", false, "Ikke hentet"), (celeste.PackageState, celeste.CanInstallFromArchive, GameLibraryView.Status(celeste, false)));

        var bytes = File.ReadAllBytes(moved);
        // Flipping the first byte keeps the size but changes the content, so a match by size alone
        // is refused on the next scan.
        bytes[0] ^= 0xFF;
        File.WriteAllBytes(moved, bytes);
        Assert.Throws<InvalidDataException>(() => archives.Scan());
        // A relative path that climbs out of the library root is refused.
        Assert.Throws<InvalidDataException>(() => GameFilePaths.RelativePath(library, "../ude"));
    }

    // Start-file discovery leaves out installers, uninstallers and redistributables, picks the file
    // named like the game, and registering refuses helpers and a file another game already uses.
    [Fact]
    public void Executable_discovery_and_registration_refuse_helpers_and_duplicates()
    {
        var install = Dir("Games", "Hollow Knight");
        var game = Touch(Path.Combine(install, "hollow_knight.exe"));
        var launcher = Touch(Path.Combine(install, "Launcher.exe"));
        var setup = Touch(Path.Combine(install, "setup.exe"));
        Touch(Path.Combine(install, "unins000.exe"));
        Touch(Path.Combine(install, "_CommonRedist", "vcredist_x64.exe"));

        var candidates = GameExecutableDiscovery.Candidates(install);
        // Only the game file and the launcher are candidates, in this order; the setup file, the
        // uninstaller and the file under the redistributables folder are left out.
        Assert.Equal([game, launcher], candidates);
        Assert.Equal(game, GameExecutableDiscovery.Choose(install, "Hollow Knight", candidates));
        // The file named like the game scores at least 100.
        Assert.True(GameExecutableDiscovery.Score(install, "Hollow Knight", game) >= 100);

        var catalog = new GameCatalog(Path.Combine(_root, "catalog.sqlite"));
        catalog.AddExecutable(game);
        catalog.Upsert(new Game("manual:other", "Other", "manual", "x", "", "", false, null, "Ukendt"));
        // Registering the setup file is refused because it is a helper, and registering the game
        // file is refused because the manual entry already uses it.
        Assert.Throws<ArgumentException>(() => catalog.RegisterExecutable("manual:other", setup));
        Assert.Throws<ArgumentException>(() => catalog.RegisterExecutable("manual:other", game));
        // The launcher is accepted, and the result reports an installed state with the launcher as
        // its launch reference.
        Assert.Equal(("installed", launcher), catalog.RegisterExecutable("manual:other", launcher) is var r ? (r.InstallState, r.LaunchReference) : default);

        var source = Dir("Games", "Episode Two");
        Touch(Path.Combine(source, "hl2", "gameinfo.txt"));
        Touch(Path.Combine(source, "ep2", "gameinfo.txt"));
        // With two subfolders that each hold a gameinfo.txt, the launch arguments point to the ep2
        // one as a JSON array.
        Assert.Equal("""["-game","ep2"]""", GameExecutableDiscovery.LaunchArguments(Touch(Path.Combine(source, "hl2.exe"))));
    }

    // A package's own version comes from its version file or manifest; statements that disagree
    // give a problem instead of a version.
    [Fact]
    public void Package_versions_come_from_package_content_and_conflicts_are_problems()
    {
        // The version file sits inside a subfolder of the archive and gives "1.5.78", which is
        // returned with a leading "v".
        var agreeing = Zip(Path.Combine(_root, "Game A.zip"), ("Game A/version.txt", "1.5.78\n"));
        // The manifest says 2.0 and the version file says 2.1, so no version is returned and the
        // problem text names the conflict.
        var conflicting = Zip(Path.Combine(_root, "Game B v2.0.zip"), ("cartridge-package.json", Manifest("2.0")), ("version.txt", "2.1"));
        var published = Dir("Cartridge-pkg");
        File.WriteAllText(Path.Combine(published, "cartridge-package.json"), Manifest("v3.1"));

        var unpublished = Dir("Game C v4.2");

        // Every path is wrapped as an archive with the same id and size, so only each package's
        // content and name tell them apart.
        var versions = new LibraryGameVersions().Read(
            new[] { agreeing, conflicting, published, unpublished }.Select(p => new GameArchive("g", p, 1, DateTime.UtcNow)).ToArray(), [], default);

        Assert.Equal(("v1.5.78", "package-version-file", null), (versions[0].Version, versions[0].Origin, versions[0].Problem));
        Assert.Null(versions[1].Version);
        Assert.Contains("modstridende", versions[1].Problem);
        // The published folder's manifest version "v3.1" comes back as "v3.1.0".
        Assert.Equal(("v3.1.0", "package-metadata"), (versions[2].Version, versions[2].Origin));
        // A folder without a package manifest keeps the version its name gives.
        Assert.Equal(("v4.2", null), (versions[3].Version, versions[3].Problem));
        // These results disagree and include a problem, so no single known version is returned.
        Assert.Null(LibraryGameVersions.KnownVersion(versions));
    }

    // A repack's optional and language payloads, DLCs registered in the installed game's
    // emulator config (not in redistributables), the stored DLC list, and bonus media.
    [Fact]
    public void Content_reader_lists_payloads_installed_dlc_and_bonus_media()
    {
        var zip = Zip(Path.Combine(_root, "Game.zip"), ("fg-selective-french.bin", "x"), ("fg-selective-english.bin", "x"),
            ("fg-optional-bonus-artbook.bin", "x"), ("setup.exe", "MZ"));
        var install = Dir("Games", "Game");
        // Only the named DLC entry in the emulator config counts as installed; the entry named
        // "unknown" is left out, and the list under the redistributables folder is ignored.
        Touch(Path.Combine(install, "steam_emu.ini"), "[Settings]\n1=x\n[DLC]\n1234=Expansion Pass\n5678=unknown\n");
        Touch(Path.Combine(install, "_CommonRedist", "DLC.txt"), "42=Redist Pack\n");
        Touch(Path.Combine(install, "Bonus", "Soundtrack", "01 Theme.mp3"));
        var game = new Game("manual:game", "Game", "manual", "x", install, Path.Combine(install, "game.exe"), true, null, "Ukendt");
        Touch(Path.Combine(_root, "dlc", GameSaveSettingsStore.Key(game.Id) + ".json"), JsonSerializer.Serialize(
            new GameDlcCatalog(game.Id, 10, [new GameDlcItem(1234, "Expansion Pass"), new GameDlcItem(999, "Not installed")])));
        var reader = new GameContentReader(_root);

        var package = reader.ReadPackage(zip)!;
        // Language payloads are marked with only English selected, and the optional bonus payload
        // becomes a selected extra; setup.exe is not listed as a payload.
        Assert.Equal([("French", "language", false), ("English", "language", true), ("bonus artbook", "extra", true)],
            package.Items.Select(i => (i.Name, i.Kind, i.Selected)));

        var view = reader.Read(game, []);
        Assert.Equal([("Expansion Pass", "dlc"), ("Bonus", "extra")], view.Installed.Select(i => (i.Name, i.Kind)));
        // The stored DLC list is narrowed to the DLC actually installed, so the entry that is not
        // installed drops out.
        Assert.Equal(1234, Assert.Single(view.Dlc!.Items).Id);
        // The media path is relative to the install folder, the kind comes from the audio file,
        // and the collection is the top folder.
        Assert.Equal(("01 Theme", "audio", "Bonus/Soundtrack/01 Theme.mp3", "Bonus"),
            Assert.Single(view.Media!) is var m ? (m.Name, m.Kind, m.Path, m.Collection) : default);
        Assert.Null(view.Warning);

        // A damaged package gives a warning instead of failing the read.
        var broken = Touch(Path.Combine(_root, "Broken.zip"), "PK not a zip");
        // The file has a zip extension but is not a valid archive, so the read still returns a
        // view and reports the damage as a warning.
        Assert.NotNull(reader.Read(game, [new GameArchive(game.Id, broken, 12, DateTime.UtcNow)]).Warning);
    }
}
