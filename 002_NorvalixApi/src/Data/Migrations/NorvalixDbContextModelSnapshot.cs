#pragma warning disable 612, 618
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations { [DbContext(typeof(NorvalixDbContext))]
    partial class NorvalixDbContextModelSnapshot : ModelSnapshot {
        /// <summary>
        /// Holds no state, so creating the snapshot costs nothing. The migrations infrastructure
        /// finds this class through the DbContext attribute naming NorvalixDbContext and creates it
        /// with this parameterless constructor. The model itself is built only when BuildModel
        /// runs.
        /// </summary>
        public NorvalixDbContextModelSnapshot()
        {
        }

        /// <summary>
        /// Replays the recorded model onto the supplied builder; the base ModelSnapshot calls it
        /// when its Model is first needed. Entities are named by string rather than by CLR type, so
        /// this code does not depend on the entity classes compiling in their current form.
        /// Properties are written with plain CLR types such as int, string, decimal and Guid.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // ProductVersion records which EF Core release wrote this model.
            // Relational:MaxIdentifierLength 63 matches PostgreSQL's limit on identifier length:
            // EF respects it when it builds names, and PostgreSQL itself cuts anything longer. The
            // longest constraint name below,
            // fk_money_transactions_expense_categories_expense_category_id, is 60 characters and
            // fits.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.15")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Makes PostgreSQL identity columns of the GENERATED BY DEFAULT kind the model-wide
            // strategy for database-numbered keys. With the by-default form an INSERT may still
            // supply an explicit id, and that does not advance the sequence. For example,
            // inserting id 5 by hand and later letting the sequence reach 5 fails on the primary
            // key.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Audit entries keyed by a database-numbered bigint rather than a Guid. Of the text
            // columns only Action is NOT NULL, so an entry can be saved with no user, entity,
            // details or IP address. TimestampUtc is a non-nullable value type and so is always
            // stored. Only the primary key is indexed, so filtering by user or time has no
            // supporting index here.
            modelBuilder.Entity("Norvalix.Core.Entities.AuditLogEntry", b =>
                {
                    // When Id is left at 0, ValueGeneratedOnAdd makes EF omit it from the INSERT
                    // and read back the value the database assigned.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    // Ties this key to the identity strategy set above. The same
                    // property-plus-identity pair appears on exactly four keys: audit_log,
                    // branch_stock, debt_entries and stock_movements. All other keys have no value
                    // generation and must be filled in by the code before saving.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<string>("Action")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("action");

                    b.Property<string>("Details")
                        .HasColumnType("text")
                        .HasColumnName("details");

                    b.Property<string>("EntityId")
                        .HasColumnType("text")
                        .HasColumnName("entity_id");

                    b.Property<string>("EntityType")
                        .HasColumnType("text")
                        .HasColumnName("entity_type");

                    b.Property<string>("IpAddress")
                        .HasColumnType("text")
                        .HasColumnName("ip_address");

                    // DateTimeOffset maps to timestamp with time zone, which PostgreSQL stores as
                    // a UTC instant with no offset kept. Current Npgsql accepts only offset-zero
                    // DateTimeOffset values for such columns. The same mapping applies to every
                    // *AtUtc column in this model.
                    b.Property<DateTimeOffset>("TimestampUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("timestamp_utc");

                    // UserId is a nullable uuid and no relationship for it appears anywhere in
                    // this model. The database therefore does not check it against users, and
                    // audit rows are untouched when a user row is deleted.
                    b.Property<Guid?>("UserId")
                        .HasColumnType("uuid")
                        .HasColumnName("user_id");

                    b.Property<string>("UserName")
                        .HasColumnType("text")
                        .HasColumnName("user_name");

                    b.HasKey("Id")
                        .HasName("pk_audit_log");

                    // Passing a null schema leaves the table in the connection's default schema,
                    // normally public. Every table in this model is mapped the same way.
                    b.ToTable("audit_log", (string)null);
                });

            // Per-branch document records keyed by the pair (BranchId, Id), so the same Guid may
            // occur once per branch without a key clash. Neither key column has value generation,
            // so both must be set before saving. The document's lines live in the single required
            // text column Lines, not in child rows. No foreign keys point into or out of this
            // table.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchDocument", b =>
                {
                    // BranchId is part of the primary key, which makes it NOT NULL even without an
                    // IsRequired call; PostgreSQL never allows null in key columns. The same holds
                    // for the first key column of the other branch_* tables.
                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset?>("CancelledAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("cancelled_at_utc");

                    b.Property<string>("CounterpartyName")
                        .HasColumnType("text")
                        .HasColumnName("counterparty_name");

                    b.Property<string>("CreatedByName")
                        .HasColumnType("text")
                        .HasColumnName("created_by_name");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("date")
                        .HasColumnName("date");

                    // LineCount is stored on its own. Nothing in the schema ties it to the
                    // contents of Lines or to LinesOmitted, so the code that writes the row must
                    // keep the three consistent.
                    b.Property<int>("LineCount")
                        .HasColumnType("integer")
                        .HasColumnName("line_count");

                    b.Property<string>("Lines")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("lines");

                    b.Property<bool>("LinesOmitted")
                        .HasColumnType("boolean")
                        .HasColumnName("lines_omitted");

                    // MessageId is a non-null uuid with no index and no uniqueness, so the
                    // database itself does not stop two rows from carrying the same message id.
                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    // Number is required but not unique here, unlike stock_documents.number. Two
                    // branch documents, even within one branch, may share a number as far as the
                    // schema is concerned.
                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("number");

                    // numeric with no precision or scale keeps the exact decimal that was written;
                    // 12.345 stays 12.345 and nothing is rounded on save. Every decimal column in
                    // this model uses the same unbounded numeric type.
                    b.Property<decimal>("PaidAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("paid_amount");

                    b.Property<DateTimeOffset?>("PostedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("posted_at_utc");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    // Status and Type are plain integer columns with no check constraint, so the
                    // database accepts any int. What each number means is decided only by the code
                    // that reads and writes the rows.
                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<string>("TargetWarehouseName")
                        .HasColumnType("text")
                        .HasColumnName("target_warehouse_name");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<string>("WarehouseName")
                        .HasColumnType("text")
                        .HasColumnName("warehouse_name");

                    // Key column order (BranchId, Id) also orders the primary-key index. A query
                    // filtering on BranchId alone can use that index, but a lookup by Id alone
                    // cannot use it as a prefix. The other branch_* tables share this layout.
                    b.HasKey("BranchId", "Id")
                        .HasName("pk_branch_documents");

                    b.ToTable("branch_documents", (string)null);
                });

            // Per-branch money entries keyed like the other branch tables by (BranchId, Id), with
            // no value generation on either part. AccountType is a nullable integer while Kind is
            // not, so an entry can lack an account type but must have a kind. Deleted is an
            // ordinary non-null boolean column stored on the row.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchMoney", b =>
                {
                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("AccountName")
                        .HasColumnType("text")
                        .HasColumnName("account_name");

                    b.Property<int?>("AccountType")
                        .HasColumnType("integer")
                        .HasColumnName("account_type");

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric")
                        .HasColumnName("amount");

                    b.Property<string>("CategoryName")
                        .HasColumnType("text")
                        .HasColumnName("category_name");

                    b.Property<string>("CounterpartyName")
                        .HasColumnType("text")
                        .HasColumnName("counterparty_name");

                    b.Property<string>("CreatedByName")
                        .HasColumnType("text")
                        .HasColumnName("created_by_name");

                    b.Property<DateTimeOffset>("DateUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("date_utc");

                    b.Property<bool>("Deleted")
                        .HasColumnType("boolean")
                        .HasColumnName("deleted");

                    b.Property<string>("DocumentNumber")
                        .HasColumnType("text")
                        .HasColumnName("document_number");

                    b.Property<int>("Kind")
                        .HasColumnType("integer")
                        .HasColumnName("kind");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    // TransferGroupId is a nullable uuid with no index or foreign key. Rows
                    // sharing a group are tied together only by equal values, and the schema does
                    // not check those values.
                    b.Property<Guid?>("TransferGroupId")
                        .HasColumnType("uuid")
                        .HasColumnName("transfer_group_id");

                    b.HasKey("BranchId", "Id")
                        .HasName("pk_branch_money");

                    b.ToTable("branch_money", (string)null);
                });

            // Per-branch sale records keyed by (BranchId, Id). The payment split (cash, card,
            // credit), the totals (subtotal, discount, VAT, total) and the cost and profit figures
            // are each a separate numeric column. The database computes and checks none of them
            // against the others; for example, Profit is not derived from Total and CostTotal
            // here.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchSale", b =>
                {
                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<decimal>("CardAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("card_amount");

                    b.Property<decimal>("CashAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("cash_amount");

                    b.Property<string>("CashierName")
                        .HasColumnType("text")
                        .HasColumnName("cashier_name");

                    b.Property<decimal>("CostTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("cost_total");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<decimal>("CreditAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("credit_amount");

                    b.Property<string>("CustomerName")
                        .HasColumnType("text")
                        .HasColumnName("customer_name");

                    b.Property<decimal>("DiscountTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("discount_total");

                    // Lines and Payments are both required text columns, so each sale row carries
                    // its own line and payment detail as text. An empty value is allowed but NULL
                    // is not.
                    b.Property<string>("Lines")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("lines");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("number");

                    // OriginalSaleId is a nullable uuid with no foreign key in this table, unlike
                    // sales.original_sale_id, which references sales. Here it can name a sale that
                    // is not stored in branch_sales.
                    b.Property<Guid?>("OriginalSaleId")
                        .HasColumnType("uuid")
                        .HasColumnName("original_sale_id");

                    b.Property<string>("OriginalSaleNumber")
                        .HasColumnType("text")
                        .HasColumnName("original_sale_number");

                    b.Property<string>("Payments")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("payments");

                    b.Property<decimal>("Profit")
                        .HasColumnType("numeric")
                        .HasColumnName("profit");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    b.Property<Guid>("ShiftId")
                        .HasColumnType("uuid")
                        .HasColumnName("shift_id");

                    b.Property<decimal>("Subtotal")
                        .HasColumnType("numeric")
                        .HasColumnName("subtotal");

                    b.Property<string>("TerminalCode")
                        .HasColumnType("text")
                        .HasColumnName("terminal_code");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<decimal>("VatTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("vat_total");

                    b.Property<string>("WarehouseName")
                        .HasColumnType("text")
                        .HasColumnName("warehouse_name");

                    b.HasKey("BranchId", "Id")
                        .HasName("pk_branch_sales");

                    b.ToTable("branch_sales", (string)null);
                });

            // Per-branch shift summaries keyed by (BranchId, Id). Counts and money totals for
            // sales, returns, payment methods and cash are stored as separate columns rather than
            // computed from branch_sales.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchShift", b =>
                {
                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<decimal>("CardTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("card_total");

                    b.Property<decimal>("CashTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("cash_total");

                    // ClosedAtUtc is non-nullable here, whereas shifts.closed_at_utc is nullable.
                    // A row in this table therefore cannot be stored without a closing time, even
                    // though ClosingCash and ExpectedCash may still be null.
                    b.Property<DateTimeOffset>("ClosedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("closed_at_utc");

                    b.Property<string>("ClosedByName")
                        .HasColumnType("text")
                        .HasColumnName("closed_by_name");

                    b.Property<decimal?>("ClosingCash")
                        .HasColumnType("numeric")
                        .HasColumnName("closing_cash");

                    b.Property<decimal>("CreditTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("credit_total");

                    b.Property<decimal>("DiscountTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("discount_total");

                    b.Property<decimal?>("ExpectedCash")
                        .HasColumnType("numeric")
                        .HasColumnName("expected_cash");

                    b.Property<Guid>("MessageId")
                        .HasColumnType("uuid")
                        .HasColumnName("message_id");

                    b.Property<decimal>("NetTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("net_total");

                    // Number is a plain integer with no uniqueness, so two shifts of the same
                    // branch may carry the same number as far as the database is concerned.
                    b.Property<int>("Number")
                        .HasColumnType("integer")
                        .HasColumnName("number");

                    b.Property<DateTimeOffset>("OpenedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("opened_at_utc");

                    b.Property<string>("OpenedByName")
                        .HasColumnType("text")
                        .HasColumnName("opened_by_name");

                    b.Property<decimal>("OpeningCash")
                        .HasColumnType("numeric")
                        .HasColumnName("opening_cash");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    b.Property<int>("ReturnsCount")
                        .HasColumnType("integer")
                        .HasColumnName("returns_count");

                    b.Property<decimal>("ReturnsTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("returns_total");

                    b.Property<int>("SalesCount")
                        .HasColumnType("integer")
                        .HasColumnName("sales_count");

                    b.Property<decimal>("SalesTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("sales_total");

                    b.Property<string>("TerminalCode")
                        .HasColumnType("text")
                        .HasColumnName("terminal_code");

                    b.Property<string>("TerminalName")
                        .HasColumnType("text")
                        .HasColumnName("terminal_name");

                    b.HasKey("BranchId", "Id")
                        .HasName("pk_branch_shifts");

                    b.ToTable("branch_shifts", (string)null);
                });

            // Branch stock rows keyed by a database-numbered bigint instead of the branch pair.
            // BranchId, SnapshotId and Part are ordinary columns, and no foreign key links them to
            // branch_stock_snapshots. Removing a snapshot row therefore leaves its stock rows in
            // place unless something deletes them as well.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchStockRow", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("AverageCost")
                        .HasColumnType("numeric")
                        .HasColumnName("average_cost");

                    b.Property<string>("Barcode")
                        .HasColumnType("text")
                        .HasColumnName("barcode");

                    // BranchId is not part of this table's key, so it needs the explicit
                    // IsRequired to be NOT NULL.
                    b.Property<string>("BranchId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<int>("Part")
                        .HasColumnType("integer")
                        .HasColumnName("part");

                    // ProductGlobalId is nullable and carries no foreign key. A stock row can
                    // therefore exist without being matched to a product's GlobalId.
                    b.Property<Guid?>("ProductGlobalId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_global_id");

                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<string>("ProductName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("product_name");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric")
                        .HasColumnName("quantity");

                    b.Property<decimal>("SalePrice")
                        .HasColumnType("numeric")
                        .HasColumnName("sale_price");

                    b.Property<string>("Sku")
                        .HasColumnType("text")
                        .HasColumnName("sku");

                    // SnapshotId and Part group rows into one snapshot and one numbered part of
                    // it. Nothing in the schema checks that Part falls within the snapshot's Parts
                    // count.
                    b.Property<Guid>("SnapshotId")
                        .HasColumnType("uuid")
                        .HasColumnName("snapshot_id");

                    b.Property<int>("Unit")
                        .HasColumnType("integer")
                        .HasColumnName("unit");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.Property<string>("WarehouseName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("warehouse_name");

                    b.HasKey("Id")
                        .HasName("pk_branch_stock");

                    // Non-unique index on the nullable ProductGlobalId. PostgreSQL btree indexes
                    // include null entries, so rows without a global id are indexed too.
                    b.HasIndex("ProductGlobalId")
                        .HasDatabaseName("ix_branch_stock_product_global_id");

                    // Non-unique composite index. A query on BranchId, on BranchId and SnapshotId,
                    // or on all three columns can use it as a prefix, but a query on SnapshotId
                    // alone cannot. Because it is not unique, the same product may appear in
                    // several rows of one part.
                    b.HasIndex("BranchId", "SnapshotId", "Part")
                        .HasDatabaseName("ix_branch_stock_branch_id_snapshot_id_part");

                    b.ToTable("branch_stock", (string)null);
                });

            // One header row per (BranchId, SnapshotId). Parts holds an integer count,
            // ReceivedParts a list of part numbers and Complete a flag. The schema does not relate
            // the three, so a row may, for example, say Complete with fewer entries in
            // ReceivedParts than Parts.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchStockSnapshot", b =>
                {
                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<Guid>("SnapshotId")
                        .HasColumnType("uuid")
                        .HasColumnName("snapshot_id");

                    b.Property<bool>("Complete")
                        .HasColumnType("boolean")
                        .HasColumnName("complete");

                    b.Property<int>("Parts")
                        .HasColumnType("integer")
                        .HasColumnName("parts");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    // A primitive collection of ints that Npgsql maps to a native PostgreSQL
                    // integer[] column rather than a separate table. Being required, an empty list
                    // is stored as an empty array, not NULL. The array has no uniqueness rule, so
                    // a part number can be stored twice, such as {1,2,2}.
                    b.PrimitiveCollection<List<int>>("ReceivedParts")
                        .IsRequired()
                        .HasColumnType("integer[]")
                        .HasColumnName("received_parts");

                    b.Property<DateTimeOffset>("TakenAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("taken_at_utc");

                    b.HasKey("BranchId", "SnapshotId")
                        .HasName("pk_branch_stock_snapshots");

                    b.ToTable("branch_stock_snapshots", (string)null);
                });

            // Transfers between branches keyed by Id alone; this is not a per-branch copy like the
            // branch_* tables, and Id has no value generation. Both sides are named by required
            // branch id and code columns. InDocumentId and OutDocumentId are nullable uuids with
            // no foreign keys to stock_documents.
            modelBuilder.Entity("Norvalix.Core.Entities.BranchTransfer", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // AcceptedTotal is nullable while Total is not, so a transfer always has a
                    // sent total and may lack an accepted one.
                    b.Property<decimal?>("AcceptedTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("accepted_total");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("date")
                        .HasColumnName("date");

                    b.Property<DateTimeOffset?>("DecidedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("decided_at_utc");

                    b.Property<string>("DecidedByName")
                        .HasColumnType("text")
                        .HasColumnName("decided_by_name");

                    b.Property<string>("FromBranchCode")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("from_branch_code");

                    b.Property<string>("FromBranchId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("from_branch_id");

                    b.Property<string>("FromBranchName")
                        .HasColumnType("text")
                        .HasColumnName("from_branch_name");

                    // HasDifference is a stored boolean, not computed from Total and AcceptedTotal
                    // by the database, so it holds whatever the writing code set.
                    b.Property<bool>("HasDifference")
                        .HasColumnType("boolean")
                        .HasColumnName("has_difference");

                    b.Property<Guid?>("InDocumentId")
                        .HasColumnType("uuid")
                        .HasColumnName("in_document_id");

                    b.Property<int>("LineCount")
                        .HasColumnType("integer")
                        .HasColumnName("line_count");

                    b.Property<string>("Lines")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("lines");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("number");

                    b.Property<Guid?>("OutDocumentId")
                        .HasColumnType("uuid")
                        .HasColumnName("out_document_id");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    b.Property<string>("ReceiverDocumentNumber")
                        .HasColumnType("text")
                        .HasColumnName("receiver_document_number");

                    b.Property<string>("RejectReason")
                        .HasColumnType("text")
                        .HasColumnName("reject_reason");

                    b.Property<DateTimeOffset?>("ReturnedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("returned_at_utc");

                    b.Property<DateTimeOffset>("SentAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("sent_at_utc");

                    b.Property<string>("SentByName")
                        .HasColumnType("text")
                        .HasColumnName("sent_by_name");

                    b.Property<string>("SourceWarehouseName")
                        .HasColumnType("text")
                        .HasColumnName("source_warehouse_name");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<string>("TargetWarehouseName")
                        .HasColumnType("text")
                        .HasColumnName("target_warehouse_name");

                    b.Property<string>("ToBranchCode")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("to_branch_code");

                    b.Property<string>("ToBranchId")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("to_branch_id");

                    b.Property<string>("ToBranchName")
                        .HasColumnType("text")
                        .HasColumnName("to_branch_name");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<DateTimeOffset?>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id")
                        .HasName("pk_branch_transfers");

                    b.ToTable("branch_transfers", (string)null);
                });

            // Product categories keyed by a caller-supplied Guid. GlobalId, CatalogVersion,
            // CatalogUpdatedAtUtc and ManagedByHeadOffice sit beside the local Id, so a category
            // carries both a local key and a separate, possibly null, global identifier.
            modelBuilder.Entity("Norvalix.Core.Entities.Category", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset?>("CatalogUpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("catalog_updated_at_utc");

                    // CatalogVersion is a non-null bigint with no default in this model. A new row
                    // stores whatever value the entity holds when it is saved.
                    b.Property<long>("CatalogVersion")
                        .HasColumnType("bigint")
                        .HasColumnName("catalog_version");

                    b.Property<Guid?>("GlobalId")
                        .HasColumnType("uuid")
                        .HasColumnName("global_id");

                    b.Property<bool>("ManagedByHeadOffice")
                        .HasColumnType("boolean")
                        .HasColumnName("managed_by_head_office");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.HasKey("Id")
                        .HasName("pk_categories");

                    // Non-unique index on GlobalId. Two categories may share a GlobalId, and rows
                    // with a null GlobalId are kept in the index as well.
                    b.HasIndex("GlobalId")
                        .HasDatabaseName("ix_categories_global_id");

                    b.ToTable("categories", (string)null);
                });

            // Counterparties keyed by a caller-supplied Guid. Only Name is required among the text
            // columns, and there is no unique index on Name or TaxId, so duplicates of either are
            // accepted. Sales, money transactions and stock documents reference this table with
            // Restrict, which blocks deleting a counterparty while any of them points at it.
            modelBuilder.Entity("Norvalix.Core.Entities.Counterparty", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Address")
                        .HasColumnType("text")
                        .HasColumnName("address");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<int>("Kind")
                        .HasColumnType("integer")
                        .HasColumnName("kind");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<string>("Phone")
                        .HasColumnType("text")
                        .HasColumnName("phone");

                    b.Property<string>("TaxId")
                        .HasColumnType("text")
                        .HasColumnName("tax_id");

                    b.HasKey("Id")
                        .HasName("pk_counterparties");

                    b.ToTable("counterparties", (string)null);
                });

            // Debt entries keyed by a database-numbered bigint. CounterpartyId is non-null but has
            // no foreign key, so the database does not check that the counterparty exists or stop
            // its deletion. Source and SourceId together record where an entry came from; only the
            // primary key is indexed.
            modelBuilder.Entity("Norvalix.Core.Entities.DebtEntry", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric")
                        .HasColumnName("amount");

                    b.Property<Guid>("CounterpartyId")
                        .HasColumnType("uuid")
                        .HasColumnName("counterparty_id");

                    b.Property<DateTimeOffset>("DateUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("date_utc");

                    b.Property<string>("DocumentNumber")
                        .HasColumnType("text")
                        .HasColumnName("document_number");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<int>("Source")
                        .HasColumnType("integer")
                        .HasColumnName("source");

                    b.Property<Guid>("SourceId")
                        .HasColumnType("uuid")
                        .HasColumnName("source_id");

                    b.HasKey("Id")
                        .HasName("pk_debt_entries");

                    b.ToTable("debt_entries", (string)null);
                });

            // Named counters, one row per text Key. Because Key is the primary key, creating the
            // same key twice fails with a unique violation instead of producing a second counter.
            // Value is a bigint, so it can reach 9,223,372,036,854,775,807 before overflowing.
            modelBuilder.Entity("Norvalix.Core.Entities.DocumentCounter", b =>
                {
                    b.Property<string>("Key")
                        .HasColumnType("text")
                        .HasColumnName("key");

                    b.Property<long>("Value")
                        .HasColumnType("bigint")
                        .HasColumnName("value");

                    b.HasKey("Key")
                        .HasName("pk_document_counters");

                    b.ToTable("document_counters", (string)null);
                });

            // Expense categories keyed by a caller-supplied Guid and referenced by
            // money_transactions.expense_category_id.
            modelBuilder.Entity("Norvalix.Core.Entities.ExpenseCategory", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.HasKey("Id")
                        .HasName("pk_expense_categories");

                    // Unique index on Name. With PostgreSQL's default deterministic collation,
                    // text comparison is case-sensitive, so "Rent" and "rent" can both be stored
                    // while a second "Rent" is rejected. Inactive rows still hold their names,
                    // because IsActive plays no part in the index.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ix_expense_categories_name");

                    b.ToTable("expense_categories", (string)null);
                });

            // Money accounts keyed by a caller-supplied Guid. Type is a plain integer, and Name is
            // unique in the same case-sensitive way as expense category names. POS terminals and
            // money transactions reference accounts with Restrict, so an account in use by either
            // cannot be deleted.
            modelBuilder.Entity("Norvalix.Core.Entities.MoneyAccount", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_money_accounts");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ix_money_accounts_name");

                    b.ToTable("money_accounts", (string)null);
                });

            // Money transactions keyed by a caller-supplied Guid. The columns are declared here,
            // while the foreign keys to accounts, counterparties and expense categories are added
            // by the second block for this entity further down. EF merges both blocks into one
            // entity type.
            modelBuilder.Entity("Norvalix.Core.Entities.MoneyTransaction", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid>("AccountId")
                        .HasColumnType("uuid")
                        .HasColumnName("account_id");

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric")
                        .HasColumnName("amount");

                    b.Property<Guid?>("CounterpartyId")
                        .HasColumnType("uuid")
                        .HasColumnName("counterparty_id");

                    // CreatedById, SourceId and TransferGroupId are nullable uuids with no foreign
                    // keys or indexes. The database does not check what they point at.
                    b.Property<Guid?>("CreatedById")
                        .HasColumnType("uuid")
                        .HasColumnName("created_by_id");

                    b.Property<string>("CreatedByName")
                        .HasColumnType("text")
                        .HasColumnName("created_by_name");

                    b.Property<DateTimeOffset>("DateUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("date_utc");

                    b.Property<string>("DocumentNumber")
                        .HasColumnType("text")
                        .HasColumnName("document_number");

                    b.Property<Guid?>("ExpenseCategoryId")
                        .HasColumnType("uuid")
                        .HasColumnName("expense_category_id");

                    b.Property<bool>("IsManual")
                        .HasColumnType("boolean")
                        .HasColumnName("is_manual");

                    b.Property<int>("Kind")
                        .HasColumnType("integer")
                        .HasColumnName("kind");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<Guid?>("SourceId")
                        .HasColumnType("uuid")
                        .HasColumnName("source_id");

                    b.Property<Guid?>("TransferGroupId")
                        .HasColumnType("uuid")
                        .HasColumnName("transfer_group_id");

                    b.HasKey("Id")
                        .HasName("pk_money_transactions");

                    // PostgreSQL does not index foreign-key columns on its own. These three
                    // indexes back the three foreign keys of this table, so joins from the parent
                    // side and the Restrict checks run when a parent row is deleted can avoid
                    // scanning money_transactions.
                    b.HasIndex("AccountId")
                        .HasDatabaseName("ix_money_transactions_account_id");

                    b.HasIndex("CounterpartyId")
                        .HasDatabaseName("ix_money_transactions_counterparty_id");

                    b.HasIndex("ExpenseCategoryId")
                        .HasDatabaseName("ix_money_transactions_expense_category_id");

                    b.ToTable("money_transactions", (string)null);
                });

            // One-time code challenges keyed by a caller-supplied Guid. CodeHash, Language and
            // Purpose are required, while Email and UserId are optional, so a challenge can exist
            // without a linked user. Attempts and SendCount are plain integers with no check
            // constraint.
            modelBuilder.Entity("Norvalix.Core.Entities.OtpChallenge", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<int>("Attempts")
                        .HasColumnType("integer")
                        .HasColumnName("attempts");

                    b.Property<string>("CodeHash")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code_hash");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("Email")
                        .HasColumnType("text")
                        .HasColumnName("email");

                    b.Property<DateTimeOffset>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at_utc");

                    b.Property<string>("Language")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("language");

                    b.Property<DateTimeOffset?>("LastSentAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_sent_at_utc");

                    b.Property<string>("Purpose")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("purpose");

                    b.Property<int>("SendCount")
                        .HasColumnType("integer")
                        .HasColumnName("send_count");

                    b.Property<DateTimeOffset?>("UsedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("used_at_utc");

                    b.Property<Guid?>("UserId")
                        .HasColumnType("uuid")
                        .HasColumnName("user_id");

                    b.HasKey("Id")
                        .HasName("pk_otp_challenges");

                    // Index on the optional UserId, backing the cascading foreign key to users
                    // defined further down, so deleting a user can find that user's challenges
                    // without a full scan.
                    b.HasIndex("UserId")
                        .HasDatabaseName("ix_otp_challenges_user_id");

                    b.ToTable("otp_challenges", (string)null);
                });

            // POS terminals keyed by a caller-supplied Guid. Each terminal must point at one cash
            // money account and one warehouse; both links are required and Restrict deletes. Code
            // is unique across all terminals, active or not.
            modelBuilder.Entity("Norvalix.Core.Entities.PosTerminal", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid>("CashAccountId")
                        .HasColumnType("uuid")
                        .HasColumnName("cash_account_id");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.HasKey("Id")
                        .HasName("pk_pos_terminals");

                    b.HasIndex("CashAccountId")
                        .HasDatabaseName("ix_pos_terminals_cash_account_id");

                    b.HasIndex("Code")
                        .IsUnique()
                        .HasDatabaseName("ix_pos_terminals_code");

                    b.HasIndex("WarehouseId")
                        .HasDatabaseName("ix_pos_terminals_warehouse_id");

                    b.ToTable("pos_terminals", (string)null);
                });

            // Products keyed by a caller-supplied Guid. Prices come in several columns: SalePrice
            // is non-null, while BranchPrice, HeadOfficePrice and PurchasePrice are nullable, each
            // with its own optional update time. CategoryId is an optional link to categories, and
            // GlobalId is a separate nullable identifier indexed without uniqueness.
            modelBuilder.Entity("Norvalix.Core.Entities.Product", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<decimal>("AverageCost")
                        .HasColumnType("numeric")
                        .HasColumnName("average_cost");

                    b.Property<decimal?>("BranchPrice")
                        .HasColumnType("numeric")
                        .HasColumnName("branch_price");

                    b.Property<DateTimeOffset?>("BranchPriceUpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("branch_price_updated_at_utc");

                    b.Property<DateTimeOffset?>("CatalogUpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("catalog_updated_at_utc");

                    b.Property<long>("CatalogVersion")
                        .HasColumnType("bigint")
                        .HasColumnName("catalog_version");

                    b.Property<Guid?>("CategoryId")
                        .HasColumnType("uuid")
                        .HasColumnName("category_id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<Guid?>("GlobalId")
                        .HasColumnType("uuid")
                        .HasColumnName("global_id");

                    b.Property<decimal?>("HeadOfficePrice")
                        .HasColumnType("numeric")
                        .HasColumnName("head_office_price");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<bool>("ManagedByHeadOffice")
                        .HasColumnType("boolean")
                        .HasColumnName("managed_by_head_office");

                    // MinStock is nullable, so a product can have no minimum; the schema sets no
                    // lower bound on it or on any price column.
                    b.Property<decimal?>("MinStock")
                        .HasColumnType("numeric")
                        .HasColumnName("min_stock");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<DateTimeOffset?>("PriceUpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("price_updated_at_utc");

                    b.Property<decimal?>("PurchasePrice")
                        .HasColumnType("numeric")
                        .HasColumnName("purchase_price");

                    b.Property<decimal>("SalePrice")
                        .HasColumnType("numeric")
                        .HasColumnName("sale_price");

                    b.Property<string>("Sku")
                        .HasColumnType("text")
                        .HasColumnName("sku");

                    b.Property<int>("Unit")
                        .HasColumnType("integer")
                        .HasColumnName("unit");

                    b.Property<DateTimeOffset?>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    // VatRate is an unbounded numeric with no check. Whether it holds a fraction
                    // or a percentage is decided only by the code that uses it.
                    b.Property<decimal>("VatRate")
                        .HasColumnType("numeric")
                        .HasColumnName("vat_rate");

                    b.HasKey("Id")
                        .HasName("pk_products");

                    b.HasIndex("CategoryId")
                        .HasDatabaseName("ix_products_category_id");

                    b.HasIndex("GlobalId")
                        .HasDatabaseName("ix_products_global_id");

                    // Unique index on the nullable Sku. PostgreSQL treats NULLs as distinct in a
                    // unique index by default, so any number of products may have no Sku, but two
                    // products with the same non-null Sku cannot both be saved.
                    b.HasIndex("Sku")
                        .IsUnique()
                        .HasDatabaseName("ix_products_sku");

                    b.ToTable("products", (string)null);
                });

            // Barcodes for products, one row per code, keyed by a caller-supplied Guid.
            modelBuilder.Entity("Norvalix.Core.Entities.ProductBarcode", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.HasKey("Id")
                        .HasName("pk_product_barcodes");

                    // Code is unique across the whole table, not per product, so one barcode
                    // string can belong to only one product at a time.
                    b.HasIndex("Code")
                        .IsUnique()
                        .HasDatabaseName("ix_product_barcodes_code");

                    b.HasIndex("ProductId")
                        .HasDatabaseName("ix_product_barcodes_product_id");

                    b.ToTable("product_barcodes", (string)null);
                });

            // Per-branch prices keyed by (ProductId, BranchId), giving at most one row per product
            // and branch. Price is nullable, so a row can exist with no price set. Deleting the
            // product deletes these rows through the cascading foreign key below.
            modelBuilder.Entity("Norvalix.Core.Entities.ProductBranchPrice", b =>
                {
                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<string>("BranchId")
                        .HasColumnType("text")
                        .HasColumnName("branch_id");

                    b.Property<decimal?>("Price")
                        .HasColumnType("numeric")
                        .HasColumnName("price");

                    b.Property<DateTimeOffset>("UpdatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("updated_at_utc");

                    // ProductId leads the key, so the key index also serves the cascade lookup by
                    // product. Queries by BranchId alone cannot use it as a prefix.
                    b.HasKey("ProductId", "BranchId")
                        .HasName("pk_product_branch_prices");

                    b.ToTable("product_branch_prices", (string)null);
                });

            // Refresh tokens keyed by a caller-supplied Guid and stored by hash only. RevokedAtUtc
            // is nullable, while ExpiresAtUtc and CreatedAtUtc are required.
            modelBuilder.Entity("Norvalix.Core.Entities.RefreshToken", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTimeOffset>("ExpiresAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("expires_at_utc");

                    b.Property<DateTimeOffset?>("RevokedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("revoked_at_utc");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("token_hash");

                    b.Property<Guid>("UserId")
                        .HasColumnType("uuid")
                        .HasColumnName("user_id");

                    b.HasKey("Id")
                        .HasName("pk_refresh_tokens");

                    // TokenHash is unique across all users, so two token rows can never share a
                    // hash. The separate UserId index below backs the cascading foreign key to
                    // users.
                    b.HasIndex("TokenHash")
                        .IsUnique()
                        .HasDatabaseName("ix_refresh_tokens_token_hash");

                    b.HasIndex("UserId")
                        .HasDatabaseName("ix_refresh_tokens_user_id");

                    b.ToTable("refresh_tokens", (string)null);
                });

            // Roles keyed by a caller-supplied Guid. Code is unique and IsSystem is a stored flag;
            // nothing in the schema stops deleting a system role. Deleting a role cascades to its
            // permissions and its user_role links.
            modelBuilder.Entity("Norvalix.Core.Entities.Role", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("code");

                    b.Property<bool>("IsSystem")
                        .HasColumnType("boolean")
                        .HasColumnName("is_system");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.HasKey("Id")
                        .HasName("pk_roles");

                    b.HasIndex("Code")
                        .IsUnique()
                        .HasDatabaseName("ix_roles_code");

                    b.ToTable("roles", (string)null);
                });

            // Role permissions keyed by (RoleId, Permission), so granting the same permission
            // string to a role twice is rejected. RoleId leads the key, so no separate index is
            // needed for the foreign key to roles.
            modelBuilder.Entity("Norvalix.Core.Entities.RolePermission", b =>
                {
                    b.Property<Guid>("RoleId")
                        .HasColumnType("uuid")
                        .HasColumnName("role_id");

                    b.Property<string>("Permission")
                        .HasColumnType("text")
                        .HasColumnName("permission");

                    b.HasKey("RoleId", "Permission")
                        .HasName("pk_role_permission");

                    b.ToTable("role_permission", (string)null);
                });

            // Sales keyed by a caller-supplied Guid. Customer, original sale and terminal are
            // linked by foreign keys, while ShiftId, WarehouseId and CashierId have none. The
            // database does not check those three, and deleting a shift or warehouse does not
            // touch sales.
            modelBuilder.Entity("Norvalix.Core.Entities.Sale", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // CashReceived and Change are nullable, while Subtotal, DiscountTotal,
                    // VatTotal, Total and CostTotal are not. The database does not recompute any
                    // of them from sale_lines or sale_payments.
                    b.Property<decimal?>("CashReceived")
                        .HasColumnType("numeric")
                        .HasColumnName("cash_received");

                    b.Property<Guid?>("CashierId")
                        .HasColumnType("uuid")
                        .HasColumnName("cashier_id");

                    b.Property<string>("CashierName")
                        .HasColumnType("text")
                        .HasColumnName("cashier_name");

                    b.Property<decimal?>("Change")
                        .HasColumnType("numeric")
                        .HasColumnName("change");

                    b.Property<decimal>("CostTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("cost_total");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<Guid?>("CustomerId")
                        .HasColumnType("uuid")
                        .HasColumnName("customer_id");

                    b.Property<decimal>("DiscountTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("discount_total");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("number");

                    b.Property<Guid?>("OriginalSaleId")
                        .HasColumnType("uuid")
                        .HasColumnName("original_sale_id");

                    b.Property<Guid>("ShiftId")
                        .HasColumnType("uuid")
                        .HasColumnName("shift_id");

                    b.Property<decimal>("Subtotal")
                        .HasColumnType("numeric")
                        .HasColumnName("subtotal");

                    b.Property<Guid>("TerminalId")
                        .HasColumnType("uuid")
                        .HasColumnName("terminal_id");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<decimal>("VatTotal")
                        .HasColumnType("numeric")
                        .HasColumnName("vat_total");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.HasKey("Id")
                        .HasName("pk_sales");

                    // Each index here matches one of the three foreign keys declared further down,
                    // so checks made when deleting a customer, sale or terminal can use an index.
                    b.HasIndex("CustomerId")
                        .HasDatabaseName("ix_sales_customer_id");

                    b.HasIndex("OriginalSaleId")
                        .HasDatabaseName("ix_sales_original_sale_id");

                    b.HasIndex("TerminalId")
                        .HasDatabaseName("ix_sales_terminal_id");

                    b.ToTable("sales", (string)null);
                });

            // Sale lines keyed by a caller-supplied Guid and linked to their sale by SaleId with
            // cascade delete. LineNo has no uniqueness within a sale. OriginalLineId is a nullable
            // uuid with no foreign key, so the database does not check it.
            modelBuilder.Entity("Norvalix.Core.Entities.SaleLine", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<decimal>("Discount")
                        .HasColumnType("numeric")
                        .HasColumnName("discount");

                    b.Property<int>("LineNo")
                        .HasColumnType("integer")
                        .HasColumnName("line_no");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.Property<Guid?>("OriginalLineId")
                        .HasColumnType("uuid")
                        .HasColumnName("original_line_id");

                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric")
                        .HasColumnName("quantity");

                    // ReturnedQuantity is stored next to Quantity, and no check keeps it between
                    // zero and Quantity; that bound is left to the writing code.
                    b.Property<decimal>("ReturnedQuantity")
                        .HasColumnType("numeric")
                        .HasColumnName("returned_quantity");

                    b.Property<Guid>("SaleId")
                        .HasColumnType("uuid")
                        .HasColumnName("sale_id");

                    // Total, VatAmount and the unit figures are stored separately. The database
                    // does not compute Total from UnitPrice, Quantity and Discount.
                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<int>("Unit")
                        .HasColumnType("integer")
                        .HasColumnName("unit");

                    b.Property<decimal>("UnitCost")
                        .HasColumnType("numeric")
                        .HasColumnName("unit_cost");

                    b.Property<decimal>("UnitPrice")
                        .HasColumnType("numeric")
                        .HasColumnName("unit_price");

                    b.Property<decimal>("VatAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("vat_amount");

                    b.Property<decimal>("VatRate")
                        .HasColumnType("numeric")
                        .HasColumnName("vat_rate");

                    b.HasKey("Id")
                        .HasName("pk_sale_lines");

                    b.HasIndex("SaleId")
                        .HasDatabaseName("ix_sale_lines_sale_id");

                    b.ToTable("sale_lines", (string)null);
                });

            // Sale payments keyed by a caller-supplied Guid, each with a Method integer and an
            // Amount. They are deleted together with their sale by cascade. No rule makes payments
            // add up to the sale's Total.
            modelBuilder.Entity("Norvalix.Core.Entities.SalePayment", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<decimal>("Amount")
                        .HasColumnType("numeric")
                        .HasColumnName("amount");

                    b.Property<int>("Method")
                        .HasColumnType("integer")
                        .HasColumnName("method");

                    b.Property<Guid>("SaleId")
                        .HasColumnType("uuid")
                        .HasColumnName("sale_id");

                    b.HasKey("Id")
                        .HasName("pk_sale_payments");

                    b.HasIndex("SaleId")
                        .HasDatabaseName("ix_sale_payments_sale_id");

                    b.ToTable("sale_payments", (string)null);
                });

            // Key-value settings, one row per text Key. Value is required, so a setting is stored
            // with some text, possibly empty, but never NULL.
            modelBuilder.Entity("Norvalix.Core.Entities.Setting", b =>
                {
                    b.Property<string>("Key")
                        .HasColumnType("text")
                        .HasColumnName("key");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("value");

                    b.HasKey("Key")
                        .HasName("pk_settings");

                    b.ToTable("settings", (string)null);
                });

            // Shifts keyed by a caller-supplied Guid. ClosedAtUtc and the closing fields are
            // nullable, so a row with no closing time is an open shift. That null is what the
            // filtered index below relies on.
            modelBuilder.Entity("Norvalix.Core.Entities.Shift", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset?>("ClosedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("closed_at_utc");

                    b.Property<Guid?>("ClosedById")
                        .HasColumnType("uuid")
                        .HasColumnName("closed_by_id");

                    b.Property<string>("ClosedByName")
                        .HasColumnType("text")
                        .HasColumnName("closed_by_name");

                    b.Property<decimal?>("ClosingCash")
                        .HasColumnType("numeric")
                        .HasColumnName("closing_cash");

                    b.Property<decimal?>("ExpectedCash")
                        .HasColumnType("numeric")
                        .HasColumnName("expected_cash");

                    b.Property<int>("Number")
                        .HasColumnType("integer")
                        .HasColumnName("number");

                    b.Property<DateTimeOffset>("OpenedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("opened_at_utc");

                    b.Property<Guid?>("OpenedById")
                        .HasColumnType("uuid")
                        .HasColumnName("opened_by_id");

                    b.Property<string>("OpenedByName")
                        .HasColumnType("text")
                        .HasColumnName("opened_by_name");

                    b.Property<decimal>("OpeningCash")
                        .HasColumnType("numeric")
                        .HasColumnName("opening_cash");

                    b.Property<Guid>("TerminalId")
                        .HasColumnType("uuid")
                        .HasColumnName("terminal_id");

                    b.HasKey("Id")
                        .HasName("pk_shifts");

                    // Partial unique index: only rows with closed_at_utc IS NULL are indexed, so
                    // each terminal can have at most one open shift, while any number of closed
                    // ones. For example, with shift A closed and shift B open on terminal T,
                    // inserting an open shift C for T fails with a unique violation. Once B gets a
                    // closing time, C can be saved.
                    b.HasIndex("TerminalId")
                        .IsUnique()
                        .HasDatabaseName("ix_shifts_terminal_id")
                        .HasFilter("closed_at_utc IS NULL");

                    b.ToTable("shifts", (string)null);
                });

            // Stock balances keyed by (ProductId, WarehouseId), giving at most one quantity row
            // per product per warehouse. No foreign keys are declared, so balances are not checked
            // against products or warehouses and remain when those rows are deleted. Quantity has
            // no check constraint, so negative values are accepted.
            modelBuilder.Entity("Norvalix.Core.Entities.StockBalance", b =>
                {
                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric")
                        .HasColumnName("quantity");

                    b.HasKey("ProductId", "WarehouseId")
                        .HasName("pk_stock_balances");

                    b.ToTable("stock_balances", (string)null);
                });

            // Stock documents keyed by a caller-supplied Guid. Number is unique across all
            // documents, and WarehouseId is a required restricted link, while CounterpartyId and
            // TargetWarehouseId are optional ones. TransferId and PeerBranchId carry no foreign
            // keys; TransferId is only indexed.
            modelBuilder.Entity("Norvalix.Core.Entities.StockDocument", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset?>("CancelledAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("cancelled_at_utc");

                    b.Property<Guid?>("CounterpartyId")
                        .HasColumnType("uuid")
                        .HasColumnName("counterparty_id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<Guid?>("CreatedById")
                        .HasColumnType("uuid")
                        .HasColumnName("created_by_id");

                    b.Property<string>("CreatedByName")
                        .HasColumnType("text")
                        .HasColumnName("created_by_name");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("date")
                        .HasColumnName("date");

                    b.Property<string>("Note")
                        .HasColumnType("text")
                        .HasColumnName("note");

                    b.Property<string>("Number")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("number");

                    // PaidAmount and Total are independent numeric columns, and nothing in the
                    // schema stops PaidAmount from exceeding Total or going negative.
                    b.Property<decimal>("PaidAmount")
                        .HasColumnType("numeric")
                        .HasColumnName("paid_amount");

                    b.Property<Guid?>("PaymentAccountId")
                        .HasColumnType("uuid")
                        .HasColumnName("payment_account_id");

                    b.Property<string>("PeerBranchId")
                        .HasColumnType("text")
                        .HasColumnName("peer_branch_id");

                    b.Property<string>("PeerBranchName")
                        .HasColumnType("text")
                        .HasColumnName("peer_branch_name");

                    b.Property<DateTimeOffset?>("PostedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("posted_at_utc");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<Guid?>("TargetWarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("target_warehouse_id");

                    b.Property<decimal>("Total")
                        .HasColumnType("numeric")
                        .HasColumnName("total");

                    b.Property<Guid?>("TransferId")
                        .HasColumnType("uuid")
                        .HasColumnName("transfer_id");

                    b.Property<int>("Type")
                        .HasColumnType("integer")
                        .HasColumnName("type");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.HasKey("Id")
                        .HasName("pk_stock_documents");

                    b.HasIndex("CounterpartyId")
                        .HasDatabaseName("ix_stock_documents_counterparty_id");

                    // Unique index on Number, so saving a second document with an existing number
                    // fails, regardless of type or status.
                    b.HasIndex("Number")
                        .IsUnique()
                        .HasDatabaseName("ix_stock_documents_number");

                    b.HasIndex("TargetWarehouseId")
                        .HasDatabaseName("ix_stock_documents_target_warehouse_id");

                    b.HasIndex("TransferId")
                        .HasDatabaseName("ix_stock_documents_transfer_id");

                    b.HasIndex("WarehouseId")
                        .HasDatabaseName("ix_stock_documents_warehouse_id");

                    b.ToTable("stock_documents", (string)null);
                });

            // Stock document lines keyed by a caller-supplied Guid. They are deleted with their
            // document by cascade, but a product referenced by any line cannot be deleted because
            // of Restrict. ExpectedQuantity, UnitCost and NewSalePrice are nullable, while
            // Quantity is not.
            modelBuilder.Entity("Norvalix.Core.Entities.StockDocumentLine", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid>("DocumentId")
                        .HasColumnType("uuid")
                        .HasColumnName("document_id");

                    b.Property<decimal?>("ExpectedQuantity")
                        .HasColumnType("numeric")
                        .HasColumnName("expected_quantity");

                    // LineNo is a plain integer with no uniqueness within a document.
                    b.Property<int>("LineNo")
                        .HasColumnType("integer")
                        .HasColumnName("line_no");

                    b.Property<decimal?>("NewSalePrice")
                        .HasColumnType("numeric")
                        .HasColumnName("new_sale_price");

                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric")
                        .HasColumnName("quantity");

                    b.Property<decimal?>("UnitCost")
                        .HasColumnType("numeric")
                        .HasColumnName("unit_cost");

                    b.HasKey("Id")
                        .HasName("pk_stock_document_lines");

                    b.HasIndex("DocumentId")
                        .HasDatabaseName("ix_stock_document_lines_document_id");

                    b.HasIndex("ProductId")
                        .HasDatabaseName("ix_stock_document_lines_product_id");

                    b.ToTable("stock_document_lines", (string)null);
                });

            // Stock movements keyed by a database-numbered bigint. DocumentId, ProductId and
            // WarehouseId have no foreign keys and no indexes, so the database does not check
            // them, and lookups by document or product have no supporting index.
            modelBuilder.Entity("Norvalix.Core.Entities.StockMovement", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasColumnName("id");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                    b.Property<DateTimeOffset>("DateUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("date_utc");

                    b.Property<Guid>("DocumentId")
                        .HasColumnType("uuid")
                        .HasColumnName("document_id");

                    b.Property<string>("DocumentNumber")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("document_number");

                    b.Property<Guid>("ProductId")
                        .HasColumnType("uuid")
                        .HasColumnName("product_id");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric")
                        .HasColumnName("quantity");

                    b.Property<int>("Source")
                        .HasColumnType("integer")
                        .HasColumnName("source");

                    b.Property<decimal>("UnitCost")
                        .HasColumnType("numeric")
                        .HasColumnName("unit_cost");

                    b.Property<Guid>("WarehouseId")
                        .HasColumnType("uuid")
                        .HasColumnName("warehouse_id");

                    b.HasKey("Id")
                        .HasName("pk_stock_movements");

                    b.ToTable("stock_movements", (string)null);
                });

            // Received sync messages keyed by a caller-supplied Guid. FromBranch, To and Type are
            // required text, while Data and Nonce are nullable bytea. Seq is a bigint with no
            // uniqueness or index, so the schema does not stop two messages from one branch
            // carrying the same Seq.
            modelBuilder.Entity("Norvalix.Core.Entities.SyncInboxMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    // Attempts counts with no upper bound in the schema. Error and ProcessedAtUtc
                    // are nullable, so an unprocessed or error-free message leaves them empty.
                    b.Property<int>("Attempts")
                        .HasColumnType("integer")
                        .HasColumnName("attempts");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    // byte[] maps to PostgreSQL bytea, stored as raw bytes. Unlike in sync_outbox,
                    // Data and Nonce may be NULL here.
                    b.Property<byte[]>("Data")
                        .HasColumnType("bytea")
                        .HasColumnName("data");

                    b.Property<string>("Error")
                        .HasColumnType("text")
                        .HasColumnName("error");

                    b.Property<string>("FromBranch")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("from_branch");

                    b.Property<byte[]>("Nonce")
                        .HasColumnType("bytea")
                        .HasColumnName("nonce");

                    b.Property<DateTimeOffset?>("ProcessedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("processed_at_utc");

                    b.Property<DateTimeOffset>("ReceivedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("received_at_utc");

                    b.Property<long>("Seq")
                        .HasColumnType("bigint")
                        .HasColumnName("seq");

                    b.Property<int>("Status")
                        .HasColumnType("integer")
                        .HasColumnName("status");

                    b.Property<string>("To")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("to");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_sync_inbox");

                    b.ToTable("sync_inbox", (string)null);
                });

            // Outgoing sync messages keyed by a caller-supplied Guid. Data and Nonce are required
            // bytea, and Size is a separate integer that the database does not derive from Data.
            // SentAtUtc and FailedAtUtc are nullable. Only the primary key is indexed, so finding
            // unsent messages scans the table.
            modelBuilder.Entity("Norvalix.Core.Entities.SyncOutboxMessage", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<Guid?>("CorrelationId")
                        .HasColumnType("uuid")
                        .HasColumnName("correlation_id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("data");

                    b.Property<string>("Error")
                        .HasColumnType("text")
                        .HasColumnName("error");

                    b.Property<DateTimeOffset?>("FailedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("failed_at_utc");

                    b.Property<byte[]>("Nonce")
                        .IsRequired()
                        .HasColumnType("bytea")
                        .HasColumnName("nonce");

                    b.Property<DateTimeOffset?>("SentAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("sent_at_utc");

                    b.Property<int>("Size")
                        .HasColumnType("integer")
                        .HasColumnName("size");

                    b.Property<string>("To")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("to");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("type");

                    b.HasKey("Id")
                        .HasName("pk_sync_outbox");

                    b.ToTable("sync_outbox", (string)null);
                });

            // Sync state keyed by an int Id. That Id has no value generation even though identity
            // is the model default, because only properties marked ValueGeneratedOnAdd become
            // identity columns, so the writing code must supply Id. PullCursor is a non-null
            // bigint, and the last-activity times are nullable.
            modelBuilder.Entity("Norvalix.Core.Entities.SyncState", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("integer")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset?>("LastCleanupAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_cleanup_at_utc");

                    b.Property<string>("LastError")
                        .HasColumnType("text")
                        .HasColumnName("last_error");

                    b.Property<DateTimeOffset?>("LastErrorAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_error_at_utc");

                    b.Property<string>("LastErrorCode")
                        .HasColumnType("text")
                        .HasColumnName("last_error_code");

                    b.Property<DateTimeOffset?>("LastPullAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_pull_at_utc");

                    b.Property<DateTimeOffset?>("LastPushAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_push_at_utc");

                    b.Property<DateTimeOffset?>("LastSnapshotAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_snapshot_at_utc");

                    b.Property<long>("PullCursor")
                        .HasColumnType("bigint")
                        .HasColumnName("pull_cursor");

                    b.HasKey("Id")
                        .HasName("pk_sync_state");

                    b.ToTable("sync_state", (string)null);
                });

            // Trusted devices keyed by a caller-supplied Guid, each with a required token hash and
            // user agent, and deleted with their user by cascade.
            modelBuilder.Entity("Norvalix.Core.Entities.TrustedDevice", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<DateTimeOffset>("LastUsedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_used_at_utc");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("token_hash");

                    b.Property<string>("UserAgent")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("user_agent");

                    b.Property<Guid>("UserId")
                        .HasColumnType("uuid")
                        .HasColumnName("user_id");

                    b.HasKey("Id")
                        .HasName("pk_trusted_devices");

                    // Unique over the pair (UserId, TokenHash), so the same hash may appear for
                    // different users but only once per user. Because UserId leads the index, it
                    // also covers lookups and the cascade by UserId alone.
                    b.HasIndex("UserId", "TokenHash")
                        .IsUnique()
                        .HasDatabaseName("ix_trusted_devices_user_id_token_hash");

                    b.ToTable("trusted_devices", (string)null);
                });

            // Users keyed by a caller-supplied Guid. UserName, NormalizedUserName, FullName and
            // PasswordHash are required, while Email, NormalizedEmail, Phone and the recovery
            // fields are optional. FailedLoginCount and LockoutEndUtc are stored columns with no
            // limits in the schema.
            modelBuilder.Entity("Norvalix.Core.Entities.User", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<DateTimeOffset>("CreatedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("created_at_utc");

                    b.Property<string>("Email")
                        .HasColumnType("text")
                        .HasColumnName("email");

                    b.Property<DateTimeOffset?>("EmailVerifiedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("email_verified_at_utc");

                    b.Property<int>("FailedLoginCount")
                        .HasColumnType("integer")
                        .HasColumnName("failed_login_count");

                    b.Property<string>("FullName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("full_name");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<bool>("IsPendingApproval")
                        .HasColumnType("boolean")
                        .HasColumnName("is_pending_approval");

                    b.Property<DateTimeOffset?>("LastLoginAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("last_login_at_utc");

                    b.Property<DateTimeOffset?>("LockoutEndUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("lockout_end_utc");

                    b.Property<bool>("MustChangePassword")
                        .HasColumnType("boolean")
                        .HasColumnName("must_change_password");

                    b.Property<string>("NormalizedEmail")
                        .HasColumnType("text")
                        .HasColumnName("normalized_email");

                    b.Property<string>("NormalizedUserName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("normalized_user_name");

                    b.Property<string>("PasswordHash")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("password_hash");

                    b.Property<DateTimeOffset?>("PasswordResetRequestedAtUtc")
                        .HasColumnType("timestamp with time zone")
                        .HasColumnName("password_reset_requested_at_utc");

                    b.Property<string>("Phone")
                        .HasColumnType("text")
                        .HasColumnName("phone");

                    b.Property<string>("PreferredLanguage")
                        .HasColumnType("text")
                        .HasColumnName("preferred_language");

                    b.Property<string>("RecoveryCodeHash")
                        .HasColumnType("text")
                        .HasColumnName("recovery_code_hash");

                    b.Property<string>("UserName")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("user_name");

                    b.HasKey("Id")
                        .HasName("pk_users");

                    // Unique index on the nullable NormalizedEmail. Many users may have no email,
                    // since NULLs are distinct, but two users with the same normalized email are
                    // rejected. Uniqueness is checked on the normalized column, not on Email.
                    b.HasIndex("NormalizedEmail")
                        .IsUnique()
                        .HasDatabaseName("ix_users_normalized_email");

                    // NormalizedUserName is required and unique, so each user row needs a distinct
                    // normalized name. UserName itself has no index.
                    b.HasIndex("NormalizedUserName")
                        .IsUnique()
                        .HasDatabaseName("ix_users_normalized_user_name");

                    b.ToTable("users", (string)null);
                });

            // User-role links keyed by (UserId, RoleId), so a user holds a given role at most
            // once. The key index starts with UserId, so this separate RoleId index is what lets
            // lookups and cascades by role avoid a scan.
            modelBuilder.Entity("Norvalix.Core.Entities.UserRole", b =>
                {
                    b.Property<Guid>("UserId")
                        .HasColumnType("uuid")
                        .HasColumnName("user_id");

                    b.Property<Guid>("RoleId")
                        .HasColumnType("uuid")
                        .HasColumnName("role_id");

                    b.HasKey("UserId", "RoleId")
                        .HasName("pk_user_role");

                    b.HasIndex("RoleId")
                        .HasDatabaseName("ix_user_role_role_id");

                    b.ToTable("user_role", (string)null);
                });

            // Warehouses keyed by a caller-supplied Guid with a unique, case-sensitive Name. POS
            // terminals and stock documents reference warehouses with Restrict, so a warehouse
            // they use cannot be deleted.
            modelBuilder.Entity("Norvalix.Core.Entities.Warehouse", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("uuid")
                        .HasColumnName("id");

                    b.Property<string>("Address")
                        .HasColumnType("text")
                        .HasColumnName("address");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean")
                        .HasColumnName("is_active");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("text")
                        .HasColumnName("name");

                    b.HasKey("Id")
                        .HasName("pk_warehouses");

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("ix_warehouses_name");

                    b.ToTable("warehouses", (string)null);
                });

            // Relationship pass for money transactions. All three links use Restrict, so the
            // database refuses to delete an account, counterparty or expense category still
            // referenced by a transaction. Only the account link is required, which keeps
            // account_id NOT NULL.
            modelBuilder.Entity("Norvalix.Core.Entities.MoneyTransaction", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.MoneyAccount", "Account")
                        .WithMany()
                        .HasForeignKey("AccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_money_transactions_money_accounts_account_id");

                    // An optional link: a transaction may have no counterparty, but a non-null
                    // CounterpartyId must match an existing row.
                    b.HasOne("Norvalix.Core.Entities.Counterparty", "Counterparty")
                        .WithMany()
                        .HasForeignKey("CounterpartyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_money_transactions_counterparties_counterparty_id");

                    b.HasOne("Norvalix.Core.Entities.ExpenseCategory", "ExpenseCategory")
                        .WithMany()
                        .HasForeignKey("ExpenseCategoryId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_money_transactions_expense_categories_expense_category_id");

                    // Registers the reference navigations declared on the HasOne calls above, so
                    // the entity exposes Account, Counterparty and ExpenseCategory properties for
                    // loading the related rows.
                    b.Navigation("Account");

                    b.Navigation("Counterparty");

                    b.Navigation("ExpenseCategory");
                });

            // An optional link with Cascade: deleting a user also deletes the challenges pointing
            // at that user. Challenges with a null UserId are not affected. Passing null as the
            // navigation name means the challenge exposes no User property.
            modelBuilder.Entity("Norvalix.Core.Entities.OtpChallenge", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.User", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .HasConstraintName("fk_otp_challenges_users_user_id");
                });

            // Both terminal links are required and restricted. A money account or warehouse cannot
            // be deleted while a terminal uses it, and a terminal cannot be saved without both.
            modelBuilder.Entity("Norvalix.Core.Entities.PosTerminal", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.MoneyAccount", "CashAccount")
                        .WithMany()
                        .HasForeignKey("CashAccountId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_pos_terminals_money_accounts_cash_account_id");

                    b.HasOne("Norvalix.Core.Entities.Warehouse", "Warehouse")
                        .WithMany()
                        .HasForeignKey("WarehouseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_pos_terminals_warehouses_warehouse_id");

                    b.Navigation("CashAccount");

                    b.Navigation("Warehouse");
                });

            // No OnDelete is given for this optional link, so EF uses its default ClientSetNull
            // behaviour: the database constraint takes no action. Deleting a category that still
            // has products fails in the database, unless EF has loaded those products and cleared
            // their CategoryId first.
            modelBuilder.Entity("Norvalix.Core.Entities.Product", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Category", "Category")
                        .WithMany()
                        .HasForeignKey("CategoryId")
                        .HasConstraintName("fk_products_categories_category_id");

                    b.Navigation("Category");
                });

            // Cascade from products: deleting a product deletes its barcodes. WithMany("Barcodes")
            // names the collection on Product that is registered at the end of this method.
            modelBuilder.Entity("Norvalix.Core.Entities.ProductBarcode", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Product", null)
                        .WithMany("Barcodes")
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_product_barcodes_products_product_id");
                });

            // Cascade from products with no navigation on either side. Branch prices are removed
            // with their product and are otherwise reached only through queries on ProductId.
            modelBuilder.Entity("Norvalix.Core.Entities.ProductBranchPrice", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_product_branch_prices_products_product_id");
                });

            // Cascade from users. Together with the trusted-device, user-role and one-time-code
            // links, deleting a user removes that user's tokens, devices, role links and
            // challenges. Audit log rows are not linked and stay.
            modelBuilder.Entity("Norvalix.Core.Entities.RefreshToken", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.User", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_refresh_tokens_users_user_id");
                });

            // Cascade from roles into the Permissions collection, so deleting a role removes all
            // its permission rows in the same statement.
            modelBuilder.Entity("Norvalix.Core.Entities.RolePermission", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Role", null)
                        .WithMany("Permissions")
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_role_permission_roles_role_id");
                });

            // Relationship pass for sales. The customer and terminal links use Restrict, so a
            // counterparty or terminal referenced by a sale cannot be deleted; the terminal link
            // is required.
            modelBuilder.Entity("Norvalix.Core.Entities.Sale", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Counterparty", "Customer")
                        .WithMany()
                        .HasForeignKey("CustomerId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_sales_counterparties_customer_id");

                    // A self-reference with no OnDelete, so EF's default ClientSetNull applies and
                    // the constraint takes no database action. An original sale that other sales
                    // point to cannot be deleted in the database, unless EF has loaded those sales
                    // and cleared their OriginalSaleId first.
                    b.HasOne("Norvalix.Core.Entities.Sale", "OriginalSale")
                        .WithMany()
                        .HasForeignKey("OriginalSaleId")
                        .HasConstraintName("fk_sales_sales_original_sale_id");

                    b.HasOne("Norvalix.Core.Entities.PosTerminal", "Terminal")
                        .WithMany()
                        .HasForeignKey("TerminalId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_sales_pos_terminals_terminal_id");

                    b.Navigation("Customer");

                    b.Navigation("OriginalSale");

                    b.Navigation("Terminal");
                });

            // Cascade from sales: deleting a sale deletes its lines, which are exposed as the
            // Lines collection on Sale.
            modelBuilder.Entity("Norvalix.Core.Entities.SaleLine", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Sale", null)
                        .WithMany("Lines")
                        .HasForeignKey("SaleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_sale_lines_sales_sale_id");
                });

            // Cascade from sales into the Payments collection, so payments are removed with their
            // sale.
            modelBuilder.Entity("Norvalix.Core.Entities.SalePayment", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Sale", null)
                        .WithMany("Payments")
                        .HasForeignKey("SaleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_sale_payments_sales_sale_id");
                });

            // Required, restricted link from shifts to terminals: a terminal with any shift, open
            // or closed, cannot be deleted.
            modelBuilder.Entity("Norvalix.Core.Entities.Shift", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.PosTerminal", "Terminal")
                        .WithMany()
                        .HasForeignKey("TerminalId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_shifts_pos_terminals_terminal_id");

                    b.Navigation("Terminal");
                });

            // Two separate links to warehouses, told apart by their foreign key and navigation
            // names. Both use Restrict, and only WarehouseId is required, so a document may lack a
            // target warehouse but never a source warehouse.
            modelBuilder.Entity("Norvalix.Core.Entities.StockDocument", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Counterparty", "Counterparty")
                        .WithMany()
                        .HasForeignKey("CounterpartyId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_stock_documents_counterparties_counterparty_id");

                    b.HasOne("Norvalix.Core.Entities.Warehouse", "TargetWarehouse")
                        .WithMany()
                        .HasForeignKey("TargetWarehouseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .HasConstraintName("fk_stock_documents_warehouses_target_warehouse_id");

                    b.HasOne("Norvalix.Core.Entities.Warehouse", "Warehouse")
                        .WithMany()
                        .HasForeignKey("WarehouseId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_stock_documents_warehouses_warehouse_id");

                    b.Navigation("Counterparty");

                    b.Navigation("TargetWarehouse");

                    b.Navigation("Warehouse");
                });

            // Cascade from the owning document into its Lines collection, next to a restricted,
            // required link to products with a Product navigation.
            modelBuilder.Entity("Norvalix.Core.Entities.StockDocumentLine", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.StockDocument", null)
                        .WithMany("Lines")
                        .HasForeignKey("DocumentId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_stock_document_lines_stock_documents_document_id");

                    b.HasOne("Norvalix.Core.Entities.Product", "Product")
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired()
                        .HasConstraintName("fk_stock_document_lines_products_product_id");

                    b.Navigation("Product");
                });

            // Cascade from users: devices are removed with their user and have no navigation back
            // to User.
            modelBuilder.Entity("Norvalix.Core.Entities.TrustedDevice", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.User", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_trusted_devices_users_user_id");
                });

            // Both sides of the user-role link cascade, so deleting either a role or a user
            // removes the link rows. Role and User navigations are exposed on each link.
            modelBuilder.Entity("Norvalix.Core.Entities.UserRole", b =>
                {
                    b.HasOne("Norvalix.Core.Entities.Role", "Role")
                        .WithMany()
                        .HasForeignKey("RoleId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_user_role_roles_role_id");

                    // WithMany("Roles") ties this link to the Roles collection on User that is
                    // registered at the end of this method.
                    b.HasOne("Norvalix.Core.Entities.User", "User")
                        .WithMany("Roles")
                        .HasForeignKey("UserId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired()
                        .HasConstraintName("fk_user_role_users_user_id");

                    b.Navigation("Role");

                    b.Navigation("User");
                });

            // Principal-side pass: registers the collection navigations named in the WithMany
            // calls above, starting with Product.Barcodes.
            modelBuilder.Entity("Norvalix.Core.Entities.Product", b =>
                {
                    b.Navigation("Barcodes");
                });

            // Registers Role.Permissions, the collection filled from role_permission rows through
            // the cascading link above.
            modelBuilder.Entity("Norvalix.Core.Entities.Role", b =>
                {
                    b.Navigation("Permissions");
                });

            // Registers Sale.Lines and Sale.Payments, both backed by the cascading links from
            // sale_lines and sale_payments.
            modelBuilder.Entity("Norvalix.Core.Entities.Sale", b =>
                {
                    b.Navigation("Lines");

                    b.Navigation("Payments");
                });

            // Registers StockDocument.Lines, backed by the cascading link from
            // stock_document_lines.
            modelBuilder.Entity("Norvalix.Core.Entities.StockDocument", b =>
                {
                    b.Navigation("Lines");
                });

            // Registers User.Roles, the collection of user_role link rows for each user.
            modelBuilder.Entity("Norvalix.Core.Entities.User", b =>
                {
                    b.Navigation("Roles");
                });
#pragma warning restore 612, 618
        }
    } }
