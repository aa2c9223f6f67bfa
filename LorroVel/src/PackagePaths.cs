/*
 * Keeps downloaded packages on disk checkable. PackagePaths confines relative names to a root,
 * writes JSON through a temporary file and rename, hashes with SHA-256 and probes a drive.
 * DownloadInstallationJournal keeps one intent file per job under a lock and upgrades format-1
 * entries. DownloadPackageVerification reads the manifest and accepts a package only when each
 * file resolves inside the root, appears once, is complete and matches its size and hash.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
namespace LorroVel;
/// <summary>
/// ValidateAsync accepts only Format 1 with a non-empty Files list.
/// </summary>
public sealed record PackageManifest(int Format, string PackageId, string JobId, long PostId, string Title, string Kind, string? Version, string Variant, IReadOnlyList<DownloadFile> Files, string? GameId = null, string? RequiredVersion = null);
public static class PackagePaths
{
	public const string Incoming = ".cartridge-incoming", Manifest = "cartridge-package.json";
	public static string SafeFile(string root, string relative)
	{
		// Each segment, split on either slash, must be non-empty, not '.' or '..', free of
		// forbidden characters, not ending in dot or space, and not a device name such as NUL or
		// COM1.txt; empty segments catch leading or doubled slashes.
		if (string.IsNullOrWhiteSpace(relative) || relative.Length > 240 || relative.Any(char.IsControl) || relative.Replace('\\', '/').Split('/').Any(p => p.Length == 0 || p == "." || p == ".." || p.IndexOfAny([':', '*', '?', '<', '>', '|', '"']) >= 0 || p.EndsWith('.') || p.EndsWith(' ') || System.Text.RegularExpressions.Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))) throw new InvalidDataException("Pakken indeholder en ugyldig filsti.");
		// The appended separator stops a sibling like root2 from passing as root.
		var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!full.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pakken skriver uden for sin mappe."); GameFilePaths.EnsureNoLinks(full); return full;
	}
	public static void Write<T>(string path, T data)
	{
		// The temp file sits beside the target so the move is a same-folder rename.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		// Flush(true) reaches disk before the move, so readers see the old file or the complete
		// new one; finally removes a leftover temp after failure.
		try { using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, data); s.Flush(true); } File.Move(temp, path, true); }
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}
	/// <summary>
	/// A missing file yields null; shared write and delete let a concurrent Write rename over it.
	/// </summary>
	public static T? Read<T>(string path)
	{ if (!File.Exists(path)) return default; using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return JsonSerializer.Deserialize<T>(f); }
	public static async Task<string> HashAsync(string path, CancellationToken ct, Action<long>? progress = null)
	{
		// BufferSize 1 disables FileStream buffering, since reads go into a pooled 1 MiB array.
		await using var f = new FileStream(path, new FileStreamOptions { Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read, BufferSize = 1, Options = FileOptions.SequentialScan | FileOptions.Asynchronous });
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); var buffer = ArrayPool<byte>.Shared.Rent(1048576);
		// progress gets the running total, e.g. 1048576 then 2097152; the hex is uppercase, so
		// callers compare ignoring case.
		try { long bytes = 0; int read; while ((read = await f.ReadAsync(buffer.AsMemory(0, 1048576), ct)) != 0) { hash.AppendData(buffer, 0, read); bytes += read; progress?.Invoke(bytes); } return Convert.ToHexString(hash.GetHashAndReset()); }
		finally { ArrayPool<byte>.Shared.Return(buffer); }
	}
	[DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceEx", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool GetDiskFreeSpaceEx(string path,out ulong available,out ulong total,out ulong free);
	/// <summary>
	/// On Windows, a negative required is treated as zero; the probe is written, renamed and
	/// reread, and both names are deleted whether or not it passed.
	/// </summary>
	public static void Probe(string root, long required)
	{ if (!Path.IsPathFullyQualified(root) || !Directory.Exists(root)) throw new IOException("Netværksdrevet er ikke tilgængeligt."); GameFilePaths.EnsureNoLinks(root); if (OperatingSystem.IsWindows()) { if (!GetDiskFreeSpaceEx(root, out var bytesAvailable, out _, out _)) throw new IOException("Netværksdrevets plads kunne ikke kontrolleres."); if (bytesAvailable < (ulong)Math.Max(0, required)) throw new InvalidDataException("Der er ikke plads nok på netværksdrevet."); } var incoming = Path.Combine(root, Incoming); GameFilePaths.EnsureNoLinks(incoming); Directory.CreateDirectory(incoming); var probe = Path.Combine(incoming, ".probe-" + Guid.NewGuid().ToString("N")); try { File.WriteAllText(probe, "Cartridge"); File.Move(probe, probe + ".ok"); if (File.ReadAllText(probe + ".ok") != "Cartridge") throw new IOException("Skriveprøven fejlede."); } finally { if (File.Exists(probe)) File.Delete(probe); if (File.Exists(probe + ".ok")) File.Delete(probe + ".ok"); } }
}
public sealed record DownloadInstallIntent(string JobId,string GameId,string State,bool InstallAfterDownload,string Message,int Format=1,string? LegacyState=null,bool? LegacyInstallAfterDownload=null);
public sealed class DownloadInstallationJournal(string dataRoot)
{
	readonly object _gate=new();string Folder=>Path.Combine(dataRoot,"download-installations");string PathFor(string id)=>Path.Combine(Folder,GameSaveSettingsStore.Key(id)+".json");
	public DownloadInstallIntent? Find(string id){lock(_gate)return PackagePaths.Read<DownloadInstallIntent>(PathFor(id));}
	/// <summary>
	/// A file that fails to parse throws out of the whole listing.
	/// </summary>
	public IReadOnlyList<DownloadInstallIntent> All(){lock(_gate)return Directory.Exists(Folder)?Directory.GetFiles(Folder,"*.json").Select(PackagePaths.Read<DownloadInstallIntent>).OfType<DownloadInstallIntent>().ToArray():[];}
	public void Save(DownloadInstallIntent intent){lock(_gate)PackagePaths.Write(PathFor(intent.JobId),intent);}
	/// <summary>
	/// All and Save re-enter _gate on the same thread, which C# lock allows.
	/// </summary>
	public int RetireGameInstallation()
	{
		lock(_gate)
		{
			int retired=0;
			foreach(var job in All()) if(job.Format<2)
				{
					bool automaticPhase=job.State is "installing" or "unknown" or "retry" or "recovery",waitingPhase=job.State is "waiting" or "queued";
					// Automatic phases become review_required, waiting phases retired, others keep
					// their state; install-after-download is switched off and old values kept in
					// the Legacy fields, so Format 2 makes reruns skip it.
					Save(job with{Format=2,LegacyState=job.State,LegacyInstallAfterDownload=job.InstallAfterDownload,InstallAfterDownload=false,State=automaticPhase?"review_required":waitingPhase?"retired":job.State,Message=automaticPhase?"Den tidligere spilinstallation kræver gennemgang. Journal og recovery er bevaret; ingen automatisk genkørsel eller gendannelse.":waitingPhase?"Cartridge henter spilfiler, men installerer, opdaterer og afinstallerer ikke spil. Åbn mappen, installér selv, og registrér spillets startfil i biblioteket.":job.Message});retired++;
				}
			return retired;
		}
	}
}
public static class DownloadPackageVerification
{
	public static async Task<PackageManifest> ValidateAsync(string root, CancellationToken ct)
	{
		GameFilePaths.EnsureNoLinks(root);
		var manifest = PackagePaths.Read<PackageManifest>(Path.Combine(root, PackagePaths.Manifest)) ?? throw new InvalidDataException("Pakkemanifestet mangler.");
		if (manifest.Format != 1 || manifest.Files.Count == 0) throw new InvalidDataException("Ugyldigt pakkemanifest.");
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Checks short-circuit, so cheap ones reject an entry before hashing; a path already seen,
		// ignoring case, fails as a duplicate.
		foreach (var file in manifest.Files)
		{ var path = PackagePaths.SafeFile(root, file.Name); if (!paths.Add(path) || !file.Complete || file.LocalSha256 is null || !File.Exists(path) || new FileInfo(path).Length != file.ExpectedBytes || !file.LocalSha256.Equals(await PackagePaths.HashAsync(path, ct), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Pakken mangler en fil eller er ændret."); }
		return manifest;
	}
}
