using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QualeZo.Windows;
using ReleaseStub;

namespace Kit.Tests.Kit;

/// <summary>The update of a bundled install: the release feed named by Updates:ReleasesUrl, download, check, launch.</summary>
[Collection(KitHostCollection.Name)]
public sealed class KitUpdateTests
{
    [Fact]
    public async Task A_newer_release_is_downloaded_verified_and_handed_to_the_update_launcher_and_a_false_digest_is_refused()
    {
        await using var releases = new ReleaseServer();
        var installer = Enumerable.Range(0, 70_000).Select(index => (byte)(index * 7)).ToArray();
        releases.Publish("0.3.0", installer);
        var downloads = Directory.CreateTempSubdirectory("kit-updates-").FullName;
        try
        {
            // The service as the host registers it, with its download folder under the test's root
            // instead of the user's application data.
            await using var kit = await KitWindow.StartHostAsync(
                settings: new Dictionary<string, string?> { [GitHubUpdateService.ReleasesUrlKey] = releases.Releases.AbsoluteUri },
                services: services => services.AddSingleton(provider => new GitHubUpdateService(
                    provider.GetRequiredService<IConfiguration>()[GitHubUpdateService.ReleasesUrlKey],
                    provider.GetRequiredService<IUpdateLauncher>(), new HttpClient(), () => downloads, new Version(0, 2, 0))));
            await KitWindow.WithViewModel(kit, async model =>
            {
                Assert.True(model.UpdateAvailable);
                model.NavigateCommand.Execute("settings");
                await model.CheckForUpdateCommand.ExecuteAsync(null);
                Assert.Equal("Version 0.3.0 er klar til installation.", model.UpdateMessage);
                await model.InstallUpdateCommand.ExecuteAsync(null);
                // The verified installer is handed to WindowsUpdateLauncher, which starts it only on
                // Windows (and then has App.RequestExitForUpdate close the Kit).
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(downloads, "QualeZo-0.3.0-Setup.exe")));
                if (!OperatingSystem.IsWindows()) Assert.Equal("Opdateringen kunne ikke installeres: windows_required", model.UpdateMessage);
                Assert.True(model.UpdateAvailable);

                releases.Publish("0.4.0", installer, digest: new string('0', 64));
                await model.CheckForUpdateCommand.ExecuteAsync(null);
                await model.InstallUpdateCommand.ExecuteAsync(null);
                Assert.Equal("Den hentede opdatering kunne ikke bekræftes og er slettet.", model.UpdateMessage);
                Assert.Equal(2, releases.Downloads);
            });
            Assert.Equal(["QualeZo-0.3.0-Setup.exe"], Directory.GetFiles(downloads).Select(Path.GetFileName));
        }
        finally { Directory.Delete(downloads, true); }
    }
}
