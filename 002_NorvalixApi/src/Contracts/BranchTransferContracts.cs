using System.ComponentModel.DataAnnotations;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Contracts;

// Kod: BRANŞ TRANSFERİ FİŞİ - pano/cihaz DTO'ları (build/sevkiyat/onay).

/// <summary>BranchTransfer kaydı (başlık + satırlar).</summary>
public sealed record BranchTransferDto(
    Guid Id,
    string Number,
    string Direction,
    string FromBranchId, string FromBranchCode, string FromBranchName,
    string ToBranchId, string ToBranchCode, string ToBranchName,
    DateOnly Date, DateTimeOffset SentAtUtc, string SentByName,
    BranchTransferStatus Status, bool HasDifference,
    decimal Total, decimal? AcceptedTotal, int LineCount,
    DateTimeOffset? DecidedAtUtc, string? DecidedByName, string? RejectReason, bool Returned,
    string? Note, string SourceWarehouseName, string TargetWarehouseName, string? ReceiverDocumentNumber,
    Guid? OutDocumentId, Guid? InDocumentId,
    IReadOnlyList<BranchTransferLineDto> Lines);

/// <summary>Alıcı onay satırı: fiziki girilen kabul miktarı (Quantity=0 -> kaldı).</summary>
public sealed record BranchTransferAcceptLine(
    int LineNo,
    [Range(0, 100_000_000)] decimal Quantity);

/// <summary>Alıcı onay gövdesi: hedef tarafın DEPOSU + miktarlar + not.</summary>
public sealed record BranchTransferAcceptInput(
    Guid WarehouseId,
    IReadOnlyList<BranchTransferAcceptLine> Lines,
    [StringLength(500)] string? Note);
