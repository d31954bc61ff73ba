using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class BranchCatalogAndTransfers : Migration
    {
    }
}
