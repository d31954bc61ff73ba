using System;
using System.Collections.Generic;

namespace Norvalix.Licensing.Online;

/// <summary>
/// One branch's view of its branch group.
/// </summary>
public sealed record SyncBranchInfo(string BranchId, string Code, string Name, bool IsHeadOffice, bool Joined, DateTimeOffset? LastSeenAtUtc);

/// <summary>A batch of outgoing envelopes pushed by one machine.</summary>
public sealed record SyncPushRequest(string Key, string MachineId, IReadOnlyList<SyncOutgoingMessage> Messages);

/// <summary>A single envelope addressed to a recipient, carrying its nonce and data.</summary>
public sealed record SyncOutgoingMessage(Guid Id, string To, string Type, DateTimeOffset CreatedAtUtc, byte[] Nonce, byte[] Data);

/// <summary>Outcome of pushing envelopes: newly accepted vs. duplicates.</summary>
public sealed record SyncPushResponse(int Accepted, int Duplicates);

/// <summary>Pull query: deliver envelopes for <see cref="MachineId"/> after sequence <see cref="After"/>, up to <see cref="Limit"/>.</summary>
public sealed record SyncPullRequest(string Key, string MachineId, long After = 0, int Limit = SyncProtocol.MaxPullLimit);

/// <summary>A stored envelope as the recipient pulls it back, with its server ordering <see cref="Seq"/>.</summary>
public sealed record SyncIncomingMessage(long Seq, Guid Id, string From, string To, string Type, DateTimeOffset CreatedAtUtc, byte[] Nonce, byte[] Data);
