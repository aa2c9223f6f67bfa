/*
 * Tests the packaging library with PackageFixture. They cover catalog signing and verification,
 * plan selection by feature combination, and seed import into the store with later re-inspection.
 * They also cover the registry's activation and rollback steps, the framework inventory, and
 * loading a shared library from the store. Refusal and RefusalAsync reduce an expected
 * PackageException to its message, which the tests compare with fixed refusal codes. Tests that
 * touch files build their own fixture, so seed, store and registry state never cross tests.
 */
using System.Security.Cryptography;
using System.Text;
using LorroVel.ModuleRuntime;
using LorroVel.Packaging;

namespace Kit.Tests.Packaging;

public sealed class PackagingTests
{
    /// <summary>
    /// Fails the test unless the action throws exactly PackageException, then returns its message.
    /// </summary>
    private static string Refusal(Action action) => Assert.Throws<PackageException>(action).Message;

    private static async Task<string> RefusalAsync(Func<Task> action) =>
        (await Assert.ThrowsAsync<PackageException>(action)).Message;

    // A catalog signed with a P-256 key verifies against that key's SPKI, on the install
    // path and on the download path, and comes back as the catalog that was signed.
    [Fact]
    public void Signed_catalog_verifies_with_the_trusted_key()
    {
        using var fixture = new PackageFixture();

        var installed = fixture.Verifier.VerifyInstalled(fixture.Signed);
        // On the download path, 1 is the highest sequence already seen and now lies inside the
        // catalog's thirty-day window.
        var download = fixture.Verifier.VerifyForDownload(fixture.Signed, 1, DateTimeOffset.UtcNow);

        Assert.False(installed.DownloadsAllowed);
        Assert.True(download.DownloadsAllowed);
        // Compared through the written JSON, so the check covers the contents of the manifest and
        // combination arrays.
        Assert.Equal(PackageJson.Write(fixture.Catalog), PackageJson.Write(installed.Catalog));
        // The verified result keeps the signed bytes exactly as received.
        Assert.Equal(fixture.Signed, installed.SignedBytes.ToArray());
        Assert.Equal("cartridge.store", installed.GetPackage("cartridge.store", "1.0.0").Manifest.Id);
    }

    // Refusals: changed payload, changed signature, an untrusted key, an older sequence than
    // already seen and an expired or future catalog on the download path.
    [Fact]
    public void Tampered_replayed_expired_or_foreign_catalogs_are_refused()
    {
        using var fixture = new PackageFixture(sequence: 5);
        var envelope = PackageJson.Read<SignedPackageCatalog>(fixture.Signed);
        var payload = Convert.FromBase64String(envelope.Payload);
        // Changes the sequence inside the payload without signing again, so the signature no
        // longer matches.
        var forged = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("\"sequence\":5", "\"sequence\":9"));
        var signature = Convert.FromBase64String(envelope.Signature);
        // Flips one bit of the signature while the payload stays intact.
        signature[0] ^= 1;
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        Assert.Equal("package_signature_invalid", Refusal(() => fixture.Verifier.VerifyInstalled(
            PackageJson.Write(envelope with { Payload = Convert.ToBase64String(forged) }))));
        Assert.Equal("package_signature_invalid", Refusal(() => fixture.Verifier.VerifyInstalled(
            PackageJson.Write(envelope with { Signature = Convert.ToBase64String(signature) }))));
        // A correct signature made with a key the verifier does not hold.
        Assert.Equal("package_key_untrusted", Refusal(() => fixture.Verifier.VerifyInstalled(
            PackageCatalogSigner.Sign(fixture.Catalog, stranger))));
        // The verifier has already seen sequence 6, which is above the catalog's 5, so this counts
        // as a replay.
        Assert.Equal("package_catalog_replay", Refusal(() =>
            fixture.Verifier.VerifyForDownload(fixture.Signed, 6, DateTimeOffset.UtcNow)));
        // Exactly thirty days after Issued is the expiry instant itself and is already refused.
        Assert.Equal("package_catalog_expired", Refusal(() =>
            fixture.Verifier.VerifyForDownload(fixture.Signed, 1, PackageFixture.Issued.AddDays(30))));
        // Six minutes before Issued is refused as not yet valid, under the same code.
        Assert.Equal("package_catalog_expired", Refusal(() =>
            fixture.Verifier.VerifyForDownload(fixture.Signed, 1, PackageFixture.Issued.AddMinutes(-6))));
        // Inserts a formatVersion property at the start of every JSON object in the envelope; the
        // reader refuses the result as invalid JSON.
        Assert.Equal("package_json_invalid", Refusal(() => fixture.Verifier.VerifyInstalled(
            Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(fixture.Signed).Replace("{", "{\"formatVersion\":1,")))));
    }

    // The feature mask names the combination; the plan keeps the pinned packages, and a host
    // whose platform, contract or schema does not fit is refused.
    [Fact]
    public void Plan_selects_the_feature_combination_and_refuses_incompatible_hosts()
    {
        using var fixture = new PackageFixture();
        var catalog = fixture.Verifier.VerifyInstalled(fixture.Signed);

        var plan = PackagePlan.Select(catalog, "features-2", PackageFixture.Compatibility);

        // The plan lists packages in the order of the combination's references.
        Assert.Equal(["cartridge.base", "cartridge.contracts", "cartridge.runtime", "cartridge.store"],
            plan.Packages.Select(p => p.Manifest.Id));
        // The plan holds the same verified catalog instance, not a copy.
        Assert.Same(catalog, plan.Catalog);
        Assert.DoesNotContain(PackagePlan.Select(catalog, "features-0", PackageFixture.Compatibility).Packages,
            p => p.Manifest.Kind == PackageKind.Module);
        // The catalog has no features-8, so there is nothing to select.
        Assert.Equal("package_combination_missing", Refusal(() =>
            PackagePlan.Select(catalog, "features-8", PackageFixture.Compatibility)));
        // Each of these refusals changes exactly one compatibility field.
        Assert.Equal("package_incompatible", Refusal(() =>
            PackagePlan.Select(catalog, "features-2", PackageFixture.Compatibility with { Platform = "linux-x64" })));
        Assert.Equal("package_incompatible", Refusal(() =>
            PackagePlan.Select(catalog, "features-2", PackageFixture.Compatibility with { PipeContract = 2 })));
        Assert.Equal("package_incompatible", Refusal(() =>
            PackagePlan.Select(catalog, "features-2", PackageFixture.Compatibility with { DataSchema = 4 })));
    }

    // The seed folder's archives are checked and published into the store; inspecting an
    // installed package re-hashes every file and notices one that changed afterwards.
    [Fact]
    public async Task Seed_import_installs_packages_and_inspection_catches_a_changed_file()
    {
        using var fixture = new PackageFixture();
        var store = new PackageStore(fixture.Store, fixture.Verifier);
        var plan = fixture.Plan("features-2");
        // An empty version folder left by an interrupted publish does not block the import.
        Directory.CreateDirectory(Path.Combine(fixture.Store, "packages", "cartridge.base", "1.0.0"));

        // Checks each planned archive against its manifest and publishes it into the store;
        // Downloaded lists the packages this call installed.
        var imported = await store.ImportSeedAsync(plan, fixture.Seed);

        Assert.Equal(plan.Packages.Select(p => p.Manifest.Id), imported.Downloaded);
        var base_ = imported.Packages.Single(p => p.Manifest.Id == "cartridge.base");
        // The file keeps its "<id>:<path>" text after extraction under the package's content root.
        Assert.Equal("cartridge.base:app/readme.txt", File.ReadAllText(Path.Combine(base_.ContentRoot, "app", "readme.txt")));
        // The verified catalog is saved under catalogs/<channel>.json.
        Assert.True(File.Exists(Path.Combine(fixture.Store, "catalogs", "stable.json")));
        // A second import finds every package present and installs none.
        var again = await store.ImportSeedAsync(plan, fixture.Seed);
        Assert.Empty(again.Downloaded);

        var package = plan.Packages.Single(p => p.Manifest.Id == "cartridge.base");
        // Inspection hashes every file again; an intact package gives a non-null result.
        Assert.NotNull(await store.InspectAsync(package));
        // Same length, one letter changed in case, so only the file hash can catch it.
        File.WriteAllText(Path.Combine(base_.ContentRoot, "app", "readme.txt"), "cartridge.base:app/readmE.txt");
        Assert.Equal("package_file_hash", await RefusalAsync(() => store.InspectAsync(package)));
        File.WriteAllText(Path.Combine(base_.ContentRoot, "app", "readme.txt"), "cartridge.base:app/readme.txt");
        // With every listed file intact again, a file the manifest does not list is still refused.
        File.WriteAllText(Path.Combine(base_.ContentRoot, "app", "extra.txt"), "x");
        Assert.Equal("package_file_extra", await RefusalAsync(() => store.InspectAsync(package)));
    }

    // Refusals: a seed archive whose bytes differ from the manifest, or one that is missing,
    // stops the import before anything is published.
    [Fact]
    public async Task Seed_import_refuses_changed_or_missing_archives()
    {
        using var fixture = new PackageFixture();
        var store = new PackageStore(fixture.Store, fixture.Verifier);
        var archive = Path.Combine(fixture.Seed, "cartridge.store-1.0.0.zip");
        var bytes = File.ReadAllBytes(archive);
        // Flips one bit in the last byte, so the archive hash no longer matches the manifest.
        bytes[^1] ^= 1;
        File.WriteAllBytes(archive, bytes);

        Assert.Equal("package_archive_hash", await RefusalAsync(() => store.ImportSeedAsync(fixture.Plan("features-2"), fixture.Seed)));
        // The refusal happens before publishing, so no folder for the store package exists.
        Assert.False(Directory.Exists(Path.Combine(fixture.Store, "packages", "cartridge.store")));
        File.Delete(archive);
        Assert.Equal("package_seed_missing", await RefusalAsync(() => store.ImportSeedAsync(fixture.Plan("features-2"), fixture.Seed)));
    }

    // A selection goes prepared -> quiescing -> quiesced -> published -> restarting ->
    // ready and reads back as active; a second selection is published and then rolled back, after
    // which the first one is active again under a new revision.
    [Fact]
    public async Task Registry_activates_a_selection_and_rolls_back_a_later_one()
    {
        using var fixture = new PackageFixture();
        // features-2 holds every package that features-0 needs, so one import covers both plans.
        await new PackageStore(fixture.Store, fixture.Verifier).ImportSeedAsync(fixture.Plan("features-2"), fixture.Seed);
        var registry = new PackageRegistry(fixture.Store, fixture.Verifier);
        var compatibility = PackageFixture.Compatibility;
        Assert.Null(await registry.ActiveAsync(compatibility));

        // 0 is the expected registry revision of an empty registry; a different value is refused
        // as package_registry_changed.
        var first = await registry.PrepareAsync(fixture.Plan("features-0"), compatibility, 0, []);
        registry.BeginQuiesce(first.Id);
        var quiet = PackageFixture.Quiet();
        // The same witness must be passed to publish, which compares it with the confirmed one.
        registry.ConfirmQuiescence(first.Id, quiet);
        await registry.PublishAsync(first.Id, quiet);
        registry.BeginRestart(first.Id);
        Assert.Equal("restarting", (await registry.ActiveAsync(compatibility))!.ActivationState);
        // Revision 1 with readiness for the base only, since features-0 has no module.
        await registry.AcknowledgeReadyAsync(first.Id, true, true, 1, [new("cartridge.base", "1.0.0", "ready")]);

        var active = await registry.ActiveAsync(compatibility);
        Assert.Equal(("features-0", 1L, "ready"), (active!.Plan.Combination.Id, active.Registry.Revision, active.ActivationState));
        // Preparing the combination that is already active is refused.
        Assert.Equal("package_already_active", await RefusalAsync(() =>
            registry.PrepareAsync(fixture.Plan("features-0"), compatibility, 1, [])));

        var second = await registry.PrepareAsync(fixture.Plan("features-2"), compatibility, 1, []);
        registry.BeginQuiesce(second.Id);
        quiet = PackageFixture.Quiet();
        registry.ConfirmQuiescence(second.Id, quiet);
        // A crash after "publishing" is saved but before active.json is replaced is finished by
        // reconciling.
        registry.Boundary = state => { if (state == "publishing") throw new IOException("crash"); };
        await Assert.ThrowsAsync<IOException>(() => registry.PublishAsync(second.Id, quiet));
        registry.Boundary = null;
        // Reconciling completes the interrupted publication from the saved state.
        Assert.Equal("published", (await registry.ReconcilePublicationAsync(second.Id)).State);
        Assert.Equal("features-2", (await registry.ActiveAsync(compatibility))!.Plan.Combination.Id);

        registry.BeginRollbackQuiesce(second.Id, []);
        quiet = PackageFixture.Quiet();
        await registry.ConfirmRollbackQuiescenceAsync(second.Id, quiet);
        await registry.PublishRollbackAsync(second.Id, quiet);
        registry.BeginRestart(second.Id);
        // Revision 3: the first activation published 1, the second 2, and the rollback publish 3.
        await registry.AcknowledgeReadyAsync(second.Id, true, true, 3, [new("cartridge.base", "1.0.0", "ready")]);

        active = await registry.ActiveAsync(compatibility);
        // The first combination is active again under the new revision, marked rollback_ready.
        Assert.Equal(("features-0", 3L, "rollback_ready"), (active!.Plan.Combination.Id, active.Registry.Revision, active.ActivationState));
        Assert.Equal("rollback_ready", registry.Status()!.State);
    }

    // Refusals: a stale revision, readiness that does not list exactly the base and the
    // modules, and a witness whose data changed between quiescence and publish.
    [Fact]
    public async Task Registry_refuses_stale_revisions_wrong_readiness_and_changed_data()
    {
        using var fixture = new PackageFixture();
        await new PackageStore(fixture.Store, fixture.Verifier).ImportSeedAsync(fixture.Plan("features-2"), fixture.Seed);
        var registry = new PackageRegistry(fixture.Store, fixture.Verifier);
        var compatibility = PackageFixture.Compatibility;

        // Expected revision 1 while the registry is still at 0.
        Assert.Equal("package_registry_changed", await RefusalAsync(() =>
            registry.PrepareAsync(fixture.Plan("features-2"), compatibility, 1, [])));
        var status = await registry.PrepareAsync(fixture.Plan("features-2"), compatibility, 0, []);
        registry.BeginQuiesce(status.Id);
        var quiet = PackageFixture.Quiet();
        registry.ConfirmQuiescence(status.Id, quiet);
        // Only DataSha256 differs from the confirmed witness, and that is enough for a refusal.
        Assert.Equal("package_quiescence_changed", await RefusalAsync(() =>
            registry.PublishAsync(status.Id, quiet with { DataSha256 = new string('b', 64) })));
        await registry.PublishAsync(status.Id, quiet);
        registry.BeginRestart(status.Id);
        // features-2 includes the store module, so readiness that names only the base is refused.
        Assert.Equal("package_readiness_invalid", await RefusalAsync(() =>
            registry.AcknowledgeReadyAsync(status.Id, true, true, 1, [new("cartridge.base", "1.0.0", "ready")])));
        // Readiness must name the base and every module; a module may report a state other than
        // ready, here setup.
        await registry.AcknowledgeReadyAsync(status.Id, true, true, 1,
            [new("cartridge.base", "1.0.0", "ready"), new("cartridge.store", "1.0.0", "setup")]);
        Assert.Equal("ready", registry.Status()!.State);
    }

    // The framework inventory comes from the runtime's deps.json, with identities (and
    // public-key tokens) read from the runtime files themselves.
    [Fact]
    public void Framework_inventory_lists_the_running_shared_framework()
    {
        var names = VerifiedSharedAssemblyLoader.FrameworkAssemblyNames();

        Assert.Contains("System.Private.CoreLib", names);
        Assert.Contains("System.Runtime", names);
        // The program's own libraries are not part of the framework list.
        Assert.DoesNotContain("LorroVel.Packaging", names);
    }

    // A shared library whose reference to a framework assembly carries the full public key
    // (not just its token) still matches that assembly and loads.
    [Fact]
    public async Task Shared_library_loads_when_a_reference_carries_the_full_public_key()
    {
        using var fixture = new PackageFixture();
        // A new name on each run, so the assembly cannot clash with one already loaded in the
        // process.
        var name = "Kit.FullKey" + Guid.NewGuid().ToString("N");
        var runtime = System.Reflection.Assembly.Load("System.Runtime").GetName();
        var md = new System.Reflection.Metadata.Ecma335.MetadataBuilder();
        // A metadata-only library: module, assembly definition, one reference and the required
        // <Module> type, with no methods or IL.
        md.AddModule(0, md.GetOrAddString(name + ".dll"), md.GetOrAddGuid(Guid.NewGuid()), default, default);
        md.AddAssembly(md.GetOrAddString(name), new Version(1, 0, 0, 0), default, default, 0, System.Reflection.AssemblyHashAlgorithm.Sha1);
        // The reference carries the full public key blob, marked with the PublicKey flag, instead
        // of a token.
        md.AddAssemblyReference(md.GetOrAddString("System.Runtime"), runtime.Version!, default, md.GetOrAddBlob(runtime.GetPublicKey()!),
            System.Reflection.AssemblyFlags.PublicKey, default);
        // <Module>'s field and method lists start at row 1, which is where they start when the
        // module has no fields and no methods.
        md.AddTypeDefinition(default, default, md.GetOrAddString("<Module>"), default,
            System.Reflection.Metadata.Ecma335.MetadataTokens.FieldDefinitionHandle(1), System.Reflection.Metadata.Ecma335.MetadataTokens.MethodDefinitionHandle(1));
        var pe = new System.Reflection.Metadata.BlobBuilder();
        new System.Reflection.PortableExecutable.ManagedPEBuilder(System.Reflection.PortableExecutable.PEHeaderBuilder.CreateLibraryHeader(),
            new System.Reflection.Metadata.Ecma335.MetadataRootBuilder(md), new System.Reflection.Metadata.BlobBuilder()).Serialize(pe);
        // Written into the fixture's seed, so the import below finds it beside the other archives.
        var manifest = PackageFixture.Archive(fixture.Seed, "cartridge.fullkey", "1.0.0", PackageKind.Shared, PackageFixture.Compatibility,
            [("code/" + name + ".dll", pe.ToArray())], [], []);
        // features-0 here holds base, contracts and runtime plus the new package, and is signed
        // again with the fixture key.
        var catalog = new PackageCatalog(1, "stable", 1, PackageFixture.Issued, PackageFixture.Issued.AddDays(30), [.. fixture.Manifests, manifest],
            [new PackageCombination("features-0", [.. fixture.Manifests[..3].Append(manifest).Select(m => new PackageReference(m.Id, m.Version))])]);
        var plan = PackagePlan.Select(fixture.Verifier.VerifyInstalled(PackageCatalogSigner.Sign(catalog, fixture.Key)), "features-0", PackageFixture.Compatibility);
        var installed = await new PackageStore(fixture.Store, fixture.Verifier).ImportSeedAsync(plan, fixture.Seed);

        // Only the fullkey package goes to the loader, inside an active selection built directly
        // in ready state.
        var loaded = VerifiedSharedAssemblyLoader.Load(new PackageActiveSelection(
            new PackageActiveRegistry(1, 1, Guid.NewGuid().ToString("N"), new string('a', 64), PackageFixture.Compatibility.DataSchema),
            plan, installed.Packages.Where(p => p.Manifest.Id == "cartridge.fullkey").ToArray(), [], "ready"));

        // The loader returns exactly one assembly, the generated library.
        Assert.Equal(name, Assert.Single(loaded).GetName().Name);
    }
}
