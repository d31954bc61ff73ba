using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    public partial class BranchCatalogAndTransfers : Migration
    {
        /// <summary>
        /// Down reverses the branch catalog and transfer schema. Every dropped table and column is
        /// lost along with its data, so rolling back discards all transfers, branch prices and
        /// head-office catalog links.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped first, so nothing else in this method still refers to them when
            // the shared columns are removed.
            migrationBuilder.DropTable(
                name: "branch_transfers");

            migrationBuilder.DropTable(
                name: "product_branch_prices");

            // Each index is dropped before its column. Indexes on stock_documents.transfer_id and
            // the global_id columns must go before those columns are dropped below.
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

            // Peer branch id and name are stored on the stock document itself. Dropping them
            // removes the counterpart branch from any transfer documents.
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

            // global_id is what links a product to the head-office catalog. Its index is already
            // gone by this point.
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

            migrationBuilder.DropColumn(
                name: "product_global_id",
                table: "branch_stock");
        }
    }
}
