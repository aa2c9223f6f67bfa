namespace LorroVel.Packaging;

/// <summary>
/// Serves a plan's archives from the installer seed folder instead of the network: the archive
/// URL is mapped back to its package and read from &lt;seed&gt;/&lt;id&gt;-&lt;version&gt;.zip. The
/// store then checks size and hash exactly as for a download.
/// </summary>
internal sealed class LocalPackageSeed(PackagePlan plan, string seedDirectory) : IPackageTransport
{
    private readonly string _seed = Path.GetFullPath(seedDirectory);

    public async Task CopyAsync(Uri source, Stream destination, long maximumBytes,
        CancellationToken cancellationToken)
    {
        var matches = plan.Packages
            .Where(p => PackageRules.Https(p.Manifest.ArchiveUrl, false) == source)
            .ToArray();
        // Two packages sharing one archive URL would make the file choice ambiguous.
        if (matches.Length != 1) throw new PackageException("package_seed_missing");
        var manifest = matches[0].Manifest;
        var path = Path.Combine(_seed, manifest.Id + "-" + manifest.Version + ".zip");
        PackagePaths.Check(path);
        FileStream input;
        try
        {
            input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
        }
        catch (FileNotFoundException) { throw new PackageException("package_seed_missing"); }
        catch (DirectoryNotFoundException) { throw new PackageException("package_seed_missing"); }
        await using (input)
        {
            if (input.Length > maximumBytes) throw new PackageException("package_archive_size");
            var buffer = new byte[81920];
            long copied = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)) != 0)
            {
                // Counted while copying as well, in case the file grows after the length check.
                copied += read;
                if (copied > maximumBytes) throw new PackageException("package_archive_size");
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
    }
}
