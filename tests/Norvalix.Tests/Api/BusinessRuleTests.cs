/*
 * Exercises the refusals and reversals that sales, returns and stock documents depend on, all
 * through the shared Shop on its own database. Each test makes its own products and
 * counterparties, then reads stock, average cost and balances back over HTTP. Tests that need
 * shortages to be refused turn negative stock off, then turn it back on in finally, because every
 * test in the class shares that company setting. Sales, returns, cancellations and transfers are
 * traced through their numbers, so a wrong cost or balance shows up as a wrong total.
 */
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Contracts;
using Norvalix.Api.Controllers;
using Norvalix.Core.Entities;
using Xunit;

namespace Norvalix.Tests.Api;

/// <summary>
/// A separate database keeps these stock, shift and balance changes out of the BusinessTests
/// figures.
/// </summary>
public sealed class BusinessRulesApp() : BusinessAppBase("norvalix_test_business_rules") { }

/// <summary>The refusals and reversals the POS and stock documents rest on.</summary>
public sealed class BusinessRuleTests(BusinessRulesApp app) : IClassFixture<BusinessRulesApp>
{
    [Fact]
    public async Task Sale_is_refused_unless_paid_exactly_in_stock_and_on_an_open_shift_and_a_retry_is_not_sold_twice()
    {
        var shop = await app.ShopAsync();
        // Price 3, with an opening stock of 2 at cost 1.2, which becomes the average cost.
        var tea = await shop.Product("Çay", 3, opening: new ProductOpeningStockInput(2, null, 1.2m));
        Assert.Equal((2m, (decimal?)1.2m), (tea.Stock, tea.AverageCost));
        var shift = await shop.OpenShift();
        // A second shift on the same terminal is refused while one is open.
        Assert.Equal("shift_already_open", await Shop.Refused(() =>
            shop.Do<PosController, ShiftDto>(c => c.OpenShift(new OpenShiftRequest(shop.Terminal, 0), default))));

        // With negative stock off, selling more than is held is refused below.
        await shop.SetNegativeStock(false);
        try
        {
            // Two at 3 comes to 6, so a cash payment of 5 does not match.
            Assert.Equal("payment_mismatch", await Shop.Refused(() => shop.Sell(shift, tea.Id, 2, [new(PaymentMethod.Cash, 5)])));
            // A payment of 6 with only 5 cash received is refused as well.
            Assert.Equal("payment_mismatch", await Shop.Refused(() => shop.Sell(shift, tea.Id, 2, [new(PaymentMethod.Cash, 6)], cashReceived: 5)));
            // A credit payment needs a customer.
            Assert.Equal("customer_required", await Shop.Refused(() => shop.Sell(shift, tea.Id, 2, [new(PaymentMethod.Credit, 6)])));
            // A discount of 4 on one piece priced 3 is refused.
            Assert.Equal("invalid_discount", await Shop.Refused(() => shop.Sell(shift, tea.Id, 1, [new(PaymentMethod.Cash, 1)], discount: 4)));
            // Three pieces are asked for and only two are held.
            Assert.Equal("insufficient_stock", await Shop.Refused(() => shop.Sell(shift, tea.Id, 3, [new(PaymentMethod.Cash, 9)])));
            // Stock is still 2, so none of the refusals moved it.
            Assert.Equal(2m, await shop.Stock(tea.Id));

            // The offline queue may send a receipt twice: the second answer is the first sale.
            var id = Guid.NewGuid();
            // The sale carries an id chosen by the caller, and sending it again returns the same
            // sale number.
            var sale = await shop.Sell(shift, tea.Id, 2, [new(PaymentMethod.Cash, 6)], id: id);
            Assert.Equal(sale.Number, (await shop.Sell(shift, tea.Id, 2, [new(PaymentMethod.Cash, 6)], id: id)).Number);
            // Stock is 0, not -2, so the repeated receipt took nothing.
            Assert.Equal(0m, await shop.Stock(tea.Id));

            // The sale's till entry is found by its document number.
            var till = (await shop.Get("/api/money-transactions?kind=sale")).GetProperty("items").EnumerateArray()
                .Single(t => t.GetProperty("documentNumber").GetString() == sale.Number).GetProperty("id").GetGuid();
            // A money transaction made by a sale cannot be deleted by hand.
            Assert.Equal("transaction_locked", await Shop.Refused(() => shop.Do<AccountingController, IActionResult>(c => c.Delete(till, default))));

            // The counted 106 equals the 100 opened with plus the 6 sold.
            await shop.Do<PosController, ShiftDto>(c => c.CloseShift(shift, new CloseShiftRequest(106), default));
            // Closing the same shift again is refused.
            Assert.Equal("shift_closed", await Shop.Refused(() => shop.Do<PosController, ShiftDto>(c => c.CloseShift(shift, new CloseShiftRequest(106), default))));
            // Selling on the closed shift is refused.
            Assert.Equal("shift_not_open", await Shop.Refused(() => shop.Sell(shift, tea.Id, 1, [new(PaymentMethod.Cash, 3)])));
        }
        finally
        {
            // Turns negative stock back on even when a check fails, because the other tests in the
            // class share the setting.
            await shop.SetNegativeStock(true);
        }
    }

    [Fact]
    public async Task Credit_sale_and_its_return_move_the_customer_debt_and_a_line_is_not_returned_beyond_its_quantity()
    {
        var shop = await app.ShopAsync();
        // Price 3, with an opening stock of 5 at cost 1.
        var juice = await shop.Product("Şirə", 3, opening: new ProductOpeningStockInput(5, null, 1));
        var customer = await shop.Counterparty("Nisyə müştəri", CounterpartyKind.Customer);
        var shift = await shop.OpenShift();
        // Two pieces sold on credit for 6 become the customer's debt.
        var sale = await shop.Sell(shift, juice.Id, 2, [new(PaymentMethod.Credit, 6)], customer.Id);
        Assert.Equal(6m, await shop.Balance(customer.Id));

        // Returning one piece on credit takes 3 off the debt.
        await shop.Return(shift, sale, 1, PaymentMethod.Credit);
        // Only one piece of the line is left to return, so 2 is too many.
        Assert.Equal("return_quantity_exceeded", await Shop.Refused(() => shop.Return(shift, sale, 2, PaymentMethod.Credit)));
        // Balance 6 - 3 = 3 and stock 5 - 2 + 1 = 4.
        Assert.Equal((3m, 4m), (await shop.Balance(customer.Id), await shop.Stock(juice.Id)));

        // Tills returning the same sold piece at once: only one of them gets it back.
        var paid = await shop.Sell(shift, juice.Id, 1, [new(PaymentMethod.Cash, 3)]);
        // A one-piece cash sale is returned by four callers at once; Record.ExceptionAsync gives
        // null for a success and the exception otherwise, so the outcomes can be counted.
        var tries = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Record.ExceptionAsync(() => shop.Return(shift, paid, 1, PaymentMethod.Cash))));
        // Exactly one of the four returns succeeds.
        Assert.Single(tries, e => e is null);

        // A payment of 3 clears the remaining debt of 3.
        await shop.Do<AccountingController, MoneyTransactionDto>(c => c.Create(new MoneyTransactionInput(ManualTransactionKind.CustomerPayment,
            DateOnly.FromDateTime(DateTime.Now), shop.Cash, null, 3, customer.Id, null, null), default));
        var ledger = await shop.Get($"/api/counterparties/{customer.Id}/ledger");
        // Only the credit sale, its return and the payment reach this customer's ledger, because
        // the cash sale has no customer.
        Assert.Equal(new[] { "sale", "saleReturn", "customerPayment" },
            ledger.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("source").GetString()));
        // Ledger total 6 - 3 - 3 = 0.
        Assert.Equal(0m, ledger.GetProperty("closingBalance").GetDecimal());
    }

    [Fact]
    public async Task Cancelled_receipt_takes_back_its_stock_supplier_debt_and_payment_only_while_the_goods_are_there()
    {
        var shop = await app.ShopAsync();
        // Price 4 and no opening stock.
        var flour = await shop.Product("Un", 4);
        var supplier = await shop.Counterparty("Un zavodu", CounterpartyKind.Supplier);
        // Ten at 2.5 costs 25, and 5 paid from the till leaves the supplier balance at -20.
        var receipt = await shop.Posted(StockDocumentType.Receipt, [new(flour.Id, 10, 2.5m)], counterparty: supplier.Id, paid: 5, account: shop.Cash);
        Assert.Equal((10m, -20m), (await shop.Stock(flour.Id), await shop.Balance(supplier.Id)));
        // A posted document cannot be deleted; only a draft can.
        Assert.Equal("document_not_draft", await Shop.Refused(() => shop.Do<InventoryController, IActionResult>(c => c.Delete(receipt.Id, default))));
        var spare = await shop.Draft(StockDocumentType.Receipt, [new(flour.Id, 1, 1)]);
        await shop.Do<InventoryController, IActionResult>(c => c.Delete(spare.Id, default));
        // Reading the deleted draft gives 404.
        await shop.Get($"/api/stock-documents/{spare.Id}", 404);

        Task<StockDocumentDto> Cancel(Guid id) => shop.Do<InventoryController, StockDocumentDto>(c => c.Cancel(id, default));
        await shop.SetNegativeStock(false);
        try
        {
            // Nine pieces written off at the average cost of 2.5 make 22.5.
            var writeOff = await shop.Posted(StockDocumentType.WriteOff, [new(flour.Id, 9, null)]);
            Assert.Equal(22.5m, writeOff.Total);
            // Cancelling the receipt would take out 10 pieces when only 1 is left.
            Assert.Equal("insufficient_stock", await Shop.Refused(() => Cancel(receipt.Id)));
            Assert.Equal(1m, await shop.Stock(flour.Id));

            // Cancelling the write-off puts the 9 pieces back, so the receipt can then be
            // cancelled.
            await Cancel(writeOff.Id);
            Assert.Equal(DocumentStatus.Cancelled, (await Cancel(receipt.Id)).Status);
            // Stock and supplier balance both go back to 0.
            Assert.Equal((0m, 0m), (await shop.Stock(flour.Id), await shop.Balance(supplier.Id)));
            // The payments linked to the receipt, sorted by amount: the original -5 and its
            // reversal of 5.
            var paid = (await shop.Get($"/api/money-transactions?accountId={shop.Cash}&kind=supplierPayment")).GetProperty("items")
                .EnumerateArray().Where(t => t.GetProperty("documentNumber").GetString() == receipt.Number)
                .Select(t => t.GetProperty("amount").GetDecimal()).Order();
            Assert.Equal(new[] { -5m, 5m }, paid);
            // A cancelled receipt is no longer posted, so a second cancel is refused.
            Assert.Equal("document_not_posted", await Shop.Refused(() => Cancel(receipt.Id)));
        }
        finally
        {
            await shop.SetNegativeStock(true);
        }
    }

    [Fact]
    public async Task Transfer_count_supplier_return_and_adjustment_move_stock_at_the_blended_average_cost()
    {
        var shop = await app.ShopAsync();
        // Price 5 and no opening stock.
        var rice = await shop.Product("Düyü", 5);
        var supplier = await shop.Counterparty("Düyü təchizatçısı", CounterpartyKind.Supplier);
        // A second warehouse to transfer into.
        var store = await shop.Do<SettingsController, WarehouseDto>(c => c.CreateWarehouse(new WarehouseInput("Mağaza anbarı", null, true), default));
        await shop.Posted(StockDocumentType.Receipt, [new(rice.Id, 10, 2)]);
        await shop.Posted(StockDocumentType.Receipt, [new(rice.Id, 10, 4)]);
        // Average cost (10 × 2 + 10 × 4) / 20 = 3.
        Assert.Equal(3m, (await shop.Get($"/api/products/{rice.Id}")).GetProperty("averageCost").GetDecimal());

        var transfer = await shop.Posted(StockDocumentType.Transfer, [new(rice.Id, 4, null)], target: store.Id);
        // Four pieces moved at 3 make 12, leaving 16 in the seeded warehouse and 4 in the store.
        Assert.Equal((12m, 16m, 4m), (transfer.Total, await shop.Stock(rice.Id), await shop.Stock(rice.Id, store.Id)));
        Assert.Equal(1, (await shop.Get("/api/stock-documents?type=transfer")).GetProperty("total").GetInt32());
        var count = await shop.Posted(StockDocumentType.Inventory, [new(rice.Id, 12, null)]);
        // Counting 12 where 16 were expected takes out 4 pieces, worth 4 × 3 = 12, shown as -12.
        Assert.Equal(((decimal?)16m, -12m), (count.Lines[0].ExpectedQuantity, count.Total));
        var back = await shop.Posted(StockDocumentType.SupplierReturn, [new(rice.Id, 2, null)], counterparty: supplier.Id);
        // Two pieces returned at 3 make 6; the receipts had no supplier, so the supplier balance
        // goes to +6, and stock drops to 12 - 2 = 10.
        Assert.Equal((6m, 6m, 10m), (back.Total, await shop.Balance(supplier.Id), await shop.Stock(rice.Id)));

        Task<StockDocumentDto> Adjust(decimal counted) => shop.Do<InventoryController, StockDocumentDto>(c =>
            c.Adjust(new StockAdjustmentInput(rice.Id, shop.Warehouse, counted, "Sayım"), default));
        // Adjusting from 10 to a count of 11 posts an inventory document for +1 at 3.
        var adjusted = await Adjust(11);
        Assert.Equal((StockDocumentType.Inventory, 3m, 11m), (adjusted.Type, adjusted.Total, await shop.Stock(rice.Id)));
        // An adjustment to the count already held is refused.
        Assert.Equal("stock_unchanged", await Shop.Refused(() => Adjust(11)));

        // An opening-balance document cannot be drafted here.
        Assert.Equal("validation_failed", await Shop.Refused(() => shop.Draft(StockDocumentType.OpeningBalance, [new(rice.Id, 1, 1)])));
        // A transfer into its own warehouse is refused.
        Assert.Equal("same_warehouse", await Shop.Refused(() => shop.Draft(StockDocumentType.Transfer, [new(rice.Id, 1, null)], target: shop.Warehouse)));
        // An empty write-off can be drafted, but posting it is refused.
        var empty = await shop.Draft(StockDocumentType.WriteOff, []);
        Assert.Equal("empty_document", await Shop.Refused(() => shop.Post(empty.Id)));
    }
}
