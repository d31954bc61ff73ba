/*
 * Creates the PostgreSQL tables for branch synchronization and the index they need; Down removes
 * them again. Five tables hold rows keyed by branch: documents, money entries, sales, shifts and
 * stock lines. A sixth table records headers for stock snapshots, and the last three are an
 * inbound message table, an outbound message table and a sync state table. Up creates the tables
 * one after another and adds the single index last, once branch_stock exists. No foreign keys link
 * any of these tables, so the order of the CreateTable and DropTable calls has no effect on
 * referential integrity.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261117224336_BranchSync")]
    public partial class BranchSync : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stores documents per branch. The nullable name columns (warehouse, target warehouse,
            // counterparty, creator) hold plain text rather than keys to other tables, so a row
            // can be read without joins. The row also stores the message_id and received_at_utc of
            // the message that delivered it.
            migrationBuilder.CreateTable(
                name: "branch_documents",
                columns: table => new
                {
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<int>(type: "integer",
                nullable: false),
                    status = table.Column<int>(type: "integer",
                nullable: false),
                    date = table.Column<DateOnly>(type: "date",
                nullable: false),
                    warehouse_name = table.Column<string>(type: "text",
                nullable: true),
                    target_warehouse_name = table.Column<string>(type: "text",
                nullable: true),
                    counterparty_name = table.Column<string>(type: "text",
                nullable: true),
                    total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    paid_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    created_by_name = table.Column<string>(type: "text",
                nullable: true),
                    posted_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    cancelled_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    line_count = table.Column<int>(type: "integer",
                nullable: false),
                    lines = table.Column<string>(type: "text",
                nullable: false),
                    lines_omitted = table.Column<bool>(type: "boolean",
                nullable: false),
                    message_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the pair (branch_id, id), so a document id only has to be
                    // unique within its branch. For example, branch "A" and branch "B" may each
                    // hold a row with the same Guid. Inserting the same pair twice fails with a
                    // key violation.
                    table.PrimaryKey("pk_branch_documents", x => new { x.branch_id, x.id });
                });

            // Stores money entries per branch. The kind and account_type integers are enum-like
            // codes, and account_type, transfer_group_id and every name column may be null. Rows
            // carry a non-null deleted flag instead of being removed, so a deletion is stored as a
            // row with deleted set to true.
            migrationBuilder.CreateTable(
                name: "branch_money",
                columns: table => new
                {
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    kind = table.Column<int>(type: "integer",
                nullable: false),
                    date_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    account_name = table.Column<string>(type: "text",
                nullable: true),
                    account_type = table.Column<int>(type: "integer",
                nullable: true),
                    category_name = table.Column<string>(type: "text",
                nullable: true),
                    counterparty_name = table.Column<string>(type: "text",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    document_number = table.Column<string>(type: "text",
                nullable: true),
                    created_by_name = table.Column<string>(type: "text",
                nullable: true),
                    transfer_group_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    deleted = table.Column<bool>(type: "boolean",
                nullable: false),
                    message_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // This uses the same composite (branch_id, id) key as branch_documents. Money
                    // ids from different branches therefore never collide, but one branch cannot
                    // store two rows with the same id.
                    table.PrimaryKey("pk_branch_money", x => new { x.branch_id, x.id });
                });

            // Stores sales per branch. Subtotal, discount_total, total, vat_total, cost_total,
            // profit and the cash, card and credit amounts are independent numeric columns. No
            // check constraint ties them together, so any arithmetic consistency between them is
            // not enforced by the database. The payments and lines columns are non-null text.
            // original_sale_id and original_sale_number are nullable and may both be empty on a
            // row.
            migrationBuilder.CreateTable(
                name: "branch_sales",
                columns: table => new
                {
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<int>(type: "integer",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    shift_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    terminal_code = table.Column<string>(type: "text",
                nullable: true),
                    warehouse_name = table.Column<string>(type: "text",
                nullable: true),
                    cashier_name = table.Column<string>(type: "text",
                nullable: true),
                    customer_name = table.Column<string>(type: "text",
                nullable: true),
                    subtotal = table.Column<decimal>(type: "numeric",
                nullable: false),
                    discount_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    vat_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    cost_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    profit = table.Column<decimal>(type: "numeric",
                nullable: false),
                    cash_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    card_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    credit_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    original_sale_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    original_sale_number = table.Column<string>(type: "text",
                nullable: true),
                    payments = table.Column<string>(type: "text",
                nullable: false),
                    lines = table.Column<string>(type: "text",
                nullable: false),
                    message_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // The key is (branch_id, id), so the same sale id may exist once per branch.
                    // shift_id is a plain uuid with no foreign key to branch_shifts, so a sale row
                    // can be inserted before or without its shift.
                    table.PrimaryKey("pk_branch_sales", x => new { x.branch_id, x.id });
                });

            // Stores shifts per branch. closed_at_utc is non-null, so every row must carry a close
            // time. closing_cash and expected_cash, however, may be null. The count and total
            // columns (sales, returns, discount, cash, card, credit, net) are stored as given; the
            // database does not recompute or cross-check them.
            migrationBuilder.CreateTable(
                name: "branch_shifts",
                columns: table => new
                {
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<int>(type: "integer",
                nullable: false),
                    terminal_code = table.Column<string>(type: "text",
                nullable: true),
                    terminal_name = table.Column<string>(type: "text",
                nullable: true),
                    opened_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    opened_by_name = table.Column<string>(type: "text",
                nullable: true),
                    closed_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    closed_by_name = table.Column<string>(type: "text",
                nullable: true),
                    opening_cash = table.Column<decimal>(type: "numeric",
                nullable: false),
                    closing_cash = table.Column<decimal>(type: "numeric",
                nullable: true),
                    expected_cash = table.Column<decimal>(type: "numeric",
                nullable: true),
                    sales_count = table.Column<int>(type: "integer",
                nullable: false),
                    returns_count = table.Column<int>(type: "integer",
                nullable: false),
                    sales_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    returns_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    discount_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    cash_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    card_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    credit_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    net_total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    message_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // The composite (branch_id, id) key matches the other per-branch tables.
                    // number is an integer but is not part of any key or unique index, so two rows
                    // may share a shift number.
                    table.PrimaryKey("pk_branch_shifts", x => new { x.branch_id, x.id });
                });

            // Stores stock lines, each belonging to one snapshot part of a branch. Unlike the
            // other branch tables, rows are identified by a bigint surrogate id that PostgreSQL
            // generates as an identity column. Inserts may omit it, and the database assigns the
            // next value.
            migrationBuilder.CreateTable(
                name: "branch_stock",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint",
                nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    snapshot_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    part = table.Column<int>(type: "integer",
                nullable: false),
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    product_name = table.Column<string>(type: "text",
                nullable: false),
                    sku = table.Column<string>(type: "text",
                nullable: true),
                    barcode = table.Column<string>(type: "text",
                nullable: true),
                    unit = table.Column<int>(type: "integer",
                nullable: false),
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    warehouse_name = table.Column<string>(type: "text",
                nullable: false),
                    quantity = table.Column<decimal>(type: "numeric",
                nullable: false),
                    average_cost = table.Column<decimal>(type: "numeric",
                nullable: false),
                    sale_price = table.Column<decimal>(type: "numeric",
                nullable: false)
                },
                constraints: table =>
                {
                    // The key covers only the surrogate id. The combination of branch, snapshot,
                    // part, product and warehouse is therefore not unique: inserting the same
                    // stock line twice produces two rows.
                    table.PrimaryKey("pk_branch_stock", x => x.id);
                });

            // Stores one header row per snapshot of each branch. parts is the expected number of
            // parts, received_parts is a PostgreSQL integer array mapped to List<int>, and
            // complete is a separate boolean. The database does not derive complete from the other
            // columns, so whatever writes these rows must keep the three consistent.
            migrationBuilder.CreateTable(
                name: "branch_stock_snapshots",
                columns: table => new
                {
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    snapshot_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    taken_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    parts = table.Column<int>(type: "integer",
                nullable: false),
                    received_parts = table.Column<List<int>>(type: "integer[]",
                nullable: false),
                    complete = table.Column<bool>(type: "boolean",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // The key is (branch_id, snapshot_id), so each branch has at most one header
                    // per snapshot. Re-delivering a header for the same pair must update the row
                    // rather than insert a new one, or the insert fails.
                    table.PrimaryKey("pk_branch_stock_snapshots", x => new { x.branch_id, x.snapshot_id });
                });

            // Stores inbound messages keyed by id. seq is a bigint but has no unique constraint,
            // so duplicate values are not rejected here. status and attempts are integers, and
            // processed_at_utc and error stay null until they are set. nonce and data are nullable
            // here, while both are required in sync_outbox.
            migrationBuilder.CreateTable(
                name: "sync_inbox",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    seq = table.Column<long>(type: "bigint",
                nullable: false),
                    from_branch = table.Column<string>(type: "text",
                nullable: false),
                    to = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<string>(type: "text",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    status = table.Column<int>(type: "integer",
                nullable: false),
                    attempts = table.Column<int>(type: "integer",
                nullable: false),
                    processed_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    error = table.Column<string>(type: "text",
                nullable: true),
                    nonce = table.Column<byte[]>(type: "bytea",
                nullable: true),
                    data = table.Column<byte[]>(type: "bytea",
                nullable: true)
                },
                constraints: table =>
                {
                    // The primary key on id lets the table reject a second insert of the same
                    // message id. This gives a database-level guard against storing one message
                    // twice.
                    table.PrimaryKey("pk_sync_inbox", x => x.id);
                });

            // Stores outgoing messages. nonce and data are required bytea columns and size is a
            // required integer, so each row must be written with its payload already present.
            // correlation_id, sent_at_utc, failed_at_utc and error are nullable and can be filled
            // in after the row is created.
            migrationBuilder.CreateTable(
                name: "sync_outbox",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    to = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<string>(type: "text",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    nonce = table.Column<byte[]>(type: "bytea",
                nullable: false),
                    data = table.Column<byte[]>(type: "bytea",
                nullable: false),
                    size = table.Column<int>(type: "integer",
                nullable: false),
                    correlation_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    sent_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    failed_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    error = table.Column<string>(type: "text",
                nullable: true)
                },
                constraints: table =>
                {
                    // Outbound rows are keyed by a client-supplied uuid id. The column has no
                    // value-generation annotation, so the inserting code must provide the Guid.
                    table.PrimaryKey("pk_sync_outbox", x => x.id);
                });

            // Holds synchronization progress. pull_cursor is a non-null bigint, while the
            // last-activity timestamps and the error fields (code, text, time) are all nullable,
            // so a fresh row only needs an id and a cursor value.
            migrationBuilder.CreateTable(
                name: "sync_state",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer",
                nullable: false),
                    pull_cursor = table.Column<long>(type: "bigint",
                nullable: false),
                    last_push_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    last_pull_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    last_snapshot_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    last_cleanup_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    last_error_code = table.Column<string>(type: "text",
                nullable: true),
                    last_error = table.Column<string>(type: "text",
                nullable: true),
                    last_error_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    // id is a plain integer key without an identity annotation, so PostgreSQL does
                    // not generate it and each insert must supply the value.
                    table.PrimaryKey("pk_sync_state", x => x.id);
                });

            // This non-unique B-tree index orders stock rows by branch_id, then snapshot_id, then
            // part. Queries filtering on branch_id alone, on branch_id and snapshot_id, or on all
            // three can use it as a leading prefix. It is created after the branch_stock table
            // because the index needs the table to exist.
            migrationBuilder.CreateIndex(
                name: "ix_branch_stock_branch_id_snapshot_id_part",
                table: "branch_stock",
                columns: new[] { "branch_id", "snapshot_id", "part" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each table created in Up. Dropping branch_stock also drops its index, so
            // the index is not removed by a separate call. With no foreign keys between these
            // tables, any drop order would succeed.
            migrationBuilder.DropTable(name: "branch_documents");

            migrationBuilder.DropTable(name: "branch_money");

            migrationBuilder.DropTable(name: "branch_sales");

            migrationBuilder.DropTable(name: "branch_shifts");

            // Dropping this table also removes ix_branch_stock_branch_id_snapshot_id_part, which
            // Up created on it.
            migrationBuilder.DropTable(name: "branch_stock");

            migrationBuilder.DropTable(name: "branch_stock_snapshots");

            migrationBuilder.DropTable(name: "sync_inbox");

            migrationBuilder.DropTable(name: "sync_outbox");

            // sync_state goes last, and any stored cursor and error fields are lost with it.
            migrationBuilder.DropTable(name: "sync_state");
        }
    }
}
