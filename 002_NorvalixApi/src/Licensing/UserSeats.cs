/*
 * Counts users holding a license seat, meaning active and not pending approval, against the
 * license's MaxUsers. It also offers a transaction holding a PostgreSQL advisory lock, so a seat
 * check followed by a user change runs one caller at a time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using System.Linq.Expressions;

namespace Norvalix.Api.Licensing;

public sealed record SeatUsage(int Active, int? Limit)
{
	/// <summary>
	/// A null Limit means no limit. With Active 5 and Limit 5, the seats are full.
	/// </summary>
	public bool IsFull => Limit is { } current && Active >= current;
}

public sealed class UserSeats(NorvalixDbContext db, ILicenseProvider licenses)
{
	public const string LimitCode = "license_user_limit";

	/// <summary>
	/// Every seat-changing path must lock this same key to be serialized.
	/// </summary>
	const long SeatLockKey = 7_270_002;

	/// <summary>Lisenziyadakı yerə sayılan istifadəçi: aktiv və təsdiq gözləyən deyil.</summary>
	public static readonly Expression<Func<User, bool>> OccupiesSeat =
		user => user.IsActive && !user.IsPendingApproval;

	/// <summary>
	/// In-memory twin of OccupiesSeat; both must keep the same rule.
	/// </summary>
	public static bool Occupies(User user) => user.IsActive && !user.IsPendingApproval;

	public async Task<SeatUsage> GetUsageAsync(CancellationToken ct)
	{
		var active = await db.Users.CountAsync(OccupiesSeat, ct);
		return new SeatUsage(active, licenses.GetCurrent()?.MaxUsers);
	}

	public async Task EnsureFreeSeatAsync(CancellationToken ct)
	{
		var usage = await GetUsageAsync(ct);
		if (usage.IsFull)
			throw LimitReached(usage.Limit!.Value, usage.Active);
	}

	public async Task<IDbContextTransaction> LockAsync(CancellationToken ct)
	{
		var transaction = await db.Database.BeginTransactionAsync(ct);
		// The transaction-level lock is released on commit or rollback. The caller owns and
		// disposes the returned transaction.
		await db.Database.ExecuteSqlAsync($"SELECT pg_advisory_xact_lock({SeatLockKey})", ct);
		return transaction;
	}

	public static BusinessException LimitReached(int limit, int current) =>
		BusinessException.Conflict(LimitCode, $"Lisenziyadakı istifadəçi sayı dolub: {current} / {limit}",
			new Dictionary<string, object?> { ["limit"] = limit, ["current"] = current });
}
