/*
 * Serves HTTP endpoints for counterparty records: a filtered list, create, update, and a
 * per-counterparty account statement. Balances are not stored on the entity; the list and update
 * responses take them from the injected Ledger service, and the statement rebuilds them from
 * DebtEntries. Create and Update both copy request fields through Apply, and every response is
 * built with ToDto. The class-level read policy applies to every action, and write and statement
 * actions must also satisfy their own policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Api.Auth;

namespace Norvalix.Api.Controllers;

/// <summary>
/// Cariler: müşteri ve tedarikçi kayıtları. Bakiyeler defterden okunur.
///
/// Cari silinmez, pasife alınır.
/// </summary>
[ApiController]
[Route("api/counterparties")]
[Authorize(Policy = Policies.CounterpartiesRead)]
public sealed class CounterpartiesController : ControllerBase
{
  private readonly NorvalixDbContext db;
  private readonly Ledger ledger;
  private readonly TimeProvider time;

  public CounterpartiesController(NorvalixDbContext db, Ledger ledger, TimeProvider time)
  {
    this.db = db;
    this.ledger = ledger;
    this.time = time;
  }

  // ---------- Listele ----------

  /// kind verilirse o türdeki cariler ve her iki türde olanlar listelenir.
  [HttpGet]
  public async Task<IReadOnlyList<CounterpartyDto>> List([FromQuery] CounterpartyKind? kind, [FromQuery] string? search,
      [FromQuery] string? status, CancellationToken ct)
  {
    IQueryable<Counterparty> query = db.Counterparties.AsNoTracking();

    // A null kind applies no filter; any given kind also returns records whose kind is Both.
    if (kind is { } k) query = query.Where(c => c.Kind == k || c.Kind == CounterpartyKind.Both);

    // A missing status also falls to the last branch, so the default listing shows only active
    // records.
    query = status switch
    {
      "all" => query,
      "inactive" => query.Where(c => !c.IsActive),
      // Diğer her değer → yalnızca aktifler.
      _ => query.Where(c => c.IsActive),
    };

    if (!string.IsNullOrWhiteSpace(search))
    {
      // The term is trimmed and lowercased once; the name is lowercased for a case-insensitive
      // substring match, the phone is matched as a substring, and the tax id must equal the term
      // exactly.
      var term = search.Trim().ToLower();
      query = query.Where(c =>
          c.Name.ToLower().Contains(term) ||
          (c.Phone != null && c.Phone.Contains(term)) ||
          c.TaxId == term);
    }

    List<Counterparty> rows = await query.OrderBy(c => c.Name).ToListAsync(ct);
    // One balance map covers all counterparties; a record with no entry in it is shown with a
    // balance of zero.
    Dictionary<Guid, decimal> balances = await ledger.CounterpartyBalancesAsync(ct);

    return rows.Select(c => ToDto(c, balances.GetValueOrDefault(c.Id))).ToList();
  }

  // ---------- Kaydet ----------

  [HttpPost]
  [Authorize(Policy = Policies.CounterpartiesWrite)]
  public async Task<CounterpartyDto> Create(CounterpartyInput input, CancellationToken ct)
  {
    var counterparty = new Counterparty { Name = input.Name.Trim(), CreatedAtUtc = time.GetUtcNow() };
    Apply(counterparty, input);

    db.Counterparties.Add(counterparty);
    await db.SaveChangesAsync(ct);

    // Yeni carinin henüz hareketi yoktur; başlangıç bakiyesi sıfırdır.
    return ToDto(counterparty, 0m);
  }

  [HttpPut("{id:guid}")]
  [Authorize(Policy = Policies.CounterpartiesWrite)]
  public async Task<CounterpartyDto> Update(Guid id, CounterpartyInput input, CancellationToken ct)
  {
    // Loaded with tracking so that the field changes made by Apply are written by
    // SaveChangesAsync; an unknown id throws the not-found error.
    Counterparty counterparty = await db.Counterparties.SingleOrDefaultAsync(c => c.Id == id, ct)
        ?? throw SettingsController.NotFoundError();

    Apply(counterparty, input);
    await db.SaveChangesAsync(ct);

    // Updating the record does not change its balance, so the current balance is read back from
    // the ledger.
    return ToDto(counterparty, await ledger.CounterpartyBalanceAsync(id, ct));
  }

  // ---------- Hesap ekstresi ----------

  /// <summary>
  /// Bir carinin dönem içindeki hareketleri ve açılış bakiyesi.
  ///
  /// Satırlar dönemle filtrelenir, açılış bakiyesi ise dönem öncesindeki tüm kayıtların toplamıdır;
  /// böylece her satırdaki yürüyen bakiye doğru kalır.
  /// </summary>
  [HttpGet("{id:guid}/ledger")]
  [Authorize(Policy = "accounting.view")]
  public async Task<CounterpartyLedger> LedgerOf(Guid id, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
      CancellationToken ct)
  {
    Counterparty counterparty = await db.Counterparties.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct)
        ?? throw SettingsController.NotFoundError();

    var period = Period.Resolve(from, to, time);

    // The opening balance sums every entry strictly before the period start, so the running
    // balance below starts from the true prior total.
    decimal opening = await db.DebtEntries
        .Where(d => d.CounterpartyId == id && d.DateUtc < period.StartUtc)
        .SumAsync(d => d.Amount, ct);

    // The start bound is inclusive and the end bound exclusive; ordering by Id after date keeps
    // entries on the same timestamp in a fixed order.
    List<DebtEntry> entries = await db.DebtEntries.AsNoTracking()
        .Where(d => d.CounterpartyId == id && d.DateUtc >= period.StartUtc && d.DateUtc < period.EndUtc)
        .OrderBy(d => d.DateUtc).ThenBy(d => d.Id)
        .ToListAsync(ct);

    decimal balance = opening;
    var rows = new List<LedgerEntryDto>(entries.Count);
    foreach (DebtEntry entry in entries)
    {
      // For example, an opening of 100 followed by entries of +50 and -30 gives row balances of
      // 150 and 120, and a closing balance of 120.
      balance += entry.Amount;
      rows.Add(new LedgerEntryDto(entry.DateUtc, entry.Source, entry.DocumentNumber, entry.Note, entry.Amount, balance));
    }

    // The counterparty's balance in the header is its current ledger total, which can differ from
    // the period's closing balance when later entries exist.
    return new CounterpartyLedger(ToDto(counterparty, await ledger.CounterpartyBalanceAsync(id, ct)),
        period.From, period.To, opening, balance, rows);
  }

  // ---------- Yardımcılar ----------

  private static void Apply(Counterparty counterparty, CounterpartyInput input)
  {
    // Apply overwrites every editable field, including IsActive, so deactivating a counterparty
    // goes through Update.
    counterparty.Name = input.Name.Trim();
    counterparty.Kind = input.Kind;
    counterparty.Phone = SettingsController.Clean(input.Phone);
    counterparty.TaxId = SettingsController.Clean(input.TaxId);
    counterparty.Address = SettingsController.Clean(input.Address);
    counterparty.Note = SettingsController.Clean(input.Note);
    counterparty.IsActive = input.IsActive;
  }

  internal static CounterpartyDto ToDto(Counterparty c, decimal balance)
      => new(c.Id, c.Name, c.Kind, c.Phone, c.TaxId, c.Address, c.Note, c.IsActive, balance);
}
