/*
 * Checks one versioned cartridge request against a series of gates and then sends it to the
 * handler for its operation string. Each handler returns a reply with a success flag and a reason
 * code. The gates run in a fixed order: version, installation policy, a pending setup restart,
 * missing player-save configuration, player-data reads, and store or download routing. Game-id
 * validation and resolution come after those gates. Only requests that pass every gate reach the
 * final switch, and operations it does not match get an "unknown_operation" reply.
 */
using System.Text.Json;
using LorroVel;

namespace QualeZo.Windows;

public sealed partial class CartridgeCoordinator : IDisposable
{
	/// <summary>
	/// Returns a failure reply at the first gate that refuses the request, so each later gate can
	/// assume the earlier ones passed; for example, a request with version 2 is refused before its
	/// operation is looked at.
	/// </summary>
	public async Task<LorroVel.CartridgeReply> HandleAsync(
		LorroVel.CartridgeRequest request,
		CancellationToken ct)
	{
		if (request.Version != 1)
		{
			return new LorroVel.CartridgeReply(
				false,
				"unsupported_version");
		}
		// This check comes before the restart and setup gates, so an operation it rejects always
		// gets the policy's rejection reply, whatever the setup state.
		if (LorroVel.GameInstallationPolicy.Rejects(request.Operation))
		{
			return LorroVel.GameInstallationPolicy.Rejection();
		}
		// The whole `is ... or ...` pattern is the left side of `&&`, so RestartPending is only
		// queried for the listed operations; reads such as "game.status" still pass while a
		// restart is pending.
		if (request.Operation is "game.launch" or "game.resume" or "game.play"
				or "profile.select" or "players.select"
				or "download.start" or "download.redownload" or "download.resume"
				or "download.enqueue" or "download.restart"
				or "game.restore_commit"
				or "game.saves.create" or "game.saves.rename" or "game.saves.select"
				or "game.saves.copy" or "game.saves.resolve" or "game.saves.configure"
				or "archive.organize" or "archive.folder.rename"
			&& LorroVel.CartridgeSetup.RestartPending(_deviceRoot))
		{
			return new LorroVel.CartridgeReply(false, "setup_restart_pending", "Cartridge er ved at genstarte med dine gemte valg.");
		}
		// `&&` binds tighter than `||`, so this reads: saves unconfigured AND (a "game." operation
		// outside the exempt list OR a profile/players selection). Status, metadata, artwork and
		// content refresh stay usable before setup.
		if (_saves is UnconfiguredPlayerSaves &&
			(request.Operation.StartsWith("game.", StringComparison.Ordinal) &&
				request.Operation is not ("game.status" or "game.acknowledge_unknown"
					or "game.metadata.search" or "game.metadata.select"
					or "game.content.refresh"
					or "game.metadata.refresh"
					or "game.artwork.list" or "game.artwork.search"
					or "game.artwork.import") ||
			 request.Operation is "profile.select" or "players.select"))
		{
			return new LorroVel.CartridgeReply(false, "setup_required", "Vælg Spillerdata i opsætningen først. Dine tidligere filer er bevaret.");
		}
		// Player-data reads are answered here, before the game-id check, so they skip id
		// validation and resolution.
		if (_playerReads is not null && LorroVel.CartridgeReadOperations.IsPlayerDataRead(request.Operation))
			return _playerReads.Handle(request);
		// Store, download and "game.versions" requests go straight to the store service, ahead of
		// the game-id check. If there is no store service, they get "store_unavailable".
		if (request.Operation.StartsWith("store.", StringComparison.Ordinal) ||
			request.Operation.StartsWith("download.", StringComparison.Ordinal) ||
			request.Operation == "game.versions")
		{
			if (_storeService is null)
				return new LorroVel.CartridgeReply(false, "store_unavailable");
			return await _storeService.HandleAsync(request, ct);
		}
		// The listed operations don't need a game id. Every other operation needs a non-blank id
		// of at most 256 characters, so a 300-character id gets "invalid_game_id".
		if (request.Operation is not ("catalog.refresh" or "catalog.running" or "metadata.status"
			or "metadata.configure" or "display.list" or "archive.scan" or "archive.organize" or "profile.select"
			or "players.select"))
		{
			if (string.IsNullOrWhiteSpace(request.GameId) || request.GameId.Length > 256)
			{
				return new LorroVel.CartridgeReply(false, "invalid_game_id");
			}
		}
		// Any non-empty id, even on an exempt operation, is replaced with the catalog's resolved
		// id, so the handlers below receive the resolved form.
		if (request.GameId?.Length > 0)
		{
			request = request with { GameId = _catalog.ResolveId(request.GameId) };
		}
		// Some operations share a handler: "game.launch" and "game.play" both call LaunchAsync,
		// and the two select operations both call SelectProfileAsync. SaveMaintenanceAsync's flag
		// separates backup (false) from configure (true).
		return request.Operation switch
		{
			"profile.select" => await SelectProfileAsync(request, ct),
			"players.select" => await SelectProfileAsync(request, ct),
			"archive.scan" => await ScanArchivesAsync(ct),
			"archive.organize" or "archive.folder.rename" => await ManageArchiveFoldersAsync(request, ct),
			"catalog.refresh" => await RefreshMetadataAsync(ct),
			"catalog.running" => new LorroVel.CartridgeReply(
				true,
				"running_games",
				RunningGameIds: _catalog.All()
					.Where(_runtime.HasFocusableWindow)
					.Select(game => game.Id)
					.ToArray()),
			"metadata.status" => new LorroVel.CartridgeReply(
				true,
				"metadata_available",
				"Spiloplysninger kræver ingen API-nøgle."),
			"metadata.configure" => new LorroVel.CartridgeReply(
				false,
				"metadata_configuration_retired",
				"Spiloplysninger kræver ingen API-nøgle."),
			"game.metadata.refresh" => await RefreshMetadataAsync(
				request.GameId,
				ct),
			"game.metadata.search" => await SearchMetadataAsync(
				request,
				ct),
			"game.metadata.select" => await SelectMetadataAsync(
				request,
				ct),
			"game.artwork.list" => await ArtworkAsync(
				request.GameId,
				request.RefreshArtwork,
				ct),
			"game.artwork.search" or "game.artwork.import" => await WebArtworkAsync(
				request,
				ct),
			"game.content.refresh" => await ContentAsync(
				request,
				ct),
			"display.list" => new LorroVel.CartridgeReply(
				true,
				"displays",
				Displays: _displays.List()),
			"game.status" => Status(request.GameId),
			"game.saves.current" => await CurrentSavedGameAsync(
				request.GameId,
				ct),
			"game.resume" => Resume(request.GameId),
			"game.acknowledge_unknown" => AcknowledgeUnknown(
				request.GameId),
			"game.launch" => await LaunchAsync(
				request.GameId,
				ct,
				request.SaveOwnerId),
			"game.play" => await LaunchAsync(
				request.GameId,
				ct,
				request.SaveOwnerId),
			"game.finish" => await FinishAsync(
				request.GameId,
				ct),
			"game.versions" => await VersionsAsync(
				request.GameId,
				ct),
			"game.saves.versions" => await VersionsAsync(
				request.GameId,
				ct),
			"game.backup" => await SaveMaintenanceAsync(
				request,
				false,
				ct),
			"game.saves.configure" => await SaveMaintenanceAsync(
				request,
				true,
				ct),
			"game.saves.list" or "game.saves.copy" or "game.saves.resolve"
				or "game.saves.create" or "game.saves.rename" or "game.saves.select" =>
				await ManageSavesAsync(request, ct),
			"game.profile.recover" => await RecoverProfileAsync(
				request.GameId,
				ct),
			"game.restore_preview" => await RestorePreviewAsync(
				request.GameId,
				request.BackupId,
				ct),
			"game.restore_commit" => await RestoreCommitAsync(
				request.GameId,
				request.ConfirmationId,
				ct),
			_ => new LorroVel.CartridgeReply(false, "unknown_operation")
		};
	}
}
