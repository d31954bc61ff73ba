using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261117224336_BranchSync")]
    public partial class BranchSync : Migration
    {
    }
}
