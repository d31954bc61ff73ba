/*
 * Coordinates license changes between a license server and the local LicenseService: starting a
 * trial, activating a key or offline license text, and checking status. Each changing operation
 * holds _gate, so only one runs at a time. Any license text the server returns is verified before
 * it is stored, state is persisted through licenses.UpdateAsync, and Signal then wakes a waiter in
 * WaitForChangeAsync. A check that reports Blocked or Deleted removes an online-activated license
 * and writes an audit entry. Trial, key activation and check throw when the server client is not
 * configured.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Norvalix.Api.Auditing;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Infrastructure;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using Norvalix.Licensing.Online;
using System.Net.Http.Json;
using System.Security.Claims;

namespace Norvalix.Api.Licensing;

public sealed class OnlineLicenseManager(
	LicenseService licenses,
	LicenseServerClient server,
	IServiceScopeFactory scopes,
	TimeProvider time,
	ILogger<OnlineLicenseManager> logger)
{
	/// <summary>
	/// Input that fails key normalization, lacks the WPL1 prefix and is at most this long is
	/// rejected as a bad key instead of being tried as offline license text.
	/// </summary>
	const int MaxKeyInputLength = 32;
	/// <summary>
	/// Serializes every license-changing operation. It is not reentrant, so ActivateAsync hands off
	/// to ActivateKeyAsync before taking it, and ActivateKeyAsync acquires it itself.
	/// </summary>
	readonly SemaphoreSlim _gate = new(1, 1);
	/// <summary>
	/// The maximum count of 1 makes several signals before a wait collapse into a single wakeup.
	/// </summary>
	readonly SemaphoreSlim _changed = new(0, 1);

	public bool Enabled => server.IsConfigured;
	static string MachineName => Environment.MachineName;

	/// <summary><paramref name="timeout"/> keçənə və ya bu proses lisenziyanı dəyişənə qədər gözləyir.</summary>
	internal async Task<bool> WaitForChangeAsync(TimeSpan timeout, CancellationToken ct) =>
		await _changed.WaitAsync(timeout, ct);

	/// <summary>Sınaq lisenziyası lisenziya serverindən alınır. Aktiv lisenziyanı əvəz etmir.</summary>
	public async Task<LicenseOperationResult> StartTrialAsync(string companyName, CancellationToken ct)
	{
		EnsureEnabled();
		await _gate.WaitAsync(ct);
		try
		{
			var current = licenses.Activated;
			// A trial is refused only while a non-trial license still allows writes, so an expired
			// paid license or an existing trial can be replaced.
			if (current is { Plan: not LicensePlan.Trial } && LicenseStateCalculator.Calculate(current.ToInfo(), licenses.Now(time)).IsWriteAllowed)
				throw LicenseErrors.AlreadyActive();

			var response = await server.TrialAsync(
				new TrialRequest(licenses.MachineId, MachineName, AppInfo.Version, companyName), ct);
			// Only Active is accepted for a trial. Any other status is logged and reported as a
			// server error.
			if (response.Status != OnlineLicenseStatus.Active)
			{
				logger.LogWarning("Sınaq sorğusuna gözlənilməz cavab: {Status}.", response.Status);
				throw LicenseErrors.ServerError();
			}
			var (compact, document) = VerifyServerLicense(response);
			await licenses.UpdateAsync(s => s.WithLicense(compact, document), ct);
			Signal();
			return new LicenseOperationResult(LicenseOperationKind.Trial, response.Status, document, null, null);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>Açar formatındakı mətni onlayn aktivləşdirir, qalanını oflayn lisenziya kimi qəbul edir.</summary>
	public async Task<LicenseOperationResult> ActivateAsync(string licenseText, CancellationToken ct)
	{
		var input = licenseText.Trim();
		if (OnlineLicenseKey.TryNormalize(input, out var key))
			return await ActivateKeyAsync(key, ct);
		// For example, "ABC" (3 characters, no prefix) fails here with KeyInvalid, while a
		// 40-character text goes on to offline verification.
		if (!input.StartsWith("WPL1", StringComparison.OrdinalIgnoreCase)
			&& input.Length <= MaxKeyInputLength)
			throw LicenseErrors.KeyInvalid();

		await _gate.WaitAsync(ct);
		try
		{
			// Offline activation needs no server, so EnsureEnabled is not called on this path.
			var document = await licenses.ActivateOfflineAsync(input, ct);
			Signal();
			return new LicenseOperationResult(LicenseOperationKind.Offline, null, document, null, null);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>Bu kompüterdəki açarın vəziyyətini lisenziya serverində yoxlayır.</summary>
	public async Task<LicenseOperationResult> CheckAsync(CancellationToken ct)
	{
		EnsureEnabled();
		await _gate.WaitAsync(ct);
		try
		{
			var stored = licenses.Stored;
			// A check needs a stored key. The pending request id, if any, is sent along with it.
			var key = stored.Key ?? throw LicenseErrors.NoKey();
			var now = time.GetUtcNow();
			(string Compact, LicenseDocument Document)? license = null;
			OnlineLicenseResponse response;
			try
			{
				// Verification runs inside the try, so its error is recorded below as well if it
				// is a BusinessException.
				response = await server.CheckAsync(
					new CheckRequest(key, licenses.MachineId, MachineName, AppInfo.Version, stored.Request?.Id), ct);
				if (response.Status == OnlineLicenseStatus.Active)
					license = VerifyServerLicense(response);
			}
			catch (BusinessException e)
			{
				// Keeps the previous online status but records the check time and error code, then
				// rethrows.
				await licenses.UpdateAsync(s => s with { Online = new OnlineCheckInfo(s.Online?.Status, now, e.Code) }, ct);
				throw;
			}

			// Statuses not listed fall through without changing state but are still signalled and
			// returned.
			switch (response.Status)
			{
				case OnlineLicenseStatus.Active:
					// The value is non-null here because Active always went through
					// VerifyServerLicense, which throws rather than returning nothing.
					var (compact, document) = license!.Value;
					await licenses.UpdateAsync(
						s => s.WithLicense(compact, document) with { Request = null, Online = new OnlineCheckInfo(null, now, null) }, ct);
					break;
				case OnlineLicenseStatus.Blocked or OnlineLicenseStatus.Deleted:
					await RevokeAsync(response.Status, now, ct);
					break;
				case OnlineLicenseStatus.Approved or OnlineLicenseStatus.Waiting:
					await licenses.UpdateAsync(
						s => s with { Request = RequestFrom(response, s.Request, now), Online = new OnlineCheckInfo(null, now, null) }, ct);
					break;
			}
			Signal();
			return new LicenseOperationResult(LicenseOperationKind.Check, response.Status, license?.Document, key, response.RequestId);
		}
		finally
		{
			_gate.Release();
		}
	}

	async Task<LicenseOperationResult> ActivateKeyAsync(string key, CancellationToken ct)
	{
		EnsureEnabled();
		await _gate.WaitAsync(ct);
		try
		{
			var response = await server.ActivateAsync(new ActivateRequest(key, licenses.MachineId, MachineName, AppInfo.Version), ct);
			var now = time.GetUtcNow();
			LicenseDocument? saved = null;
			switch (response.Status)
			{
				case OnlineLicenseStatus.Active:
					var (compact, document) = VerifyServerLicense(response);
					await licenses.UpdateAsync(
						s => s.WithLicense(compact, document) with { Key = key, Request = null, Online = new OnlineCheckInfo(null, now, null) }, ct);
					saved = document;
					break;
				case OnlineLicenseStatus.Approved or OnlineLicenseStatus.Waiting:
					await licenses.UpdateAsync(
						s => s with { Key = key, Request = RequestFrom(response, s.Key == key ? s.Request : null, now), Online = new OnlineCheckInfo(null, now, null) }, ct);
					break;
				case OnlineLicenseStatus.Blocked:
					// Blocked throws before anything is saved, so the key is not stored.
					throw LicenseErrors.Blocked();
				default:
					logger.LogWarning("Aktivləşdirmə sorğusuna gözlənilməz cavab: {Status}.", response.Status);
					throw LicenseErrors.ServerError();
			}
			Signal();
			return new LicenseOperationResult(LicenseOperationKind.Online, response.Status, saved, key, response.RequestId);
		}
		finally
		{
			_gate.Release();
		}
	}

	async Task RevokeAsync(OnlineLicenseStatus status, DateTimeOffset now, CancellationToken ct)
	{
		// Only an online-activated license is removed. An offline license stays, while the request
		// and online status are still updated.
		var revoked = licenses.Activation == "online" ? licenses.Activated : null;
		// Deleted is recorded as "moved".
		var statusText = status == OnlineLicenseStatus.Blocked ? "blocked" : "moved";
		await licenses.UpdateAsync(
			s => (revoked is null ? s : s.WithoutLicense()) with { Request = null, Online = new OnlineCheckInfo(statusText, now, null) }, ct);
		if (revoked is null)
			return;
		logger.LogWarning("Lisenziya {LicenseId} bu kompüterdən silindi: {Status}.", revoked.Id, statusText);
		// The audit entry uses a DbContext and AuditLogger from a scope created here and is saved
		// immediately.
		using var scope = scopes.CreateScope();
		var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
		var audit = scope.ServiceProvider.GetRequiredService<AuditLogger>();
		audit.Add("license.revoked", entityType: "License", entityId: revoked.Id, details: new { status = statusText });
		await db.SaveChangesAsync(ct);
	}

	(string Compact, LicenseDocument Document) VerifyServerLicense(OnlineLicenseResponse response)
	{
		// Defaults to "empty" so the log names a cause when the server sent no license text.
		string? error = "empty";
		var text = response.License;
		if (!string.IsNullOrEmpty(text) && licenses.TryVerify(text, out var document, out error))
			return (LicenseService.Compact(text), document!);
		logger.LogWarning("Lisenziya serverinin göndərdiyi mətn qəbul edilmədi ({Error}).", error);
		throw LicenseErrors.ServerError();
	}

	/// <summary>
	/// The id prefers the response's id, then the previous one. The time prefers the response's
	/// time, then the previous time if the request is the same, otherwise now. For example,
	/// previous {Id 7, T0} with response id 7 and no time gives T0, while response id 9 gives now.
	/// </summary>
	static LicenseRequestInfo RequestFrom(OnlineLicenseResponse response, LicenseRequestInfo? previous, DateTimeOffset now) =>
		new(
			response.RequestId ?? previous?.Id,
			response.RequestedAtUtc ?? (previous is not null && (response.RequestId is null || response.RequestId == previous.Id)
				? previous.RequestedAtUtc
				: now),
			response.Status == OnlineLicenseStatus.Approved);

	void EnsureEnabled()
	{
		if (!Enabled)
			throw LicenseErrors.OnlineDisabled();
	}

	void Signal()
	{
		try
		{
			// Releases only at count 0. The catch covers another thread releasing between the
			// check and the release.
			if (_changed.CurrentCount == 0)
				_changed.Release();
		}
		catch (SemaphoreFullException)
		{
		}
	}
}
