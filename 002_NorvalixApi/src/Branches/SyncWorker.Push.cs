/*
 * Drains the outbox in rounds. Each round reads the oldest pending rows, stamps oversize ones
 * failed and packs the rest into one byte-limited batch. A successful push marks that batch sent
 * and saves; a rejection naming one row stamps that row and retries the others. The loop ends when
 * nothing is pending.
 */
using Microsoft.EntityFrameworkCore;
using Norvalix.Api.Business;
using Norvalix.Api.Data;
using Norvalix.Core.Entities;
using Norvalix.Licensing.Online;

namespace Norvalix.Api.Branches;

public sealed partial class SyncWorker
{
    /// <summary>
    /// Sends the unsent outbox in creation order, in batches within the relay's count and byte
    /// limits. A message the relay can never take (too large, bad recipient) is stamped failed and
    /// the rest go on; any other relay error ends the push. Returns the number accepted.
    /// </summary>
    private async Task<int> PushAsync(CancellationToken ct)
    {
        // One scope and context for the whole push, so every stamp on tracked rows is saved by the
        // same SaveChangesAsync calls.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NorvalixDbContext>();
        var accepted = 0;
        while (true)
        {
            var rows = await db.SyncOutbox.Where(m => m.SentAtUtc == null && m.FailedAtUtc == null)
                .OrderBy(m => m.CreatedAtUtc).Take(SyncProtocol.MaxMessagesPerPush).ToListAsync(ct);
            if (rows.Count == 0) break;

            var batch = new List<SyncOutboxMessage>();
            var bytes = 0;
            foreach (var row in rows)
            {
                if (row.Size > SyncProtocol.MaxMessageBytes)
                {
                    StampFailure(row, "sync_message_too_large");
                    continue;
                }
                // The first row always joins the batch. Example: with a 100-byte limit and sizes
                // 60, 30 and 20, the batch takes 60 and 30, and the 20-byte row waits for the next
                // round.
                if (batch.Count > 0 && bytes + row.Size > SyncProtocol.MaxPushBytes) break;
                batch.Add(row);
                bytes += row.Size;
            }

            if (batch.Count > 0)
            {
                try
                {
                    var auth = _branches.Auth();
                    var response = await _relay.PushAsync(new SyncPushRequest(auth.Key, auth.MachineId,
                        batch.Select(r => new SyncOutgoingMessage(r.Id, r.To, r.Type, r.CreatedAtUtc, r.Nonce, r.Data)).ToList()), ct);
                    var now = _time.GetUtcNow();
                    foreach (var row in batch) row.SentAtUtc = now;
                    // The count comes from the relay's reply, not from the batch size.
                    accepted += response.Accepted;
                    await db.SaveChangesAsync(ct);
                    await UpdateStateAsync(s => s.LastPushAtUtc = now, ct);
                    // Skips the save below, since this path has already saved.
                    continue;
                }
                catch (BusinessException e) when (e.Code is "sync_invalid_recipient" or "sync_message_too_large"
                    && e.Extra != null && e.Extra.TryGetValue("index", out var i) && i is int index
                    && index >= 0 && index < batch.Count)
                {
                    // Only the named row is stamped; the rest of the batch stays pending for the
                    // next round.
                    StampFailure(batch[index], e.Code);
                }
            }
            // Persists the failure stamps before the next query reads the outbox again.
            await db.SaveChangesAsync(ct);
        }
        return accepted;
    }
}
