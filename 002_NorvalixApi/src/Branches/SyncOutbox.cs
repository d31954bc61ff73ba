using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

/// <summary>Builds outbox rows: the payload is sealed under the org key, bound to its route.</summary>
public static class SyncOutbox
{
    public static SyncOutboxMessage Create(SyncActive active, string to, string type, byte[] payload,
        Guid? correlationId, DateTimeOffset createdAt)
    {
        var id = Guid.NewGuid();
        var (nonce, data) = SyncCrypto.Seal(active.OrgKey, payload, active.OrgId, active.BranchId, to, id, type);
        return new SyncOutboxMessage
        {
            Id = id,
            To = to,
            Type = type,
            CreatedAtUtc = createdAt,
            Nonce = nonce,
            Data = data,
            Size = data.Length,
            CorrelationId = correlationId
        };
    }
}
