using Microsoft.EntityFrameworkCore.Migrations;
using Norvalix.Api.Data;

#nullable disable

namespace Norvalix.Api.Data.Migrations
{
    /// <inheritdoc />
    public partial class BusinessModules : Migration
    {
    }
}
