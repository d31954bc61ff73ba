using Microsoft.Extensions.Configuration;

namespace Norvalix.Api.Tenancy;

/// <summary>
/// Single-company install: one tenant whose database comes from ConnectionStrings:Default.
/// </summary>
public sealed class LocalTenantContext(IConfiguration configuration) : ITenantContext
{
    public string TenantId => "local";

    public string ConnectionString { get; } = configuration.GetConnectionString("Default") is { Length: > 0 } cs
        ? cs
        : throw new InvalidOperationException("ConnectionStrings:Default konfiqurasiyada yoxdur.");
}
