/*
 * Defines versioned record shapes for sales, stock transfers and branch prices, and helpers that
 * turn them into UTF-8 JSON and back. All serialization goes through one shared options object.
 * Its camelCase naming writes each record's V field as "v", which ReadVersion checks before a full
 * deserialize. Chunk splits long lists so that each serialized part stays near a byte limit.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Branches;

public sealed record SyncSalePayload(
    int V, Guid Id, string Number, SaleType Type, DateTimeOffset CreatedAtUtc, Guid ShiftId,
    string? TerminalCode, string? TerminalName, string? WarehouseName, string? CashierName, string? CustomerName,
    decimal Subtotal, decimal DiscountTotal, decimal Total, decimal VatTotal, decimal CostTotal,
    Guid? OriginalSaleId, string? OriginalSaleNumber, IReadOnlyList<SyncSaleLine> Lines, IReadOnlyList<SyncPayment> Payments);

public static class SyncPayloads
{
    public const int Version = 1;
    public const int MaxSnapshotPartBytes = 512000;
    public const int MaxDocumentBytes = 921600;
    public const int MaxCatalogPartBytes = 512000;

    /// <summary>
    /// Estimates each part's size as a 256-byte allowance plus each item's serialized length plus
    /// one separator byte. With maxBytes 1000 and 400-byte items, the first item brings the total
    /// to 657 and the second would bring it to 1058, so each part holds one item. An item larger
    /// than the limit still gets a part of its own, and empty input returns no parts.
    /// </summary>
    public static List<List<T>> Chunk<T>(IReadOnlyList<T> items, int maxBytes = MaxSnapshotPartBytes)
    {
        var parts = new List<List<T>>();
        var current = new List<T>();
        var bytes = 256;
        foreach (var item in items)
        {
            var serialized = Serialize(item).Length + 1;
            if (current.Count > 0 && bytes + serialized > maxBytes)
            {
                parts.Add(current);
                current = [];
                bytes = 256;
            }
            current.Add(item);
            bytes += serialized;
        }
        if (current.Count > 0)
        {
            parts.Add(current);
        }
        return parts;
    }

    public static byte[] Serialize<T>(T payload) => JsonSerializer.SerializeToUtf8Bytes(payload, Json);

    /// <summary>
    /// Throws JsonException when the content deserializes to null, such as a literal null.
    /// </summary>
    public static T Deserialize<T>(byte[] plaintext) =>
        JsonSerializer.Deserialize<T>(plaintext, Json) ?? throw new JsonException("Mesajın məzmunu boşdur.");

    /// <summary>
    /// Returns 0 for malformed JSON, a non-object root, or a missing or non-integer "v", so callers
    /// can turn away unknown payloads without catching exceptions.
    /// </summary>
    public static int ReadVersion(byte[] plaintext)
    {
        try
        {
            using var document = JsonDocument.Parse(plaintext);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("v", out var value)
                && value.TryGetInt32(out var version)
                    ? version : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Enums are written as camelCase strings, but numeric enum values are still accepted when
    /// reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
}

/// <summary>A stock transfer from one branch to another, as sent to the receiving branch.</summary>
public sealed record SyncTransferPayload(
    int V,
    Guid TransferId,
    string Number,
    string FromBranchId,
    string FromBranchCode,
    string FromBranchName,
    string ToBranchId,
    string ToBranchCode,
    string ToBranchName,
    DateOnly Date,
    DateTimeOffset SentAtUtc,
    string? SentByName,
    string? WarehouseName,
    string? Note,
    decimal Total,
    IReadOnlyList<SyncTransferLine> Lines);

public sealed record SyncTransferLine(
    int LineNo,
    Guid ProductGlobalId,
    string Name,
    string? Sku,
    string? Barcode,
    Norvalix.Core.Entities.Unit Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal? AcceptedQuantity = null);

/// <summary>One branch-specific price for a product.</summary>
public sealed record SyncPriceItem(
    Guid ProductGlobalId,
    string? BranchId,
    decimal? Price,
    DateTimeOffset UpdatedAtUtc);
