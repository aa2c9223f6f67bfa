/*
 * Deletes cached artwork files in the runtime metadata folder that no metadata record keeps. A
 * first pass builds a keep set from crop sidecars, 24-hex metadata JSON, standard cover and hero
 * PNGs and gallery image lists; any read or parse failure there aborts with nothing deleted. A
 * second pass deletes files whose names match the cache patterns but are not kept, in the root and
 * in gallery subfolders. It counts deletions, freed bytes and skips. Reparse points are neither
 * followed nor deleted.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorroVel;

/// <summary>
/// SkippedFiles also counts one for a whole pass that was aborted.
/// </summary>
public sealed record ArtworkCleanupResult(
    int DeletedFiles,
    long FreedBytes,
    int SkippedFiles);

public static class ArtworkCacheCleanup
{
    /// <summary>
    /// Deletion candidates in the root are 24-hex names, optionally with a cover or hero part and a
    /// 32-hex ".source" part, an image extension and an optional 32-hex tmp or bak suffix.
    /// </summary>
    private static readonly Regex ImageName = new(
        @"^[A-Fa-f0-9]{24}(?:(?:-cover|-hero)(?:-[a-f0-9]{32}\.source)?)?\.(?:png|jpe?g|webp)(?:\.[a-f0-9]{32}\.(?:tmp|bak))?$",
        RegexOptions.CultureInvariant);

    private static readonly Regex GalleryName = new(
        @"^[A-Fa-f0-9]{24}-gallery$",
        RegexOptions.CultureInvariant);

    public static ArtworkCleanupResult Run(string dataRoot)
    {
        // Errors that escape both passes are reported as (0, 0, 1) instead of thrown.
        try { return RunCore(dataRoot); }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        { return new(0, 0, 1); }
    }

    private static ArtworkCleanupResult RunCore(string dataRoot)
    {
        var root = Path.GetFullPath(Path.Combine(
            CartridgeRuntimeData.Root(dataRoot), "metadata"));
        // Nothing is done when the metadata folder is missing or is itself a reparse point.
        if (!Directory.Exists(root) || Linked(root)) return new(0, 0, 0);
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*.json"))
            {
                if (Linked(file)) continue;
                var name = Path.GetFileName(file);
                if (name.EndsWith(
                    ".crop.json",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // For "x.png.crop.json" the source is "x.png"; a sidecar whose source is gone
                    // keeps nothing.
                    var source = file[..^".crop.json".Length];
                    if (!File.Exists(source)) continue;
                    keep.Add(source);
                    using var crop = JsonDocument.Parse(
                        File.ReadAllText(file));
                    if (crop.RootElement.TryGetProperty(
                            "SourceFile",
                            out var sourceFile) &&
                        sourceFile.ValueKind == JsonValueKind.String)
                        KeepReference(
                            sourceFile.GetString(), root, keep);
                    continue;
                }
                // Other JSON files count only when named with exactly 24 hex characters.
                if (!Regex.IsMatch(
                        name,
                        @"^[A-Fa-f0-9]{24}\.json$"))
                    continue;
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                if (!document.RootElement.TryGetProperty(
                        "GameId",
                        out var gameId) ||
                    gameId.ValueKind != JsonValueKind.String)
                    continue;
                // Dropping the five characters of ".json" gives the shared prefix for the cover
                // and hero names.
                var prefix = file[..^5];
                var cover = prefix + "-cover.png";
                var hero = prefix + "-hero.png";
                if (File.Exists(cover)) keep.Add(cover);
                if (File.Exists(hero)) keep.Add(hero);
                // ArtworkPath is consulted only when the cover or the hero PNG is missing.
                if (!File.Exists(cover) || !File.Exists(hero))
                {
                    if (document.RootElement.TryGetProperty(
                            "ArtworkPath",
                            out var path) &&
                        path.ValueKind == JsonValueKind.String)
                        KeepReference(path.GetString(), root, keep);
                }
            }
            // Standard cover and hero PNGs are always kept, even without a matching metadata file.
            foreach (var file in Directory.EnumerateFiles(root, "*.png"))
                if (Regex.IsMatch(
                    Path.GetFileName(file),
                    @"^[A-Fa-f0-9]{24}-(?:cover|hero)\.png$"))
                    keep.Add(file);
            foreach (var gallery in Directory.EnumerateDirectories(root))
                if (GalleryName.IsMatch(Path.GetFileName(gallery)) &&
                    !Linked(gallery))
                    foreach (var json in Directory.EnumerateFiles(
                                 gallery,
                                 "*.json"))
                    {
                        if (Linked(json)) continue;
                        using var document = JsonDocument.Parse(
                            File.ReadAllText(json));
                        if (!document.RootElement.TryGetProperty(
                                "Images",
                                out var images) ||
                            images.ValueKind != JsonValueKind.Array) continue;
                        foreach (var image in images.EnumerateArray())
                            if (image.TryGetProperty(
                                    "Path",
                                    out var path) &&
                                path.ValueKind == JsonValueKind.String)
                                KeepReference(
                                    path.GetString(), root, keep);
                    }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                JsonException or ArgumentException or
                InvalidOperationException)
        { return new(0, 0, 1); }

        var deleted = 0;
        long bytes = 0;
        var skipped = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(root))
                if (ImageName.IsMatch(Path.GetFileName(file)))
                    DeleteOrphan(
                        file, keep, ref deleted, ref bytes, ref skipped);
            foreach (var directory in Directory.EnumerateDirectories(root))
                if (GalleryName.IsMatch(Path.GetFileName(directory)) &&
                    !Linked(directory))
                    foreach (var file in Directory.EnumerateFiles(directory))
                        if (Regex.IsMatch(
                            Path.GetFileName(file),
                            @"^(?:(?:LaunchBox|TheGamesDB|MobyGames)-)?[A-Fa-f0-9]{24,64}\.(?:jpe?g|png|webp|img)(?:\.[a-f0-9]{32}\.tmp)?$"))
                            DeleteOrphan(
                                file,
                                keep,
                                ref deleted,
                                ref bytes,
                                ref skipped);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // An enumeration failure stops the pass, but deletions already made are still
            // reported.
            skipped++;
        }
        return new(deleted, bytes, skipped);
    }

    private static bool Linked(string path) =>
        (File.GetAttributes(path) &
         FileAttributes.ReparsePoint) != 0;

    private static void KeepReference(
        string? path,
        string root,
        HashSet<string> keep)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Relative references resolve against the metadata root.
        var full = Path.GetFullPath(Path.IsPathFullyQualified(path)
            ? path
            : Path.Combine(root, path));
        // Only references strictly inside the root are kept; others are ignored.
        if (full.StartsWith(
            root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
            keep.Add(full);
    }

    private static void DeleteOrphan(
        string path,
        HashSet<string> keep,
        ref int deleted,
        ref long bytes,
        ref int skipped)
    {
        // Kept files and reparse points are left alone.
        if (keep.Contains(path) || Linked(path)) return;
        try
        {
            // The length is read before deleting so that freed bytes match what was removed, and a
            // failed delete counts as skipped.
            var length = new FileInfo(path).Length;
            File.Delete(path);
            deleted++;
            bytes += length;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            skipped++;
        }
    }
}
