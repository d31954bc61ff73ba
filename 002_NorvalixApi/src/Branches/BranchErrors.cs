/*
 * Builds the BusinessException instances for head-office sync, branch membership and inter-branch
 * transfer rules. Each factory pairs a fixed snake_case code with an Azerbaijani user message.
 * Most go through the BusinessException helpers Conflict, NotFound or BadRequest, and
 * NotHeadOffice uses the constructor with an explicit 403. Codes that other code may need to
 * compare against are public constants. The rest are inline literals.
 */
using Norvalix.Api.Business;

namespace Norvalix.Api.Branches;

/// <summary>Sinxronizasiya/filial xətaları.</summary>
public static class BranchErrors
{
    /// <summary>
    /// The values of these constants are the codes that clients see, so renaming one changes the
    /// API contract even if every reference in the code is updated.
    /// </summary>
    public const string OrgKeyExistsCode = "sync_org_key_exists";
    public const string OrgKeyMissingCode = "sync_org_key_missing";
    public const string JoinKeyExpiredCode = "sync_join_key_expired";
    public const string ProductManagedCode = "product_managed_by_head_office";
    public const string CategoryManagedCode = "category_managed_by_head_office";
    public const string ModuleInactiveCode = "branch_module_inactive";
    public const string BranchNotFoundCode = "branch_not_found";
    public const string TransferTargetInvalidCode = "transfer_target_invalid";
    public const string TransferLocalProductCode = "transfer_local_product";
    public const string TransferNotFoundCode = "transfer_not_found";
    public const string TransferNotPendingCode = "transfer_not_pending";
    public const string TransferProductMissingCode = "transfer_product_missing";
    public const string TransferNothingAcceptedCode = "transfer_nothing_accepted";
    public const string TransferCannotCancelCode = "transfer_cannot_cancel";
    public const string TransferTooLargeCode = "transfer_too_large";

    /// <summary>
    /// Each factory returns a new exception rather than throwing it, so the caller writes `throw
    /// BranchErrors.X()`.
    /// </summary>
    public static BusinessException OrgKeyExists() => BusinessException.Conflict(
        OrgKeyExistsCode, "Şirkətin açarı artıq yaradılıb");

    public static BusinessException OrgKeyMissing() => BusinessException.Conflict(
        OrgKeyMissingCode, "Əvvəlcə şirkətin açarını yaradın");

    /// <summary>
    /// This is the only factory that sets the status number directly. Its code, like the next two,
    /// has no constant, so callers that match on it must repeat the literal.
    /// </summary>
    public static BusinessException NotHeadOffice() =>
        new BusinessException(403, "sync_not_head_office", "Bu əməliyyatı yalnız mərkəz edə bilər");

    /// <summary>
    /// Raised when a branch that has already joined a company tries to join again.
    /// </summary>
    public static BusinessException AlreadyJoined() =>
        BusinessException.Conflict("sync_already_joined", "Bu filial artıq şirkətə qoşulub");

    public static BusinessException JoinRequestNotFound() =>
        BusinessException.NotFound("sync_join_request_not_found", "Qoşulma sorğusu tapılmadı");

    /// <summary>409 product_managed_by_head_office; sahə siyahısı verilibsə details-ə "fields" kimi əlavə edilir.</summary>
    public static BusinessException ProductManaged(IEnumerable<string>? fields = null) =>
        BusinessException.Conflict(
            ProductManagedCode,
            "Mərkəzi məhsulu yalnız mərkəz dəyişə bilər",
            fields != null ? new Dictionary<string, object?> { ["fields"] = fields.ToArray() } : null);

    /// <summary>
    /// This is the category counterpart of ProductManaged, but it never attaches a list of fields.
    /// </summary>
    public static BusinessException CategoryManaged() => BusinessException.Conflict(
        CategoryManagedCode, "Mərkəzi kateqoriyanı yalnız mərkəz dəyişə bilər");

    public static BusinessException ModuleInactive() => BusinessException.Conflict(
        ModuleInactiveCode, "Filial modulu aktiv deyil");

    public static BusinessException BranchNotFound() => BusinessException.NotFound(
        BranchNotFoundCode, "Filial tapılmadı");

    /// <summary>
    /// According to its message, the target must be a different branch that has already joined the
    /// company.
    /// </summary>
    public static BusinessException TransferTargetInvalid() => BusinessException.BadRequest(
        TransferTargetInvalidCode, "Qəbul edən filialı seçin (şirkətə qoşulmuş başqa filial)");

    /// <summary>
    /// The offending product's name goes into the details under "productName", so the client can
    /// point out which line failed.
    /// </summary>
    public static BusinessException TransferLocalProduct(string productName) => BusinessException.BadRequest(
        TransferLocalProductCode,
        "Filiallar arası transferdə yalnız mərkəzi məhsullar ola bilər",
        new Dictionary<string, object?> { ["productName"] = productName });

    public static BusinessException TransferNotFound() => BusinessException.NotFound(
        TransferNotFoundCode, "Transfer tapılmadı");

    /// <summary>
    /// According to its message, this covers a transfer that has already been accepted or rejected.
    /// A transfer can leave the pending state only once.
    /// </summary>
    public static BusinessException TransferNotPending() => BusinessException.Conflict(
        TransferNotPendingCode, "Transfer artıq qəbul edilib və ya ondan imtina edilib");

    /// <summary>
    /// According to its message, the receiving branch's catalogue does not yet contain this
    /// product. The name is carried in the details as in TransferLocalProduct.
    /// </summary>
    public static BusinessException TransferProductMissing(string productName) => BusinessException.Conflict(
        TransferProductMissingCode,
        "Məhsul bu filialın kataloqunda hələ yoxdur",
        new Dictionary<string, object?> { ["productName"] = productName });

    /// <summary>
    /// The message tells the user to reject the transfer when no accepted quantity is given.
    /// </summary>
    public static BusinessException TransferNothingAccepted() => BusinessException.BadRequest(
        TransferNothingAcceptedCode, "Qəbul edilən miqdar yoxdur: transferdən imtina edin");

    /// <summary>
    /// According to its message, an inter-branch transfer document cannot be cancelled by hand.
    /// </summary>
    public static BusinessException TransferCannotCancel() => BusinessException.Conflict(
        TransferCannotCancelCode, "Filiallar arası transferin sənədi əl ilə ləğv edilmir");

    /// <summary>
    /// The message advises splitting an oversized line across several transfers.
    /// </summary>
    public static BusinessException TransferTooLarge() => BusinessException.BadRequest(
        TransferTooLargeCode, "Transferdə sətir çox böyükdür: onu bir neçə transferə bölün");
}
