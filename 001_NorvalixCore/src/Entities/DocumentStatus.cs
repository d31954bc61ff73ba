/*
 * Declares the status, type and kind enums used by documents, stock, sales, money, debts and
 * branch sync.
 */
namespace Norvalix.Core.Entities;

public enum DocumentStatus
{
    /// <summary>
    /// DocumentStatus pins its numbers explicitly. The other enums number their members by
    /// declaration order from 0, so reordering or inserting members changes their integer values.
    /// </summary>
    Draft = 0,
    Posted = 1,
    Cancelled = 2
}

public enum Unit { Piece, Kg, Liter, Meter, Pack }
public enum StockDocumentType { Receipt, WriteOff, Transfer, Inventory, SupplierReturn, OpeningBalance, BranchTransferOut, BranchTransferIn }
public enum SaleType { Sale, Return }
public enum PaymentMethod { Cash, Card, Credit }
public enum CounterpartyKind { Supplier, Customer, Both }
public enum MoneyAccountType { Cash, Bank }
public enum MoneyTransactionKind { Sale, SaleReturn, PurchasePayment, SupplierPayment, CustomerPayment, Expense, Income, Transfer }
public enum DebtSource { Receipt, SupplierReturn, Sale, SaleReturn, SupplierPayment, CustomerPayment, PurchasePayment }
/// <summary>
/// MovementSource has every StockDocumentType member plus Sale and SaleReturn, but its numbers
/// differ from StockDocumentType's from SupplierReturn onward.
/// </summary>
public enum MovementSource { Receipt, WriteOff, Transfer, Inventory, SupplierReturn, Sale, SaleReturn, OpeningBalance, BranchTransferOut, BranchTransferIn }
public enum BranchTransferStatus { InTransit, Accepted, Rejected }
public enum SyncInboxStatus { Processed, Skipped, Unsupported, Failed }
