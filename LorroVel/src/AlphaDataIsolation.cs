/*
 * Keeps Alpha and Prod installations from sharing player data or save folders. On an Alpha
 * install, a candidate root must sit inside Alpha's own local root, must not be on a UNC path or
 * network drive, and must not overlap any folder that Prod has recorded under the stable device
 * root. On a non-Alpha install, the root only has to stay clear of the folder that holds the Alpha
 * save root. Every overlap test is done on the path text and, on Windows, also by native folder
 * identity.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LorroVel;

public static class AlphaDataIsolation
{
    public const string NoSaves = "alpha:confirmed-no-saves";
    /// <summary>
    /// Returns true only when the review file exists, reads within 65536 bytes, deserializes, has
    /// NoSaves set and its GameId equals the requested game exactly, so a review filed under
    /// another game's key gives false.
    /// </summary>
    public static bool ConfirmedNoSaves(string device, string game)
    {
        var path=Path.Combine(device,"alpha-save-review",GameSaveSettingsStore.Key(game)+".json");
        return File.Exists(path) && PlayerDataFormat.Deserialize<NoSaveReview>(CartridgeSetup.Read(path,65536))is {} review && review.NoSaves && review.GameId==game;
    }
    public static void PlayerRoot(string root)
    {
        // The non-Alpha branch tests against the parent of AlphaSaveRoot, so the whole Alpha area
        // is excluded and no containment check applies.
        if(!RalnodorInstallation.Current.IsAlpha) { Separate(root,Path.GetDirectoryName(RalnodorInstallation.Current.AlphaSaveRoot)!); return; }
        Within(root,RalnodorInstallation.Current.PlayerDataRoot);
        var pointer=PlayerDataBinding.LocationPath(RalnodorInstallation.Current.StableDeviceRoot);
        // The location pointer is optional; without it, only the containment check constrains the
        // player root.
        if(File.Exists(pointer))Separate(root,PlayerDataFormat.Deserialize<PlayerDataLocation>(CartridgeSetup.Read(pointer,16384)).Root);
    }
    public static void SaveRoot(string root)
    {
        ValidateSaveRoot(root,RalnodorInstallation.Current);
    }

    /// <summary>
    /// Takes the profile explicitly, so the same checks can run against a profile other than
    /// Current.
    /// </summary>
    internal static void ValidateSaveRoot(string root,RalnodorInstallationProfile installation)
    {
        if(!installation.IsAlpha) { Separate(root,Path.GetDirectoryName(installation.AlphaSaveRoot)!); return; }
        Within(root,installation.AlphaSaveRoot);
        var device=installation.StableDeviceRoot;
        var claims=Path.Combine(device,"current-save-location-claims.json");
        // Bound and check the claim schema before use; a malformed claim file fails instead of being treated as no claims.
        if(File.Exists(claims))
        {
            var value=JsonSerializer.Deserialize<PhysicalClaim[]>(CartridgeSetup.Read(claims,4194304))??throw new InvalidDataException("Prod-saveplaceringer kræver gennemgang.");
            // A null claim, a null folder list, more than 4096 claims, or more than 4096 folders
            // in one claim rejects the whole file.
            if(value.Length>4096||value.Any(p=>p is null||p.Folders is null||p.Folders.Length>4096))throw new InvalidDataException("Prod-saveplaceringer kræver gennemgang.");
            foreach(var claim in value)foreach(var folder in claim.Folders)Separate(root,folder);
        }
        foreach(var(dir,pattern)in new[]{("save-settings","*.json"),("save-discovery","*.json"),("playthrough-state","*-folders.json")})
        {
            // CheckPath runs before the existence test, so a bad folder path throws even when the
            // folder is absent.
            var folder=Path.Combine(device,dir);PlaythroughLibrary.CheckPath(folder);
            if(!Directory.Exists(folder))continue;
            foreach(var file in Directory.EnumerateFiles(folder,pattern))
            {
                var text=CartridgeSetup.Read(file,4194304);
                if(dir=="save-settings")Separate(root,(JsonSerializer.Deserialize<GameSaveSettings>(text)??throw new InvalidDataException("Prod-saveindstillinger kræver gennemgang.")).Folder);
                else if(dir=="playthrough-state")
                    foreach(var path in JsonSerializer.Deserialize<string[]>(text)??throw new InvalidDataException("Prod-saveplaceringer kræver gennemgang."))Separate(root,path);
                else
                {
                    var discovery=JsonSerializer.Deserialize<SaveDiscovery>(text)??throw new InvalidDataException("Prod-saveplaceringer kræver gennemgang.");
                    // Paths is required but Folders is optional; paths are file paths, so only
                    // fully qualified ones are kept and reduced to their directories.
                    if(discovery.Paths is null||discovery.Paths.Count>100000||discovery.Folders?.Count>4096)throw new InvalidDataException("Prod-saveplaceringer kræver gennemgang.");
                    foreach(var path in (discovery.Folders??[]).Concat(discovery.Paths.Where(Path.IsPathFullyQualified).Select(p=>Path.GetDirectoryName(p)!)))Separate(root,path);
                }}
        }
    }
    /// <summary>
    /// Throws on textual overlap first, and only then pays for the native identity lookup on
    /// Windows.
    /// </summary>
    private static void Separate(string root,string previous)
    {
        previous=ProfileSaveWorkspace.Validate(previous);
        if(SaveBackupSettingsStore.Overlaps(root,previous))
            throw new InvalidOperationException("Placeringen tilhører den anden installation. Prod og Alpha kræver separate mapper.");
        // Native identity catches same-device remote drive-letter/root overlap that text-only containment would miss.
        if(OperatingSystem.IsWindows())
            using(var identities=new MigrationFolderIdentities())
            if(MigrationFolderIdentities.Overlaps(identities.Describe(root),identities.Describe(previous)))
                throw new InvalidOperationException("Prod og Alpha må ikke dele fysiske spillerdata eller saveplaceringer.");
    }
    private static void Within(string path,string root)
    {
        path=CartridgeFolderValidation.Normalize(path);root=CartridgeFolderValidation.Normalize(root);PlaythroughLibrary.CheckPath(path);PlaythroughLibrary.CheckPath(root);
        // Appending the separator keeps siblings apart: with root C:\Alpha, C:\Alpha2\x fails the
        // prefix test while C:\Alpha\x passes.
        if(!path.Equals(root,StringComparison.OrdinalIgnoreCase)&&!path.StartsWith(Path.TrimEndingDirectorySeparator(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Alpha kræver sin egen lokale testmappe. Prod og netværksmapper kan ikke bruges som writer.");
        // A path inside the root is still rejected when it resolves to UNC or a network drive.
        if(new Uri(path).IsUnc||(OperatingSystem.IsWindows()&&new DriveInfo(Path.GetPathRoot(path)!).DriveType==DriveType.Network))
            throw new InvalidOperationException("Alpha kræver lokale testdata.");
    }
    private sealed record NoSaveReview(string GameId,bool NoSaves);

    private sealed record PhysicalClaim(string GameId,string[] Folders);
}
