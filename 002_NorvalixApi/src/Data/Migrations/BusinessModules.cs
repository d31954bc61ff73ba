using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261110000000_BusinessModules")]
    public partial class BusinessModules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_categories", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "counterparties",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    kind = table.Column<int>(type: "integer",
                nullable: false),
                    phone = table.Column<string>(type: "text",
                nullable: true),
                    tax_id = table.Column<string>(type: "text",
                nullable: true),
                    address = table.Column<string>(type: "text",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_counterparties", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "debt_entries",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint",
                nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    counterparty_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    source = table.Column<int>(type: "integer",
                nullable: false),
                    source_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    date_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    document_number = table.Column<string>(type: "text",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_debt_entries", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "document_counters",
                columns: table => new
                {
                    key = table.Column<string>(type: "text",
                nullable: false),
                    value = table.Column<long>(type: "bigint",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_document_counters", x => x.key);
                });

            migrationBuilder.CreateTable(
                name: "expense_categories",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_expense_categories", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "money_accounts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<int>(type: "integer",
                nullable: false),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_money_accounts", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "stock_balances",
                columns: table => new
                {
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    quantity = table.Column<decimal>(type: "numeric",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_stock_balances", x => new { x.product_id, x.warehouse_id });
                });

            migrationBuilder.CreateTable(
                name: "stock_movements",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint",
                nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    date_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    quantity = table.Column<decimal>(type: "numeric",
                nullable: false),
                    unit_cost = table.Column<decimal>(type: "numeric",
                nullable: false),
                    source = table.Column<int>(type: "integer",
                nullable: false),
                    document_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    document_number = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_stock_movements", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "warehouses",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    address = table.Column<string>(type: "text",
                nullable: true),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_warehouses", x => x.id);
                });

            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    sku = table.Column<string>(type: "text",
                nullable: true),
                    category_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    unit = table.Column<int>(type: "integer",
                nullable: false),
                    sale_price = table.Column<decimal>(type: "numeric",
                nullable: false),
                    purchase_price = table.Column<decimal>(type: "numeric",
                nullable: true),
                    average_cost = table.Column<decimal>(type: "numeric",
                nullable: false),
                    vat_rate = table.Column<decimal>(type: "numeric",
                nullable: false),
                    min_stock = table.Column<decimal>(type: "numeric",
                nullable: true),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    updated_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_products", x => x.id);
                    table.ForeignKey(
                        name: "fk_products_categories_category_id",
                        column: x => x.category_id,
                        principalTable: "categories",
                        principalColumn: "id");
                });

            migrationBuilder.CreateTable(
                name: "money_transactions",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    date_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    account_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    kind = table.Column<int>(type: "integer",
                nullable: false),
                    amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    document_number = table.Column<string>(type: "text",
                nullable: true),
                    source_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    counterparty_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    expense_category_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    is_manual = table.Column<bool>(type: "boolean",
                nullable: false),
                    created_by_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    created_by_name = table.Column<string>(type: "text",
                nullable: true),
                    transfer_group_id = table.Column<Guid>(type: "uuid",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_money_transactions", x => x.id);
                    table.ForeignKey(
                        name: "fk_money_transactions_counterparties_counterparty_id",
                        column: x => x.counterparty_id,
                        principalTable: "counterparties",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_money_transactions_expense_categories_expense_category_id",
                        column: x => x.expense_category_id,
                        principalTable: "expense_categories",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_money_transactions_money_accounts_account_id",
                        column: x => x.account_id,
                        principalTable: "money_accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "pos_terminals",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    code = table.Column<string>(type: "text",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    cash_account_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    is_active = table.Column<bool>(type: "boolean",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_pos_terminals", x => x.id);
                    table.ForeignKey(
                        name: "fk_pos_terminals_money_accounts_cash_account_id",
                        column: x => x.cash_account_id,
                        principalTable: "money_accounts",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_pos_terminals_warehouses_warehouse_id",
                        column: x => x.warehouse_id,
                        principalTable: "warehouses",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_documents",
                columns: table => new
                {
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
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    target_warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    counterparty_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    paid_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    payment_account_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    note = table.Column<string>(type: "text",
                nullable: true),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    created_by_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    created_by_name = table.Column<string>(type: "text",
                nullable: true),
                    posted_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    cancelled_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_stock_documents", x => x.id);
                    table.ForeignKey(
                        name: "fk_stock_documents_counterparties_counterparty_id",
                        column: x => x.counterparty_id,
                        principalTable: "counterparties",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_stock_documents_warehouses_target_warehouse_id",
                        column: x => x.target_warehouse_id,
                        principalTable: "warehouses",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_stock_documents_warehouses_warehouse_id",
                        column: x => x.warehouse_id,
                        principalTable: "warehouses",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_barcodes",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    code = table.Column<string>(type: "text",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_product_barcodes", x => x.id);
                    table.ForeignKey(
                        name: "fk_product_barcodes_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "sales",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<string>(type: "text",
                nullable: false),
                    type = table.Column<int>(type: "integer",
                nullable: false),
                    terminal_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    shift_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    warehouse_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    cashier_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    cashier_name = table.Column<string>(type: "text",
                nullable: true),
                    customer_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    created_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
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
                    cash_received = table.Column<decimal>(type: "numeric",
                nullable: true),
                    change = table.Column<decimal>(type: "numeric",
                nullable: true),
                    original_sale_id = table.Column<Guid>(type: "uuid",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sales", x => x.id);
                    table.ForeignKey(
                        name: "fk_sales_counterparties_customer_id",
                        column: x => x.customer_id,
                        principalTable: "counterparties",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_sales_pos_terminals_terminal_id",
                        column: x => x.terminal_id,
                        principalTable: "pos_terminals",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_sales_sales_original_sale_id",
                        column: x => x.original_sale_id,
                        principalTable: "sales",
                        principalColumn: "id");
                });

            migrationBuilder.CreateTable(
                name: "shifts",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    terminal_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    number = table.Column<int>(type: "integer",
                nullable: false),
                    opened_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: false),
                    opened_by_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    opened_by_name = table.Column<string>(type: "text",
                nullable: true),
                    opening_cash = table.Column<decimal>(type: "numeric",
                nullable: false),
                    closed_at_utc = table.Column<DateTimeOffset>(type: "timestamp with time zone",
                nullable: true),
                    closed_by_id = table.Column<Guid>(type: "uuid",
                nullable: true),
                    closed_by_name = table.Column<string>(type: "text",
                nullable: true),
                    closing_cash = table.Column<decimal>(type: "numeric",
                nullable: true),
                    expected_cash = table.Column<decimal>(type: "numeric",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_shifts", x => x.id);
                    table.ForeignKey(
                        name: "fk_shifts_pos_terminals_terminal_id",
                        column: x => x.terminal_id,
                        principalTable: "pos_terminals",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "stock_document_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    document_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    line_no = table.Column<int>(type: "integer",
                nullable: false),
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    quantity = table.Column<decimal>(type: "numeric",
                nullable: false),
                    unit_cost = table.Column<decimal>(type: "numeric",
                nullable: true),
                    expected_quantity = table.Column<decimal>(type: "numeric",
                nullable: true),
                    new_sale_price = table.Column<decimal>(type: "numeric",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_stock_document_lines", x => x.id);
                    table.ForeignKey(
                        name: "fk_stock_document_lines_products_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_stock_document_lines_stock_documents_document_id",
                        column: x => x.document_id,
                        principalTable: "stock_documents",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "sale_lines",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    sale_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    line_no = table.Column<int>(type: "integer",
                nullable: false),
                    product_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    name = table.Column<string>(type: "text",
                nullable: false),
                    unit = table.Column<int>(type: "integer",
                nullable: false),
                    quantity = table.Column<decimal>(type: "numeric",
                nullable: false),
                    unit_price = table.Column<decimal>(type: "numeric",
                nullable: false),
                    discount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    total = table.Column<decimal>(type: "numeric",
                nullable: false),
                    vat_rate = table.Column<decimal>(type: "numeric",
                nullable: false),
                    vat_amount = table.Column<decimal>(type: "numeric",
                nullable: false),
                    unit_cost = table.Column<decimal>(type: "numeric",
                nullable: false),
                    returned_quantity = table.Column<decimal>(type: "numeric",
                nullable: false),
                    original_line_id = table.Column<Guid>(type: "uuid",
                nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sale_lines", x => x.id);
                    table.ForeignKey(
                        name: "fk_sale_lines_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "sale_payments",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    sale_id = table.Column<Guid>(type: "uuid",
                nullable: false),
                    method = table.Column<int>(type: "integer",
                nullable: false),
                    amount = table.Column<decimal>(type: "numeric",
                nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_sale_payments", x => x.id);
                    table.ForeignKey(
                        name: "fk_sale_payments_sales_sale_id",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "ix_expense_categories_name",
                table: "expense_categories",
                column: "name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_money_accounts_name",
                table: "money_accounts",
                column: "name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_money_transactions_account_id",
                table: "money_transactions",
                column: "account_id");

            migrationBuilder.CreateIndex(
                name: "ix_money_transactions_counterparty_id",
                table: "money_transactions",
                column: "counterparty_id");

            migrationBuilder.CreateIndex(
                name: "ix_money_transactions_expense_category_id",
                table: "money_transactions",
                column: "expense_category_id");

            migrationBuilder.CreateIndex(
                name: "ix_pos_terminals_cash_account_id",
                table: "pos_terminals",
                column: "cash_account_id");

            migrationBuilder.CreateIndex(
                name: "ix_pos_terminals_code",
                table: "pos_terminals",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_pos_terminals_warehouse_id",
                table: "pos_terminals",
                column: "warehouse_id");

            migrationBuilder.CreateIndex(
                name: "ix_product_barcodes_code",
                table: "product_barcodes",
                column: "code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_product_barcodes_product_id",
                table: "product_barcodes",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_category_id",
                table: "products",
                column: "category_id");

            migrationBuilder.CreateIndex(
                name: "ix_products_sku",
                table: "products",
                column: "sku",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_sale_lines_sale_id",
                table: "sale_lines",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sale_payments_sale_id",
                table: "sale_payments",
                column: "sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_customer_id",
                table: "sales",
                column: "customer_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_original_sale_id",
                table: "sales",
                column: "original_sale_id");

            migrationBuilder.CreateIndex(
                name: "ix_sales_terminal_id",
                table: "sales",
                column: "terminal_id");

            migrationBuilder.CreateIndex(
                name: "ix_shifts_terminal_id",
                table: "shifts",
                column: "terminal_id",
                unique: true,
                filter: "closed_at_utc IS NULL");

            migrationBuilder.CreateIndex(
                name: "ix_stock_document_lines_document_id",
                table: "stock_document_lines",
                column: "document_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_document_lines_product_id",
                table: "stock_document_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_documents_counterparty_id",
                table: "stock_documents",
                column: "counterparty_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_documents_number",
                table: "stock_documents",
                column: "number",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_stock_documents_target_warehouse_id",
                table: "stock_documents",
                column: "target_warehouse_id");

            migrationBuilder.CreateIndex(
                name: "ix_stock_documents_warehouse_id",
                table: "stock_documents",
                column: "warehouse_id");

            migrationBuilder.CreateIndex(
                name: "ix_warehouses_name",
                table: "warehouses",
                column: "name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "sale_payments");

            migrationBuilder.DropTable(
                name: "sale_lines");

            migrationBuilder.DropTable(
                name: "stock_document_lines");

            migrationBuilder.DropTable(
                name: "shifts");

            migrationBuilder.DropTable(
                name: "sales");

            migrationBuilder.DropTable(
                name: "product_barcodes");

            migrationBuilder.DropTable(
                name: "stock_documents");

            migrationBuilder.DropTable(
                name: "pos_terminals");

            migrationBuilder.DropTable(
                name: "money_transactions");

            migrationBuilder.DropTable(
                name: "products");

            migrationBuilder.DropTable(
                name: "warehouses");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "stock_balances");

            migrationBuilder.DropTable(
                name: "money_accounts");

            migrationBuilder.DropTable(
                name: "expense_categories");

            migrationBuilder.DropTable(
                name: "document_counters");

            migrationBuilder.DropTable(
                name: "debt_entries");

            migrationBuilder.DropTable(
                name: "counterparties");

            migrationBuilder.DropTable(
                name: "categories");
        }
    }
}
