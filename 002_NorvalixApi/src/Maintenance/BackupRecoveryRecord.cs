/*
 * Recovery request record whose text form prints only RequestId and KeyId and masks the private
 * key.
 */
using System.Text;

namespace Norvalix.Api.Maintenance;

/// <summary>bərpa sorğusunun qeydi; şəxsi açar mətn görünüşündə gizlədilir.</summary>
public sealed record BackupRecoveryRecord(
    string RequestId,
    string KeyId,
    string BackupId,
    string PrivateKeyPem,
    string Status,
    DateTimeOffset RequestedAtUtc)
{
    /// <summary>
    /// Other fields are omitted from ToString output.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("RequestId = ").Append(RequestId)
            .Append(", KeyId = ").Append(KeyId)
            .Append(", PrivateKeyPem = ***");
        return true;
    }
}
