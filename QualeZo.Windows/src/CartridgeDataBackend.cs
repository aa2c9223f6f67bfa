/*
 * Routes versioned cartridge data requests to a data service or to a setup lifecycle and turns
 * each outcome into a reply. HandleAsync checks the version, then builds a canonical request
 * holding only the fields the operation allows. It rejects any request that differs from that
 * canonical form. Accepted requests run on the service, or on the lifecycle when preparing.
 * Expected failures become a review-required reply, while caller cancellation propagates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorroVel;

namespace QualeZo.Windows;

public sealed class CartridgeDataBackend
{
	private CartridgeDataService data;
	private CartridgeSetupLifecycle lifecycle;

	#region Lifecycle

	/// <summary>Initializes a new instance of the <see cref="CartridgeDataBackend"/> class.</summary>
	/// <param name="data">The data.</param>
	/// <param name="lifecycle">The lifecycle.</param>
	public CartridgeDataBackend(CartridgeDataService data, CartridgeSetupLifecycle lifecycle)
	{
		this.data = data;
		this.lifecycle = lifecycle;
	}

	#endregion Lifecycle

	#region Methods

	/// <summary>Handles the async.</summary>
	/// <param name="request">The request.</param>
	/// <param name="ct">The ct.</param>
	/// <returns>Aktuelle LorroVel.CartridgeReply.</returns>
	public async Task<CartridgeReply> HandleAsync(CartridgeRequest request, CancellationToken ct)
	{
		// Only version 1 is accepted; any other version is refused before the operation is
		// examined.
		if (request.Version != 1)
		{
			return new CartridgeReply(false, "unsupported_version");
		}

		// An unknown operation or a missing required field yields null. A "data.status" request
		// that also sets BackupId yields a canonical copy with BackupId null, so the two differ
		// and the request is refused.
		CartridgeRequest? valid = request.Operation switch
		{
			"data.status" => new(1, request.Operation),
			"data.import" when request.Source is not null => new(1, request.Operation, Source: request.Source, AlphaIncludePlayers: request.AlphaIncludePlayers),
			"data.export" when request.BackupId is not null && request.BackupFolder is not null => new(1, request.Operation, BackupId: request.BackupId, BackupFolder: request.BackupFolder),
			"data.copy.resume" when request.BackupId is not null => new(1, request.Operation, BackupId: request.BackupId),
			"data.prepare" when request.DataTask is not null && request.SetupRevision is { } revision => new(1, request.Operation, SetupRevision: revision, ConfirmationId: request.ConfirmationId, DataTask: request.DataTask),
			_ => null
		};

		if (valid is null || request != valid)
		{
			return new CartridgeReply(false, "invalid_data_request");
		}

		try
		{
			// Checked before dispatch so that no operation starts once the caller has cancelled.
			if (ct.IsCancellationRequested)
			{
				throw new OperationCanceledException(ct);
			}

			// "data.prepare" reaches the lifecycle only when the service reports data work as
			// available.
			return request.Operation switch
			{
				"data.status" => new CartridgeReply(true, "data", Data: data.Status()),
				"data.import" when request.Source is not null => data.BeginImport(request.Source, request.AlphaIncludePlayers),
				"data.export" when request.BackupId is not null && request.BackupFolder is not null => data.BeginExport(request.BackupId, request.BackupFolder),
				"data.copy.resume" when request.BackupId is not null => data.Resume(request.BackupId),
				"data.prepare" when request.DataTask is not null && request.SetupRevision is { } revision => data.Available
					? await lifecycle.PrepareDataAsync(revision, request.DataTask, request.ConfirmationId, ct)
					: new CartridgeReply(false, "data_copy_unavailable", "Kontrolleret dataarbejde er ikke tilgængeligt i denne session."),
				_ => new CartridgeReply(false, "invalid_data_request")
			};
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Only cancellation from the caller's own token is rethrown; any other exception that
			// CartridgeDataService.Expected accepts falls to the next handler.
			throw;
		}
		catch (Exception ex) when (CartridgeDataService.Expected(ex))
		{
			return new CartridgeReply(false, "data_review_required", "Kopien kunne ikke afsluttes sikkert. Filer og journaler er bevaret. Tilslut samme drev, læs status, og vælg kun Genoptag for en kendt kopi.");
		}
	}

	#endregion Methods
}
