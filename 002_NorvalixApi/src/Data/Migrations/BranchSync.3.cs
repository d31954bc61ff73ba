using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    [DbContext(typeof(NorvalixDbContext))]
    [Migration("20261117224336_BranchSync")]
    public partial class BranchSync : Migration
    {
    }
}
