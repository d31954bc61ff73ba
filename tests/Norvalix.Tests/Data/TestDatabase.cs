using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Data;
using Npgsql;

namespace Norvalix.Tests.Data;

/// <summary>
/// A fresh PostgreSQL database per test class, on the server NORVALIX_TEST_DB names (.ci/run
/// starts one and creates the role).
/// </summary>
public static class TestDatabase
{
    public static string Server => Environment.GetEnvironmentVariable("NORVALIX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=norvalix;Password=norvalix;Database=norvalix_test";

    /// <summary>Drops and creates the database, and returns its connection string.</summary>
    public static async Task<string> CreateAsync(string name)
    {
        var cs = new NpgsqlConnectionStringBuilder(Server) { Database = "postgres", Pooling = false };
        await using (var conn = new NpgsqlConnection(cs.ConnectionString))
        {
            await conn.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", conn);
            await drop.ExecuteNonQueryAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", conn);
            await create.ExecuteNonQueryAsync();
        }
        return new NpgsqlConnectionStringBuilder(Server) { Database = name }.ConnectionString;
    }

    /// <summary>The context as Program.cs configures it, without the interceptors.</summary>
    public static NorvalixDbContext Context(string connectionString) =>
        new(new DbContextOptionsBuilder<NorvalixDbContext>()
            .UseNpgsql(connectionString)
            .UseSnakeCaseNamingConvention()
            .Options);
}
