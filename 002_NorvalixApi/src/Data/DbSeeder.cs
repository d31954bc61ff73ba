/*
 * Seeds system roles and then default business records, and is meant to be run repeatedly without
 * duplicating data. Roles from SystemRoles.Templates are created when their code is missing, and
 * the existing admin role is topped up with any permission from Permissions.All it lacks. Business
 * defaults (warehouse, cash and bank accounts, a POS terminal, expense categories and company
 * settings) are written only on a database with no warehouses and no money accounts. Each step
 * saves on its own, so roles stay committed even if the defaults step fails.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Core.Entities;
using Norvalix.Core.Security;

namespace Norvalix.Api.Data;

public static class DbSeeder
{
    public static async Task SeedAsync(NorvalixDbContext db, CancellationToken ct = default)
    {
        await SeedRolesAsync(db, ct);
        await SeedBusinessDefaultsAsync(db, ct);
    }

    private static async Task SeedRolesAsync(NorvalixDbContext db, CancellationToken ct)
    {
        // Permissions are loaded with the roles so that the admin comparison below sees the
        // permissions already stored.
        var existing = await db.Roles.Include(r => r.Permissions).ToListAsync(ct);

        foreach (var template in SystemRoles.Templates)
        {
            // Roles match templates by Code only; an existing non-admin role keeps its stored name
            // and permissions even if its template changes.
            var role = existing.FirstOrDefault(r => r.Code == template.Code);
            if (role is null)
            {
                role = new Role { Code = template.Code, Name = template.Name, IsSystem = true };
                role.Permissions.AddRange(template.Permissions.Select(p => new RolePermission { Permission = p }));
                db.Roles.Add(role);
            }
            else if (template.Code == "admin")
            {
                // Keep the administrator role complete as new permissions are introduced.
                var missing = Permissions.All.Except(role.Permissions.Select(p => p.Permission));
                role.Permissions.AddRange(missing.Select(p => new RolePermission { RoleId = role.Id, Permission = p }));
            }
        }

        // One save covers both new roles and admin top-ups.
        await db.SaveChangesAsync(ct);
    }

    private static async Task SeedBusinessDefaultsAsync(NorvalixDbContext db, CancellationToken ct)
    {
        // Either table having a row skips every default below, including the settings row.
        if (await db.Warehouses.AnyAsync(ct) || await db.MoneyAccounts.AnyAsync(ct)) return;

        var warehouse = new Warehouse { Name = "Əsas anbar" };
        var cash = new MoneyAccount { Name = "Əsas kassa", Type = MoneyAccountType.Cash };
        var bank = new MoneyAccount { Name = "Bank hesabı", Type = MoneyAccountType.Bank };
        db.Warehouses.Add(warehouse);
        db.MoneyAccounts.AddRange(cash, bank);
        // The terminal links to the new warehouse and cash account through Id values read before
        // SaveChangesAsync.
        db.PosTerminals.Add(new PosTerminal { Code = "K01", Name = "Kassa 1", WarehouseId = warehouse.Id, CashAccountId = cash.Id });
        db.ExpenseCategories.AddRange(
            new ExpenseCategory { Name = "İcarə" },
            new ExpenseCategory { Name = "Əmək haqqı" },
            new ExpenseCategory { Name = "Kommunal xərclər" },
            new ExpenseCategory { Name = "Nəqliyyat" },
            new ExpenseCategory { Name = "Vergi və rüsumlar" },
            new ExpenseCategory { Name = "Digər xərclər" });
        // The company settings row is created only when no row with this key exists, so a stored
        // value is never overwritten.
        if (!await db.Settings.AnyAsync(s => s.Key == CompanySettingsStore.Key, ct))
        {
            // The bank account created above becomes the settings' last argument; the Web
            // serializer defaults give camelCase property names in the stored JSON.
            var company = new CompanySettingsDto("", null, null, null, BusinessType.Market, null,
                "Alış-verişiniz üçün təşəkkür edirik!", true, bank.Id);
            db.Settings.Add(new Setting
            {
                Key = CompanySettingsStore.Key,
                Value = JsonSerializer.Serialize(company, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            });
        }
        await db.SaveChangesAsync(ct);
    }
}
