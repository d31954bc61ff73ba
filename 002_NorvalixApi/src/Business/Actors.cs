using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Auth;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Business;

public sealed record Actor(Guid? Id, string? Name)
{
    public static Actor From(ClaimsPrincipal user) =>
        new(user.GetUserId(), user.FindFirstValue(NorvalixClaims.FullName) ?? user.GetUserName());
}

/// <summary>
/// Atomik ardıcıllıqlar — sənəd/çek nömrəsi və mağazadaxili EAN-8 barkodu üçün.
/// EF konteksti ilə eyni bağlantıda işləyir; açıq tranzaksiya geri qaytarılarsa,
/// ardıcıllığın artımı da geri qayıdır.
/// </summary>
public sealed class Numbering
{
    private readonly NorvalixDbContext _db;
    private readonly Branches.SyncIdentity _identity;

    public Numbering(NorvalixDbContext db, Branches.SyncIdentity identity)
    {
        _db = db;
        _identity = identity;
    }

    public async Task<long> NextAsync(string key, CancellationToken ct)
    {
        // One upsert statement both creates the counter at 1 and increments it, so concurrent
        // callers never read the same value.
        var rows = await _db.Database.SqlQuery<long>(
            $"""
            INSERT INTO document_counters (key, value) VALUES ({key}, 1)
            ON CONFLICT (key) DO UPDATE SET value = document_counters.value + 1
            RETURNING value AS "Value"
            """).ToListAsync(ct);

        // RETURNING on a single-row upsert always yields exactly one row.
        return rows[0];
    }

    public async Task<string> StockDocumentNumberAsync(StockDocumentType type, CancellationToken ct)
    {
        var prefix = type switch
        {
            StockDocumentType.Receipt => "MQ", StockDocumentType.WriteOff => "SL",
            StockDocumentType.Transfer => "TR", StockDocumentType.Inventory => "SY",
            StockDocumentType.SupplierReturn => "QT", StockDocumentType.OpeningBalance => "IQ",
            StockDocumentType.BranchTransferOut => "FT", StockDocumentType.BranchTransferIn => "FQ",
            _ => "SN"
        };
        // Counters are per prefix, so receipts and write-offs each run their own sequence; unknown
        // types share the "SN" counter.
        var n = await NextAsync("doc:" + prefix, ct);
        // D6 pads to six digits, e.g. 42 becomes "MQ-000042"; values above 999999 simply get
        // longer.
        return WithBranch($"{prefix}-{n:D6}");
    }

    /// <summary>Çek nömrəsi: terminal kodu + terminal üzrə ardıcıllıq.</summary>
    public async Task<string> ReceiptNumberAsync(PosTerminal terminal, CancellationToken ct)
    {
        // Keyed by terminal Id rather than Code, so renaming a terminal keeps its sequence.
        var n = await NextAsync($"receipt:{terminal.Id:N}", ct);
        return WithBranch($"{terminal.Code}-{n:D6}");
    }

    /// <summary>
    /// Filialın prefiksini nömrənin qarşısına defislə artırır — hər filialın
    /// kassa/sənəd nömrələri 1-dən başlayır və sinxronizasiyadan sonra serverdə
    /// toqquşmasın deyə filial prefiksi lazımdır. Prefiks yoxdursa, nömrə dəyişmir.
    /// </summary>
    public string WithBranch(string number)
    {
        var p = _identity.NumberPrefix;
        return p is null ? number : p + "-" + number;
    }

    /// <summary>Mağazadaxili məhsullar üçün EAN-8 barkodu.</summary>
    public async Task<string> InternalBarcodeAsync(CancellationToken ct)
    {
        // Skips numbers already used as barcodes, giving up after 1000 tries.
        for (var attempt = 0; attempt < 1000; attempt++)
        {
            var n = await NextAsync("barcode:ean8", ct);
            // EAN-8 leaves six digits for the sequence, so anything past 999999 cannot be encoded.
            if (n > 999999) break; // diapazon doldu

            var code = Core.Business.Ean.InternalEan8(n);
            if (!await _db.ProductBarcodes.AnyAsync(b => b.Code == code, ct)) return code;
        }

        throw BusinessException.Conflict("barcode_range_exhausted", "Mağazadaxili barkodların diapazonu bitib");
    }
}
