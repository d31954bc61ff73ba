/*
 * Maps every entity of the application to PostgreSQL through one EF Core context: account tables,
 * local business records (warehouses, money, catalog, stock, shifts, sales), data received from
 * branches, and the sync inbox, outbox and state. OnModelCreating adds only the keys, indexes and
 * delete rules the conventions do not infer. It then walks the finished model once, switching
 * single Guid keys to never-generated and setting every foreign key that points at one of five
 * master-data types to Restrict.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Data;

/// <summary>
/// The one database context. Snake-case names come from UseSnakeCaseNamingConvention() in the
/// options, so only what the conventions do not give is configured here.
/// </summary>
public class NorvalixDbContext(DbContextOptions<NorvalixDbContext> options) : DbContext(options)
{
    /// <summary>
    /// The null! initialisers only silence nullable warnings; DbContext assigns these sets itself
    /// when it is constructed.
    /// </summary>
    public DbSet<User> Users { get; set; } = null!;
    public DbSet<Role> Roles { get; set; } = null!;
    public DbSet<RefreshToken> RefreshTokens { get; set; } = null!;
    public DbSet<TrustedDevice> TrustedDevices { get; set; } = null!;
    public DbSet<OtpChallenge> OtpChallenges { get; set; } = null!;
    public DbSet<AuditLogEntry> AuditLog { get; set; } = null!;
    public DbSet<Setting> Settings { get; set; } = null!;

    public DbSet<Warehouse> Warehouses { get; set; } = null!;
    public DbSet<PosTerminal> PosTerminals { get; set; } = null!;
    public DbSet<MoneyAccount> MoneyAccounts { get; set; } = null!;
    public DbSet<MoneyTransaction> MoneyTransactions { get; set; } = null!;
    public DbSet<ExpenseCategory> ExpenseCategories { get; set; } = null!;
    public DbSet<Counterparty> Counterparties { get; set; } = null!;
    public DbSet<DebtEntry> DebtEntries { get; set; } = null!;
    public DbSet<Category> Categories { get; set; } = null!;
    public DbSet<Product> Products { get; set; } = null!;
    public DbSet<ProductBarcode> ProductBarcodes { get; set; } = null!;
    public DbSet<ProductBranchPrice> ProductBranchPrices { get; set; } = null!;
    public DbSet<StockBalance> StockBalances { get; set; } = null!;
    public DbSet<StockDocument> StockDocuments { get; set; } = null!;
    public DbSet<StockDocumentLine> StockDocumentLines { get; set; } = null!;
    public DbSet<StockMovement> StockMovements { get; set; } = null!;
    public DbSet<Shift> Shifts { get; set; } = null!;
    public DbSet<Sale> Sales { get; set; } = null!;
    public DbSet<SaleLine> SaleLines { get; set; } = null!;
    public DbSet<SalePayment> SalePayments { get; set; } = null!;

    /// <summary>
    /// These sets hold rows reported by branches. Their composite keys below put BranchId first, so
    /// the same Id can occur once per branch.
    /// </summary>
    public DbSet<BranchSale> BranchSales { get; set; } = null!;
    public DbSet<BranchShift> BranchShifts { get; set; } = null!;
    public DbSet<BranchDocument> BranchDocuments { get; set; } = null!;
    public DbSet<BranchMoney> BranchMoney { get; set; } = null!;
    public DbSet<BranchStockSnapshot> BranchStockSnapshots { get; set; } = null!;
    public DbSet<BranchStockRow> BranchStock { get; set; } = null!;
    public DbSet<BranchTransfer> BranchTransfers { get; set; } = null!;
    public DbSet<SyncInboxMessage> SyncInbox { get; set; } = null!;
    public DbSet<SyncOutboxMessage> SyncOutbox { get; set; } = null!;
    public DbSet<SyncState> SyncStates { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<User>().HasIndex(u => u.NormalizedUserName).IsUnique();
        b.Entity<User>().HasIndex(u => u.NormalizedEmail).IsUnique();
        // UserRole and RolePermission have no DbSet; these calls bring them into the model, with
        // composite keys matching the join tables.
        b.Entity<UserRole>().HasKey(r => new { r.UserId, r.RoleId });
        b.Entity<Role>().HasIndex(r => r.Code).IsUnique();
        b.Entity<RolePermission>().HasKey(p => new { p.RoleId, p.Permission });
        b.Entity<RefreshToken>().HasIndex(t => t.TokenHash).IsUnique();
        // Neither side has a navigation. Because UserId is required, EF cascades deletes from User
        // by default, matching the migration.
        b.Entity<RefreshToken>().HasOne<User>().WithMany().HasForeignKey(t => t.UserId);
        b.Entity<TrustedDevice>().HasIndex(d => new { d.UserId, d.TokenHash }).IsUnique();
        b.Entity<TrustedDevice>().HasOne<User>().WithMany().HasForeignKey(d => d.UserId);
        // A rejected registration deletes the user, and its codes go with it.
        b.Entity<OtpChallenge>().HasOne<User>().WithMany().HasForeignKey(c => c.UserId).OnDelete(DeleteBehavior.Cascade);
        b.Entity<Setting>().HasKey(s => s.Key);
        // Written only by the raw upsert in Numbering.NextAsync; the names give columns key/value.
        b.Entity<DocumentCounter>().ToTable("document_counters").HasKey(c => c.Key);

        // The code checks these before saving; the index catches two saves racing past that check.
        b.Entity<Warehouse>().HasIndex(w => w.Name).IsUnique();
        b.Entity<MoneyAccount>().HasIndex(a => a.Name).IsUnique();
        b.Entity<ExpenseCategory>().HasIndex(c => c.Name).IsUnique();
        b.Entity<PosTerminal>().HasIndex(t => t.Code).IsUnique();
        // GlobalId gets an index for fast lookups, but it is not unique, so the database does not
        // reject duplicates.
        b.Entity<Category>().HasIndex(c => c.GlobalId);
        b.Entity<Product>().HasIndex(p => p.GlobalId);
        b.Entity<Product>().HasIndex(p => p.Sku).IsUnique();
        b.Entity<ProductBarcode>().HasIndex(c => c.Code).IsUnique();
        // One price row per product and branch; the key pair itself rules out a second price for
        // the same branch.
        b.Entity<ProductBranchPrice>().HasKey(p => new { p.ProductId, p.BranchId });
        b.Entity<ProductBranchPrice>().HasOne<Product>().WithMany().HasForeignKey(p => p.ProductId);
        // No surrogate id: each product and warehouse pair has exactly one balance row.
        b.Entity<StockBalance>().HasKey(s => new { s.ProductId, s.WarehouseId });
        b.Entity<StockDocument>().HasIndex(d => d.Number).IsUnique();
        b.Entity<StockDocument>().HasIndex(d => d.TransferId);
        // Without this EF adds a shadow stock_document_id and leaves document_id unused.
        b.Entity<StockDocument>().HasMany(d => d.Lines).WithOne().HasForeignKey(l => l.DocumentId);
        // Restrict makes deleting a product fail while any document line still refers to it.
        b.Entity<StockDocumentLine>().HasOne(l => l.Product).WithMany().OnDelete(DeleteBehavior.Restrict);
        // One open shift per terminal; the filter is SQL, so it names the column.
        b.Entity<Shift>().HasIndex(s => s.TerminalId).IsUnique().HasFilter("closed_at_utc IS NULL");

        b.Entity<BranchSale>().HasKey(s => new { s.BranchId, s.Id });
        b.Entity<BranchShift>().HasKey(s => new { s.BranchId, s.Id });
        b.Entity<BranchDocument>().HasKey(d => new { d.BranchId, d.Id });
        b.Entity<BranchMoney>().HasKey(m => new { m.BranchId, m.Id });
        b.Entity<BranchStockSnapshot>().HasKey(s => new { s.BranchId, s.SnapshotId });
        // Non-unique lookup index only; several rows may share the same branch, snapshot and part.
        b.Entity<BranchStockRow>().HasIndex(r => new { r.BranchId, r.SnapshotId, r.Part });
        b.Entity<BranchStockRow>().HasIndex(r => r.ProductGlobalId);
        // Id is never generated, so the caller sets it before Add.
        b.Entity<SyncState>().ToTable("sync_state").Property(s => s.Id).ValueGeneratedNever();

        // Deleting master data must never take history with it.
        Type[] masterData = [typeof(Warehouse), typeof(MoneyAccount), typeof(PosTerminal), typeof(Counterparty), typeof(ExpenseCategory)];
        // The loop runs after all explicit configuration, so it overrides delete rules set above.
        // The list pattern matches only a key of exactly one property, which leaves composite keys
        // alone; string keys fail the type check.
        foreach (var entity in b.Model.GetEntityTypes())
        {
            // Guid keys are made by the entity (or assigned by the caller) before Add.
            if (entity.FindPrimaryKey()?.Properties is [{ ClrType: var type } key] && type == typeof(Guid))
                key.ValueGenerated = ValueGenerated.Never;
            // Restrict replaces whatever delete behaviour the conventions gave. Deleting a
            // warehouse, money account, terminal, counterparty or expense category then fails
            // while any row still references it.
            foreach (var fk in entity.GetForeignKeys().Where(fk => masterData.Contains(fk.PrincipalEntityType.ClrType)))
                fk.DeleteBehavior = DeleteBehavior.Restrict;
        }
    }
}
