/*
 * Both tests run against a real PostgreSQL database that TestDatabase drops and creates afresh.
 * The first migrates an empty database, checks that the model and the migrations agree, and seeds
 * it twice to show the seeder adds its setup only once. The second resolves Numbering from a host
 * container and checks that each counter steps on its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Norvalix.Api.Branches;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Api.Maintenance;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;
using Xunit;

namespace Norvalix.Tests.Data;

public class MigrationTests
{
    [Fact]
    public async Task Empty_database_migrates_to_the_snapshot_and_seeding_twice_keeps_one_setup()
    {
        var cs = await TestDatabase.CreateAsync("norvalix_test_migrate");
        await using (var db = TestDatabase.Context(cs))
        {
            // If this fails, the model has changed without a migration. It is checked before
            // MigrateAsync, so it compares the model against the migrations alone.
            Assert.False(db.Database.HasPendingModelChanges());
            await db.Database.MigrateAsync();
            // Assert.Equal compares the two sequences in order, so every known migration must be
            // applied and in the same order.
            Assert.Equal(db.Database.GetMigrations(), await db.Database.GetAppliedMigrationsAsync());
            await DbSeeder.SeedAsync(db);
        }
        // The second seed uses a fresh context so nothing tracked from the first run is reused.
        // The assertions below show that it added no second copy.
        await using (var db = TestDatabase.Context(cs)) await DbSeeder.SeedAsync(db);

        await using var check = TestDatabase.Context(cs);
        var roles = await check.Roles.Include(r => r.Permissions).ToListAsync();
        // Both sides are sorted, so row order does not matter. There must be exactly one role for
        // each template code.
        Assert.Equal(SystemRoles.Templates.Select(t => t.Code).Order(), roles.Select(r => r.Code).Order());
        var admin = Assert.Single(roles, r => r.Code == "admin");
        // The admin role must carry every permission, with none missing and none extra.
        Assert.Equal(Permissions.All.Order(), admin.Permissions.Select(p => p.Permission).Order());

        var warehouse = Assert.Single(await check.Warehouses.ToListAsync());
        var accounts = await check.MoneyAccounts.ToListAsync();
        var cash = Assert.Single(accounts, a => a.Type == MoneyAccountType.Cash);
        var bank = Assert.Single(accounts, a => a.Type == MoneyAccountType.Bank);
        // Exactly two accounts: the single cash account and the single bank account above.
        Assert.Equal(2, accounts.Count);
        var terminal = Assert.Single(await check.PosTerminals.ToListAsync());
        // The seeded terminal is tied to the one warehouse and to the cash account.
        Assert.Equal(("K01", warehouse.Id, cash.Id), (terminal.Code, terminal.WarehouseId, terminal.CashAccountId));
        Assert.Equal(6, await check.ExpenseCategories.CountAsync());
        var company = Assert.Single(await check.Settings.Where(s => s.Key == "company").ToListAsync());
        // The stored company setting must refer to the seeded bank account by its id.
        Assert.Contains(bank.Id.ToString(), company.Value);
    }

    [Fact]
    public async Task Numbering_gives_document_and_receipt_numbers_in_sequence()
    {
        var cs = await TestDatabase.CreateAsync("norvalix_test_numbering");
        // The host gives Numbering a container with the same context options as in the first test,
        // along with the services registered below.
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddDbContext<NorvalixDbContext>(o => o.UseNpgsql(cs).UseSnakeCaseNamingConvention());
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<SettingsJson>();
        builder.Services.AddSingleton<BackupPaths>();
        builder.Services.AddSingleton<SyncKeyStore>();
        builder.Services.AddSingleton<SyncIdentity>();
        // Numbering is scoped, like the context, so both come from the same scope created below.
        builder.Services.AddScoped<Numbering>();
        using var host = builder.Build();
        using var scope = host.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        await db.Database.MigrateAsync();
        await DbSeeder.SeedAsync(db);
        var numbering = scope.ServiceProvider.GetRequiredService<Numbering>();
        var terminal = await db.PosTerminals.SingleAsync();
        var ct = CancellationToken.None;

        // Receipts and write-offs keep separate counters, and each starts at 000001.
        Assert.Equal("MQ-000001", await numbering.StockDocumentNumberAsync(StockDocumentType.Receipt, ct));
        Assert.Equal("SL-000001", await numbering.StockDocumentNumberAsync(StockDocumentType.WriteOff, ct));
        Assert.Equal("MQ-000002", await numbering.StockDocumentNumberAsync(StockDocumentType.Receipt, ct));
        // Receipt numbers are counted per terminal and carry the seeded terminal's code.
        Assert.Equal("K01-000001", await numbering.ReceiptNumberAsync(terminal, ct));
        Assert.Equal("K01-000002", await numbering.ReceiptNumberAsync(terminal, ct));
    }
}
