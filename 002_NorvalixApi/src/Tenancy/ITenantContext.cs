/*
 * Exposes a tenant identifier together with a connection string, both read-only.
 */
namespace Norvalix.Api.Tenancy;

public interface ITenantContext
{
    string TenantId { get; }
    string ConnectionString { get; }
}
