/*
 * Extends the PostgreSQL schema behind NorvalixDbContext. Up adds columns to categories, products,
 * branch_stock and stock_documents, creates the branch_transfers and product_branch_prices tables,
 * and indexes the new lookup columns. Down reverses these steps in a deliberate order: tables
 * first, then indexes, then columns. Every column added to an existing table is either nullable or
 * has a default, so rows already present stay valid when Up runs. Rolling back discards whatever
 * data the new columns and tables hold.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261201000000_BranchCatalogAndTransfers")]
    public partial class BranchCatalogAndTransfers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The uuid, timestamp with time zone, numeric and boolean type strings are PostgreSQL
            // types. No foreign key is declared for product_global_id, so it can hold a value that
            // matches no product's global_id.
            migrationBuilder.AddColumn<Guid>(
                name: "product_global_id",
                table: "branch_stock",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "catalog_updated_at_utc",
                table: "categories",
                type: "timestamp with time zone",
                nullable: true);

            // This column is NOT NULL, so existing rows need a fill value. PostgreSQL rejects
            // adding a NOT NULL column without a default to a table that already has rows, which
            // is why every existing category starts at version 0.
            migrationBuilder.AddColumn<long>(
                name: "catalog_version",
                table: "categories",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // The column is nullable, so existing categories keep null here until something
            // assigns them a value. The index created further down is not unique, so the database
            // allows duplicate values.
            migrationBuilder.AddColumn<Guid>(
                name: "global_id",
                table: "categories",
                type: "uuid",
                nullable: true);

            // The default of false places every existing category outside head-office management
            // until it is changed.
            migrationBuilder.AddColumn<bool>(
                name: "managed_by_head_office",
                table: "categories",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Plain numeric has no precision or scale, so PostgreSQL stores the exact value given
            // without rounding. Null leaves this price unset, which is distinct from a price of
            // zero.
            migrationBuilder.AddColumn<decimal>(
                name: "branch_price",
                table: "products",
                type: "numeric",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "branch_price_updated_at_utc",
                table: "products",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "catalog_updated_at_utc",
                table: "products",
                type: "timestamp with time zone",
                nullable: true);

            // This follows the same NOT NULL plus default pattern as categories.catalog_version,
            // so existing products also start at version 0.
            migrationBuilder.AddColumn<long>(
                name: "catalog_version",
                table: "products",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<Guid>(
                name: "global_id",
                table: "products",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "head_office_price",
                table: "products",
                type: "numeric",
                nullable: true);

            // Existing products get false here, matching the default used for categories.
            migrationBuilder.AddColumn<bool>(
                name: "managed_by_head_office",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "price_updated_at_utc",
                table: "products",
                type: "timestamp with time zone",
                nullable: true);

            // The peer branch is held as free text and a copy of its name, not as a key into any
            // table. Nothing in the schema checks that the two values agree.
            migrationBuilder.AddColumn<string>(
                name: "peer_branch_id",
                table: "stock_documents",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "peer_branch_name",
                table: "stock_documents",
                type: "text",
                nullable: true);

            // No foreign key to branch_transfers is declared. If a transfer row is deleted,
            // documents keep its id in this column and no cascade runs.
            migrationBuilder.AddColumn<Guid>(
                name: "transfer_id",
                table: "stock_documents",
                type: "uuid",
                nullable: true);

            // A transfer is stored as one row. Its lines live in a single non-null text column,
            // not in a child table. Nothing in the schema ties line_count or total to the contents
            // of lines, so any code that writes one of them has to keep the others consistent.
            // Status is a plain integer with no check constraint. out_document_id and
            // in_document_id have no foreign keys. received_at_utc is non-nullable with no
            // default, so every insert must supply it.
            migrationBuilder.CreateTable(
                name: "branch_transfers",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<string>(type: "text",
                nullable: false),
                    from_branch_id = table.Column<string>(type: "text",
                nullable: false),
                    from_branch_code = table.Column<string>(type: "text",
                nullable: false),
                    from_branch_name = table.Column<string>(type: "text",
                nullable: true),
                    to_branch_id = table.Column<string>(type: "text",
                nullable: false),
                    to_branch_code = table.Column<string>(type: "text",
                nullable: false),
                    to_branch_name = table.Column<string>(type: "text",
                nullable: true),
                    date = table.Column<DateOnly>(type: "date",
                nullable: false),
                    sent_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    sent_by_name = table.Column<string>(type: "text",
                nullable: true),
                    source_warehouse_name = table.Column<string>(type: "text",
                nullable: true),
                    target_warehouse_name = table.Column<string>(type: "text",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    status = table.Column<int>(type: "integer",
                nullable: false),
                    total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    accepted_total = table.Column<decimal>(type: "numeric",
                nullable: true),
                    has_difference = table.Column<bool>(type: "boolean",
                nullable: false),
                    lines = table.Column<string>(type: "text",
                nullable: false),
                    line_count = table.Column<int>(type: "integer",
                nullable: false),
                    out_document_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    in_document_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    decided_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    decided_by_name = table.Column<string>(type: "text",
                nullable: true),
                    reject_reason = table.Column<string>(type: "text",
                nullable: true),
                    receiver_document_number = table.Column<string>(type: "text",
                nullable: true),
                    returned_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    received_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    updated_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    // Only id is keyed. The number column has neither a unique constraint nor an
                    // index, so the database accepts two transfers with the same number.
                    table.PrimaryKey("pk_branch_transfers", x => x.id);
                });

            // This table holds per-branch prices as rows, separate from the single branch_price
            // column added to products above.
            migrationBuilder.CreateTable(
                name: "product_branch_prices",
                columns: table => new
                {
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    branch_id = table.Column<string>(type: "text",
                nullable: false),
                    price = table.Column<decimal>(type: "numeric",
                nullable: true),
                    updated_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows at most one row per product and branch pair;
                    // inserting a second row for the same pair fails. Because product_id leads the
                    // key, lookups by product alone can use this key's index.
                    table.PrimaryKey("pk_product_branch_prices", x => new { x.product_id, x.branch_id });
                    // Cascade means deleting a product also deletes all of its branch price rows,
                    // so no orphans are left behind.
                    table.ForeignKey(
                        name: "fk_product_branch_prices_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each of these four indexes is non-unique and sits on a nullable column. Many rows
            // can therefore share a value or hold null.
            migrationBuilder.CreateIndex(
                name: "ix_branch_stock_product_global_id",
                table: "branch_stock",
                column: "product_global_id");

            migrationBuilder.CreateIndex(
                name: "ix_categories_global_id",
                table: "categories",
                column: "global_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_global_id",
                table: "products",
                column: "global_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_documents_transfer_id",
                table: "stock_documents",
                column: "transfer_id");
        }

        /// <summary>
        /// Undoes Up. Data stored in the dropped tables and columns is lost, and Up recreates them
        /// empty or at their defaults.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The tables go first. product_branch_prices references products.id, which this method
            // never drops, so dropping that table early only removes the dependency before the
            // products columns change.
            migrationBuilder.DropTable(
                name: "branch_transfers");

            migrationBuilder.DropTable(
                name: "product_branch_prices");

            // Indexes are dropped before their columns. In PostgreSQL, dropping a column also
            // drops any index on it, so a DropIndex issued after the column was gone would fail
            // because the index no longer exists.
            migrationBuilder.DropIndex(
                name: "ix_stock_documents_transfer_id",
                table: "stock_documents");

            migrationBuilder.DropIndex(
                name: "ix_products_global_id",
                table: "products");

            migrationBuilder.DropIndex(
                name: "ix_categories_global_id",
                table: "categories");

            migrationBuilder.DropIndex(
                name: "ix_branch_stock_product_global_id",
                table: "branch_stock");

            // The columns are removed from each table in turn. This order is free because none of
            // these columns is referenced by another constraint once the indexes are gone.
            migrationBuilder.DropColumn(
                name: "peer_branch_id",
                table: "stock_documents");

            migrationBuilder.DropColumn(
                name: "peer_branch_name",
                table: "stock_documents");

            migrationBuilder.DropColumn(
                name: "transfer_id",
                table: "stock_documents");

            migrationBuilder.DropColumn(
                name: "branch_price",
                table: "products");

            migrationBuilder.DropColumn(
                name: "branch_price_updated_at_utc",
                table: "products");

            migrationBuilder.DropColumn(
                name: "catalog_updated_at_utc",
                table: "products");

            migrationBuilder.DropColumn(
                name: "catalog_version",
                table: "products");

            migrationBuilder.DropColumn(
                name: "global_id",
                table: "products");

            migrationBuilder.DropColumn(
                name: "head_office_price",
                table: "products");

            migrationBuilder.DropColumn(
                name: "managed_by_head_office",
                table: "products");

            migrationBuilder.DropColumn(
                name: "price_updated_at_utc",
                table: "products");

            migrationBuilder.DropColumn(
                name: "catalog_updated_at_utc",
                table: "categories");

            migrationBuilder.DropColumn(
                name: "catalog_version",
                table: "categories");

            migrationBuilder.DropColumn(
                name: "global_id",
                table: "categories");

            migrationBuilder.DropColumn(
                name: "managed_by_head_office",
                table: "categories");

            // This is the last step and leaves branch_stock as it was before Up ran.
            migrationBuilder.DropColumn(
                name: "product_global_id",
                table: "branch_stock");
        }
    }
}
