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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes every row in these tables along with them, so branch data held
            // only here is lost and is not restored by applying the migration again.
            migrationBuilder.DropTable(name: "branch_documents");

            migrationBuilder.DropTable(name: "branch_money");

            migrationBuilder.DropTable(name: "branch_sales");

            migrationBuilder.DropTable(name: "branch_shifts");

            migrationBuilder.DropTable(name: "branch_stock");

            migrationBuilder.DropTable(name: "branch_stock_snapshots");

            // The sync inbox, outbox and state are dropped too, so any queued messages not yet
            // applied or sent are discarded.
            migrationBuilder.DropTable(name: "sync_inbox");

            migrationBuilder.DropTable(name: "sync_outbox");

            migrationBuilder.DropTable(name: "sync_state");
        }
    }
}
