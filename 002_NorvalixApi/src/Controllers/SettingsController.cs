/*
 * Serves authenticated HTTP endpoints under "api" for reading and editing company settings,
 * warehouses, POS terminals, money accounts and expense categories. Any signed-in user can read,
 * and writes need a named authorization policy. Create and update methods trim their input and
 * check for duplicates with a query. They then save through SaveUniqueAsync, which turns any
 * database update failure into a conflict response. Terminal writes also pass through
 * ApplyTerminalAsync, which checks the referenced records and the licensed number of active
 * terminals. Account balances are sent only to callers holding the accounting view permission.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing;
using Norvalix.Api.Auth;
using Norvalix.Core.Security;

namespace Norvalix.Api.Controllers;

[ApiController, Route("api"), Authorize]
public sealed class SettingsController : ControllerBase
{
    private NorvalixDbContext db;
    private CompanySettingsStore company;
    private Ledger ledger;
    private ILicenseProvider licenseProvider;

    public SettingsController(NorvalixDbContext db, CompanySettingsStore company, Ledger ledger, ILicenseProvider licenseProvider)
    {
        this.db = db;
        this.company = company;
        this.ledger = ledger;
        this.licenseProvider = licenseProvider;
    }

    [HttpGet("settings/company")]
    public Task<CompanySettingsDto> GetCompany(CancellationToken ct) => company.GetAsync(ct);

    [HttpPut("settings/company"), Authorize(Policy = Permissions.SettingsManage)]
    public async Task<CompanySettingsDto> PutCompany(CompanySettingsDto input, CancellationToken ct)
    {
        // When CardAccountId is null the existence check is skipped, so accountId keeps its
        // default value and is never queried. A non-null id must match an existing money account,
        // or the request fails with account_required.
        var accountId = input.CardAccountId ?? default;
        if (input.CardAccountId is not null && !await db.MoneyAccounts.AnyAsync(a => a.Id == accountId, ct)) throw BusinessException.BadRequest("account_required", "Hesab tapılmadı");
        // Name is only trimmed, while the optional text fields go through Clean, so "  " becomes
        // null and " Main st " becomes "Main st".
        var normalized = input with { Name = input.Name.Trim(), TaxId = Clean(input.TaxId), Address = Clean(input.Address), Phone = Clean(input.Phone), ReceiptHeader = Clean(input.ReceiptHeader), ReceiptFooter = Clean(input.ReceiptFooter) };
        // The store saves first, and then the context commits. The response echoes the normalized
        // input rather than re-reading it.
        await company.SaveAsync(normalized, ct);
        await db.SaveChangesAsync(ct);
        return normalized;
    }

    [HttpGet("warehouses")]
    public async Task<IReadOnlyList<WarehouseDto>> Warehouses(CancellationToken ct)
        => await db.Warehouses.AsNoTracking().OrderBy(w => w.Name).Select(w => new WarehouseDto(w.Id, w.Name, w.Address, w.IsActive)).ToListAsync(ct);

    [HttpPost("warehouses"), Authorize(Policy = Permissions.SettingsManage)]
    public async Task<WarehouseDto> CreateWarehouse(WarehouseInput input, CancellationToken ct)
    {
        var warehouse = new Warehouse { Name = input.Name.Trim(), Address = Clean(input.Address), IsActive = input.IsActive };
        // Lower-casing both sides makes the name check case-insensitive, so "Main" conflicts with
        // an existing "main".
        await EnsureUniqueAsync(db.Warehouses.Where(w => w.Name.ToLower() == warehouse.Name.ToLower()), ct);
        db.Warehouses.Add(warehouse);
        await SaveUniqueAsync(ct);
        return new WarehouseDto(warehouse.Id, warehouse.Name, warehouse.Address, warehouse.IsActive);
    }

    [HttpPut("warehouses/{id:guid}"), Authorize(Policy = Permissions.SettingsManage)]
    public async Task<WarehouseDto> UpdateWarehouse(Guid id, WarehouseInput input, CancellationToken ct)
    {
        // The entity is loaded with tracking so the assignments below are written by
        // SaveUniqueAsync.
        var warehouse = await db.Warehouses.SingleOrDefaultAsync(w => w.Id == id, ct) ?? throw NotFoundError();
        var name = input.Name.Trim();
        // Excluding the warehouse's own id lets a rename that only changes letter case, or keeps
        // the same name, pass.
        await EnsureUniqueAsync(db.Warehouses.Where(w => w.Id != id && w.Name.ToLower() == name.ToLower()), ct);
        warehouse.Name = name; warehouse.Address = Clean(input.Address); warehouse.IsActive = input.IsActive;
        await SaveUniqueAsync(ct);
        return new WarehouseDto(warehouse.Id, warehouse.Name, warehouse.Address, warehouse.IsActive);
    }

    [HttpGet("terminals")]
    public async Task<IReadOnlyList<TerminalDto>> Terminals(CancellationToken ct)
        => await db.PosTerminals.AsNoTracking().OrderBy(t => t.Code).Select(t => new TerminalDto(t.Id, t.Code, t.Name, t.WarehouseId, t.Warehouse.Name, t.CashAccountId, t.CashAccount.Name, t.IsActive)).ToListAsync(ct);

    [HttpPost("terminals"), Authorize(Policy = Permissions.SettingsManage)]
    public async Task<TerminalDto> CreateTerminal(TerminalInput input, CancellationToken ct)
    {
        // Codes are stored upper-cased, so "pos1" becomes "POS1", and the duplicate check in
        // ApplyTerminalAsync compares that form.
        var terminal = new PosTerminal { Code = input.Code.Trim().ToUpperInvariant(), Name = input.Name.Trim() };
        // This call runs before Add while the entity is still Detached, which ApplyTerminalAsync
        // treats as a new terminal needing a license slot.
        await ApplyTerminalAsync(terminal, input, ct);
        db.PosTerminals.Add(terminal);
        await SaveUniqueAsync(ct, "code_taken");
        // The DTO is re-queried to fill the warehouse and cash account names through navigation
        // properties.
        return await TerminalDtoAsync(terminal.Id, ct);
    }

    [HttpPut("terminals/{id:guid}"), Authorize(Policy = Permissions.SettingsManage)]
    public async Task<TerminalDto> UpdateTerminal(Guid id, TerminalInput input, CancellationToken ct)
    {
        var terminal = await db.PosTerminals.SingleOrDefaultAsync(t => t.Id == id, ct) ?? throw NotFoundError();
        terminal.Code = input.Code.Trim().ToUpperInvariant(); terminal.Name = input.Name.Trim();
        await ApplyTerminalAsync(terminal, input, ct);
        await SaveUniqueAsync(ct, "code_taken");
        return await TerminalDtoAsync(terminal.Id, ct);
    }

    private async Task ApplyTerminalAsync(PosTerminal terminal, TerminalInput input, CancellationToken ct)
    {
        // The code must be unique among other terminals, with an exact match on the already
        // upper-cased value.
        if (await db.PosTerminals.AnyAsync(t => t.Id != terminal.Id && t.Code == terminal.Code, ct)) throw BusinessException.Conflict("code_taken", "Bu kod artıq istifadə olunur");
        if (!await db.Warehouses.AnyAsync(w => w.Id == input.WarehouseId, ct)) throw BusinessException.BadRequest("not_found", "Anbar tapılmadı");
        if (!await db.MoneyAccounts.AnyAsync(a => a.Id == input.CashAccountId, ct)) throw BusinessException.BadRequest("account_required", "Hesab tapılmadı");
        // The license check runs only when the terminal is becoming active: either a new Detached
        // terminal created active, or a tracked inactive one being switched on. Editing an already
        // active terminal skips the check.
        if (input.IsActive && (!terminal.IsActive || db.Entry(terminal).State == EntityState.Detached))
        {
            // With no license the limit is 1. With MaxTerminals 3 and three other active
            // terminals, the count of 3 is >= 3, so the call throws terminal_limit with the limit
            // attached.
            var limit = licenseProvider.GetCurrent()?.MaxTerminals ?? 1;
            if (await db.PosTerminals.CountAsync(t => t.IsActive && t.Id != terminal.Id, ct) >= limit)
                throw BusinessException.Conflict("terminal_limit", "Lisenziyadakı kassa sayı dolub", new Dictionary<string, object?> { ["limit"] = limit });
        }
        // Warehouse, account and active flag are assigned only after every check passes, so a
        // thrown check never reaches a save.
        terminal.WarehouseId = input.WarehouseId; terminal.CashAccountId = input.CashAccountId; terminal.IsActive = input.IsActive;
    }

    /// <summary>
    /// SingleAsync throws if the row is absent. The callers use it only after a successful save.
    /// </summary>
    private async Task<TerminalDto> TerminalDtoAsync(Guid id, CancellationToken ct)
        => await db.PosTerminals.AsNoTracking().Where(t => t.Id == id).Select(t => new TerminalDto(t.Id, t.Code, t.Name, t.WarehouseId, t.Warehouse.Name, t.CashAccountId, t.CashAccount.Name, t.IsActive)).SingleAsync(ct);

    [HttpGet("accounts")]
    public async Task<IReadOnlyList<MoneyAccountDto>> Accounts(CancellationToken ct)
    {
        // Balans həssas əməliyyat məlumatıdır: satışçı hesabı görə bilər, lakin qalıq
        // yalnız müşahidə səlahiyyətindən sonra göndərilir.
        var canSeeBalance = User.HasClaim(NorvalixClaims.Permission, "accounting.view");
        // Without the permission the ledger is not queried at all, and every returned balance is
        // null.
        var balances = canSeeBalance ? await ledger.AccountBalancesAsync(ct) : new Dictionary<Guid, decimal>();
        // The accounts are loaded into memory before Select so the in-memory dictionary lookup
        // does not have to become SQL. With the permission, an account missing from the ledger
        // result gets 0 from GetValueOrDefault.
        return (await db.MoneyAccounts.AsNoTracking().OrderBy(a => a.Type).ThenBy(a => a.Name).ToListAsync(ct))
            .Select(a => new MoneyAccountDto(a.Id, a.Name, a.Type, a.IsActive, canSeeBalance ? balances.GetValueOrDefault(a.Id) : null)).ToList();
    }

    [HttpPost("accounts"), Authorize(Policy = Policies.AccountsWrite)]
    public async Task<MoneyAccountDto> CreateAccount(MoneyAccountInput input, CancellationToken ct)
    {
        var account = new MoneyAccount { Name = input.Name.Trim(), Type = input.Type, IsActive = input.IsActive };
        // This is the same case-insensitive duplicate check as for warehouses, applied across all
        // money accounts.
        await EnsureUniqueAsync(db.MoneyAccounts.Where(a => a.Name.ToLower() == account.Name.ToLower()), ct);
        db.MoneyAccounts.Add(account);
        await SaveUniqueAsync(ct);
        return new MoneyAccountDto(account.Id, account.Name, account.Type, account.IsActive, 0);
    }

    [HttpPut("accounts/{id:guid}"), Authorize(Policy = Policies.AccountsWrite)]
    public async Task<MoneyAccountDto> UpdateAccount(Guid id, MoneyAccountInput input, CancellationToken ct)
    {
        // The account is tracked so the name, type and active flag changes persist on save.
        var account = await db.MoneyAccounts.SingleOrDefaultAsync(a => a.Id == id, ct) ?? throw NotFoundError();
        var name = input.Name.Trim();
        await EnsureUniqueAsync(db.MoneyAccounts.Where(a => a.Id != id && a.Name.ToLower() == name.ToLower()), ct);
        account.Name = name; account.Type = input.Type; account.IsActive = input.IsActive;
        await SaveUniqueAsync(ct);
        // The returned balance is the plain sum of this account's transactions; as in the list, it
        // is sent only with the accounting view permission, and null otherwise.
        decimal? balance = User.HasClaim(NorvalixClaims.Permission, "accounting.view")
            ? await db.MoneyTransactions.Where(t => t.AccountId == id).SumAsync(t => t.Amount, ct) : null;
        // The balance is read after the save, but it comes from transactions, which this update
        // does not touch.
        return new MoneyAccountDto(account.Id, account.Name, account.Type, account.IsActive, balance);
    }

    [HttpGet("expense-categories")]
    public async Task<IReadOnlyList<ExpenseCategoryDto>> ExpenseCategories(CancellationToken ct)
        => await db.ExpenseCategories.AsNoTracking().OrderBy(c => c.Name).Select(c => new ExpenseCategoryDto(c.Id, c.Name, c.IsActive)).ToListAsync(ct);

    [HttpPost("expense-categories"), Authorize(Policy = Policies.ExpenseCategoriesWrite)]
    public async Task<ExpenseCategoryDto> CreateExpenseCategory(ExpenseCategoryInput input, CancellationToken ct)
    {
        var category = new ExpenseCategory { Name = input.Name.Trim(), IsActive = input.IsActive };
        // Category names are unique case-insensitively, and inactive categories count as
        // duplicates too.
        await EnsureUniqueAsync(db.ExpenseCategories.Where(c => c.Name.ToLower() == category.Name.ToLower()), ct);
        db.ExpenseCategories.Add(category);
        await SaveUniqueAsync(ct);
        return new ExpenseCategoryDto(category.Id, category.Name, category.IsActive);
    }

    [HttpPut("expense-categories/{id:guid}"), Authorize(Policy = Policies.ExpenseCategoriesWrite)]
    public async Task<ExpenseCategoryDto> UpdateExpenseCategory(Guid id, ExpenseCategoryInput input, CancellationToken ct)
    {
        var category = await db.ExpenseCategories.SingleOrDefaultAsync(c => c.Id == id, ct) ?? throw NotFoundError();
        var name = input.Name.Trim();
        // The category's own row is excluded, so re-saving it unchanged does not conflict with
        // itself.
        await EnsureUniqueAsync(db.ExpenseCategories.Where(c => c.Id != id && c.Name.ToLower() == name.ToLower()), ct);
        category.Name = name; category.IsActive = input.IsActive;
        await SaveUniqueAsync(ct);
        return new ExpenseCategoryDto(category.Id, category.Name, category.IsActive);
    }

    /// <summary>
    /// Clean maps null, empty and whitespace-only strings to null and trims everything else.
    /// </summary>
    internal static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    internal static BusinessException NotFoundError() => BusinessException.NotFound("not_found", "Tapılmadı");

    /// <summary>
    /// The caller builds the duplicate query, including any self-exclusion, and any match throws
    /// name_taken.
    /// </summary>
    private static async Task EnsureUniqueAsync<T>(IQueryable<T> duplicates, CancellationToken ct)
    {
        if (await duplicates.AnyAsync(ct)) throw BusinessException.Conflict("name_taken", "Bu ad artıq istifadə olunur");
    }

    /// <summary>
    /// Every DbUpdateException becomes a conflict carrying the given code. The message text is the
    /// name message even when the code is code_taken.
    /// </summary>
    private async Task SaveUniqueAsync(CancellationToken ct, string code = "name_taken")
    {
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException) { throw BusinessException.Conflict(code, "Bu ad artıq istifadə olunur"); }
    }
}
