using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Norvalix.Api.Auth;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Licensing;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Maintenance;

/// <summary>
/// Administrator parolunun sıfırlanması — ümumi istifadəçi parol bərpası ilə qarışa bilməz,
/// buna görə də açıq əmr kimi: <c>Norvalix.Api reset-password &lt;istifadəçi adı&gt;</c>.
/// </summary>
public static class ResetPasswordCommand
{
    public const string Name = "reset-password";

    public static async Task<int> RunAsync(IServiceProvider services, string[] args)
    {
        // args[0] is the command name itself, so the user name is args[1]; exit code 2 means a
        // usage error and 1 means a runtime refusal.
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            Console.Error.WriteLine("İstifadə: Norvalix.Api reset-password <istifadəçi adı>");
            return 2;
        }

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var hasher = scope.ServiceProvider.GetRequiredService<PasswordHasher>();
        var time = scope.ServiceProvider.GetRequiredService<TimeProvider>();

        var normalized = User.NormalizeUserName(args[1]);
        var user = await db.Users.SingleOrDefaultAsync(u => u.NormalizedUserName == normalized);
        if (user is null)
        {
            Console.Error.WriteLine("İstifadəçi tapılmadı: " + args[1]);
            return 1;
        }

        // Söndürülmüş hesabı aktivləşdirmək istifadəçi sayını artırır, yəni
        // lisenziyanın istifadəçi limiti aşıla bilər.
        if (!user.IsActive && !user.IsPendingApproval)
        {
            // Pending-approval and already active accounts skip the seat check; only reactivating
            // a disabled account can raise the active count.
            var usage = await scope.ServiceProvider.GetRequiredService<UserSeats>().GetUsageAsync(CancellationToken.None);
            if (usage.IsFull)
            {
                Console.Error.WriteLine(
                    $"Hesab söndürülüb və lisenziyadakı istifadəçi sayı dolub ({usage.Active} / {usage.Limit}). " +
                    "Parol dəyişdirilmədi: əvvəlcə artıq hesabı söndürün və ya aktiv administratorun parolunu bərpa edin.");
                return 1;
            }
        }

        // Parol avtomatik yaradılır və yalnız konsolda göstərilir (UI-da/auditdə gəzmir).
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
        // The alphabet leaves out look-alike characters such as 0, O, 1, l and I; 12 picks from 54
        // symbols give roughly 69 bits of entropy.
        var password = new string(Enumerable.Range(0, 12).Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());

        user.PasswordHash = hasher.Hash(password);
        user.MustChangePassword = true;
        // Reactivation happens here, which is why the seat check above has to come first.
        user.IsActive = true;
        user.FailedLoginCount = 0;
        user.LockoutEndUtc = null;
        user.PasswordResetRequestedAtUtc = null;

        db.AuditLog.Add(new AuditLogEntry
        {
            TimestampUtc = time.GetUtcNow(),
            Action = AuditActions.PasswordResetByAdmin,
            UserName = user.UserName,
            EntityType = nameof(User),
            EntityId = user.Id.ToString(),
            Details = """{"by":"server-console"}""",
        });
        // Hash, flags and audit entry are saved together in one SaveChanges.
        await db.SaveChangesAsync();

        // The bulk update and delete run straight against the database, after the save, so old
        // sessions and devices end only once the new hash is stored.
        await scope.ServiceProvider.GetRequiredService<AuthSessionService>().RevokeAllAsync(user.Id, CancellationToken.None);
        await scope.ServiceProvider.GetRequiredService<TrustedDeviceService>().RevokeAllAsync(user.Id, CancellationToken.None);

        Console.WriteLine("İstifadəçi: " + user.UserName);
        // The password is printed only after the save succeeds, so a shown password is always the
        // stored one.
        Console.WriteLine("Müvəqqəti parol: " + password);
        Console.WriteLine("Bu parolla daxil olun: proqram dərhal yeni parol təyin etməyi tələb edəcək.");
        return 0;
    }
}
