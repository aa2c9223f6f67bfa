/*
 * Holds download settings: destination folder, how many games download at once, and a pause flag;
 * the parameterless constructor defaults the destination to the user's Downloads folder.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using LorroVel.ModuleContracts;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
namespace LorroVel;
[method: JsonConstructor]
public sealed record DownloadSettings(string DestinationRoot, int ConcurrentGames = 2, bool Paused = false)
{
	public DownloadSettings() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")) { }
}
