/*
 * Provides the shared scaffolding for the business tests and walks the main user flows through it.
 * BusinessAppBase builds one Shop per fixture on first use, finding the seeded warehouse, terminal
 * K01 and the cash and bank accounts by name or code. Shop reads over HTTP with the admin's client
 * and writes by calling controller actions directly as the admin's user, so refusals arrive as
 * BusinessException. BusinessTests then follow a product from the catalog to the reports, post
 * manual money moves, and save settings, checking the figures each step leaves.
 */
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Api.Business;
using Norvalix.Api.Contracts;
using Norvalix.Api.Controllers;
using Norvalix.Core.Entities;
using Xunit;

namespace Norvalix.Tests.Api;

/// <summary>The program on its own database, with one admin and the seeded shop shared by a class's tests.</summary>
public abstract class BusinessAppBase(string database) : NorvalixApp(database)
{
    /// <summary>
    /// Holds the task rather than its result, so every test in a fixture shares one Shop and one
    /// round of seeded lookups.
    /// </summary>
    private Task<Shop>? shop;

    public Task<Shop> ShopAsync() => shop ??= OpenShopAsync();

    private async Task<Shop> OpenShopAsync()
    {
        var (client, user) = await AdminAsync();
        // Finds a seeded row by the exact value of one field; Single fails if the seed holds no
        // such row or several.
        async Task<Guid> Seeded(string url, string field, string value) =>
            (await Json(await client.GetAsync(url))).EnumerateArray()
                .Single(e => e.GetProperty(field).GetString() == value).GetProperty("id").GetGuid();
        // The ids are passed in the record's order: warehouse, terminal, cash account, then bank
        // account.
        return new Shop(this, client, user,
            await Seeded("/api/warehouses", "name", "Əsas anbar"), await Seeded("/api/terminals", "code", "K01"),
            await Seeded("/api/accounts", "name", "Əsas kassa"), await Seeded("/api/accounts", "name", "Bank hesabı"));
    }
}

public sealed class BusinessApp() : BusinessAppBase("norvalix_test_business") { }

/// <summary>The admin with the seeded warehouse, terminal K01 and the two money accounts; writes go through Call.</summary>
public sealed record Shop(BusinessAppBase App, HttpClient Client, ClaimsPrincipal User, Guid Warehouse, Guid Terminal, Guid Cash, Guid Bank)
{
    /// <summary>
    /// Writes call the controller action through the fixture, acting as the admin's user.
    /// </summary>
    public Task<T> Do<TController, T>(Func<TController, Task<T>> action) where TController : ControllerBase =>
        App.Call(User, action);

    /// <summary>
    /// Expects 200 unless another status is given, and returns the parsed body.
    /// </summary>
    public async Task<JsonElement> Get(string url, int status = 200) => await NorvalixApp.Json(await Client.GetAsync(url), status);

    /// <summary>The code of the business refusal the action throws.</summary>
    public static async Task<string> Refused(Func<Task> action) => (await Assert.ThrowsAsync<BusinessException>(action)).Code;

    /// <summary>
    /// Each product is a piece item at the given price with 18 as its tax argument; the VAT of 0.92
    /// on a sale of 6 below matches 18 percent included, since 6 × 18 / 118 ≈ 0.92.
    /// </summary>
    public Task<ProductDetails> Product(string name, decimal price, string? sku = null, IReadOnlyList<string>? barcodes = null,
        ProductOpeningStockInput? opening = null, Guid? category = null, decimal? minStock = null) =>
        Do<CatalogController, ProductDetails>(c => c.CreateProduct(
            new ProductInput(name, sku, category, Unit.Piece, price, null, 18, minStock, true, barcodes, opening), default));

    /// <summary>
    /// Counterparties are created active, with only a name and a kind.
    /// </summary>
    public Task<CounterpartyDto> Counterparty(string name, CounterpartyKind kind) =>
        Do<CounterpartiesController, CounterpartyDto>(c => c.Create(new CounterpartyInput(name, kind, null, null, null, null, true), default));

    /// <summary>
    /// Drafts are dated today and go to the seeded warehouse unless another is given.
    /// </summary>
    public Task<StockDocumentDto> Draft(StockDocumentType type, StockDocumentLineInput[] lines, Guid? warehouse = null,
        Guid? target = null, Guid? counterparty = null, decimal paid = 0, Guid? account = null) =>
        Do<InventoryController, StockDocumentDto>(c => c.Create(new StockDocumentInput(type, DateOnly.FromDateTime(DateTime.Now),
            warehouse ?? Warehouse, target, counterparty, null, paid, account, lines), default));

    public Task<StockDocumentDto> Post(Guid id) => Do<InventoryController, StockDocumentDto>(c => c.Post(id, default));

    /// <summary>
    /// Drafts the document, then posts it and returns the posted version.
    /// </summary>
    public async Task<StockDocumentDto> Posted(StockDocumentType type, StockDocumentLineInput[] lines, Guid? warehouse = null,
        Guid? target = null, Guid? counterparty = null, decimal paid = 0, Guid? account = null) =>
        await Post((await Draft(type, lines, warehouse, target, counterparty, paid, account)).Id);

    /// <summary>The open shift of K01, opened with 100 in the drawer when there is none.</summary>
    public async Task<Guid> OpenShift()
    {
        var current = await Client.GetAsync($"/api/pos/shifts/current?terminalId={Terminal}");
        // A 200 answer means the terminal already has an open shift; any other answer leads to
        // opening a new one.
        if (current.StatusCode == HttpStatusCode.OK)
            return (await NorvalixApp.Json(current)).GetProperty("id").GetGuid();
        return (await Do<PosController, ShiftDto>(c => c.OpenShift(new OpenShiftRequest(Terminal, 100), default))).Id;
    }

    /// <summary>
    /// Each sale has one line; the id is new unless given, and passing the same id twice sends the
    /// same receipt again.
    /// </summary>
    public Task<SaleDto> Sell(Guid shift, Guid product, decimal quantity, PaymentDto[] payments, Guid? customer = null,
        decimal? cashReceived = null, Guid? id = null, decimal discount = 0) =>
        Do<PosController, SaleDto>(c => c.CreateSale(new SaleRequest(id ?? Guid.NewGuid(), Terminal, shift, customer,
            [new SaleLineRequest(product, quantity, discount)], 0, payments, cashReceived), default));

    /// <summary>
    /// Returns the given quantity from the sale's first line only, refunded by the given method.
    /// </summary>
    public Task<SaleDto> Return(Guid shift, SaleDto sale, decimal quantity, PaymentMethod refund) =>
        Do<PosController, SaleDto>(c => c.CreateReturn(new ReturnRequest(Guid.NewGuid(), sale.Id, Terminal, shift, refund,
            [new ReturnLineRequest(sale.Lines[0].Id, quantity)]), default));

    /// <summary>The product's stock in one warehouse (the seeded one by default), as GET /api/products/{id} shows it.</summary>
    public async Task<decimal> Stock(Guid product, Guid? warehouse = null) =>
        (await Get($"/api/products/{product}")).GetProperty("stockByWarehouse").EnumerateArray()
            .Where(w => w.GetProperty("warehouseId").GetGuid() == (warehouse ?? Warehouse))
            .Select(w => w.GetProperty("quantity").GetDecimal()).SingleOrDefault();

    /// <summary>
    /// The balance shown on the counterparty's ledger; the receipt tests show a debt owed to a
    /// supplier as a negative number.
    /// </summary>
    public async Task<decimal> Balance(Guid counterparty) =>
        (await Get($"/api/counterparties/{counterparty}/ledger")).GetProperty("counterparty").GetProperty("balance").GetDecimal();

    public async Task SetNegativeStock(bool allowed)
    {
        // Reads the company settings and writes them back with only the negative-stock flag
        // changed.
        await Do<SettingsController, CompanySettingsDto>(async c =>
            await c.PutCompany((await c.GetCompany(default)) with { AllowNegativeStock = allowed }, default));
    }
}

/// <summary>Jobs 6–10 as a user walks them: catalog, stock documents, POS, reports, accounting, settings.</summary>
public sealed class BusinessTests(BusinessApp app) : IClassFixture<BusinessApp>
{
    [Fact]
    public async Task Product_with_barcode_is_received_sold_returned_and_the_closed_shift_shows_in_every_report()
    {
        var shop = await app.ShopAsync();

        // Catalog (job 6): category, generated in-store barcode, product; update; lookups.
        var category = await shop.Do<CatalogController, CategoryDto>(c => c.CreateCategory(new CategoryInput("İçkilər"), default));
        // Generated in-store barcodes are eight digits.
        var barcode = (await shop.Do<CatalogController, GeneratedBarcode>(c => c.GenerateBarcode(default))).Barcode;
        Assert.Matches("^[0-9]{8}$", barcode);
        var cola = await shop.Product("Cola", 2.5m, barcodes: [barcode], category: category.Id, minStock: 2);
        // A barcode already held by one product is refused for another.
        Assert.Equal("barcode_taken", await Shop.Refused(() => shop.Product("Fanta", 2, barcodes: [barcode])));
        // The update renames the product, sets the SKU 12345 and keeps the barcode.
        await shop.Do<CatalogController, ProductDetails>(c => c.UpdateProduct(cola.Id,
            new ProductInput("Coca-Cola", "12345", category.Id, Unit.Piece, 2.5m, null, 18, 2, true, [barcode]), default));

        // The category now counts its one product.
        Assert.Equal(1, (await shop.Get("/api/categories")).EnumerateArray().Single(c => c.GetProperty("name").GetString() == "İçkilər").GetProperty("productCount").GetInt32());
        // The lowercase search finds the renamed product.
        Assert.Equal(1, (await shop.Get("/api/products?search=coca")).GetProperty("total").GetInt32());
        Assert.Equal(cola.Id, (await shop.Get("/api/products/lookup?q=coca"))[0].GetProperty("id").GetGuid());
        Assert.Equal(cola.Id, (await shop.Get($"/api/products/by-barcode/{barcode}")).GetProperty("id").GetGuid());
        // A weighed-item barcode that contains the SKU 12345 resolves to the product with a
        // quantity of 1.25.
        var weighed = await shop.Get("/api/products/by-barcode/2012345012507");
        Assert.Equal((cola.Id, 1.25m), (weighed.GetProperty("id").GetGuid(), weighed.GetProperty("quantity").GetDecimal()));
        // Per-branch prices are refused outside a head office.
        Assert.Equal("sync_not_head_office", (await shop.Get($"/api/products/{cola.Id}/branch-prices", 403)).GetProperty("code").GetString());

        // Inventory (job 7): a receipt drafted, edited, posted with part paid from the till.
        var supplier = await shop.Counterparty("Təchizatçı", CounterpartyKind.Supplier);
        // The receipt is drafted with 5 pieces at cost 1 and 4 paid from the till, then edited
        // below.
        var draft = await shop.Draft(StockDocumentType.Receipt, [new(cola.Id, 5, 1)], counterparty: supplier.Id, paid: 4, account: shop.Cash);
        Assert.StartsWith("MQ-", draft.Number);
        // The edit sets 10 pieces at cost 1 with a fourth value of 3; later figures match a price
        // of 3 rather than the 2.5 set on the product: 2 sold for 6, and 9 in stock with a sale
        // value of 27.
        await shop.Do<InventoryController, StockDocumentDto>(c => c.Update(draft.Id, new StockDocumentInput(StockDocumentType.Receipt,
            draft.Date, shop.Warehouse, null, supplier.Id, null, 4, shop.Cash, [new(cola.Id, 10, 1, 3)]), default));
        var receipt = await shop.Post(draft.Id);
        // Total 10 × 1 = 10.
        Assert.Equal((DocumentStatus.Posted, 10m), (receipt.Status, receipt.Total));
        var stockRow = (await shop.Get("/api/stock?search=coca")).GetProperty("items")[0];
        // Quantity 10 at an average cost of 1.
        Assert.Equal((10m, 1m), (stockRow.GetProperty("quantity").GetDecimal(), stockRow.GetProperty("averageCost").GetDecimal()));
        var ledger = await shop.Get($"/api/counterparties/{supplier.Id}/ledger");
        // 10 owed less 4 paid leaves -6.
        Assert.Equal(-6m, ledger.GetProperty("closingBalance").GetDecimal());

        // POS (job 8): shift, sale of 2 with change, return of 1, close with one missing from the drawer.
        var shift = await shop.OpenShift();
        // The current-shift lookup returns the shift just opened.
        Assert.Equal(shift, (await shop.Get($"/api/pos/shifts/current?terminalId={shop.Terminal}")).GetProperty("id").GetGuid());
        // Two at 3 make 6, paid in cash from 10 received.
        var sale = await shop.Sell(shift, cola.Id, 2, [new(PaymentMethod.Cash, 6)], cashReceived: 10);
        // Change 10 - 6 = 4, VAT 0.92, and the first sale number on K01.
        Assert.Equal(("K01-000001", 6m, 0.92m, (decimal?)4m), (sale.Number, sale.Total, sale.VatTotal, sale.Change));
        var refund = await shop.Return(shift, sale, 1, PaymentMethod.Cash);
        // One of the two pieces comes back: total 3 and VAT 0.46, linked to the original sale
        // number.
        Assert.Equal((SaleType.Return, 3m, 0.46m, "K01-000001"), (refund.Type, refund.Total, refund.VatTotal, refund.OriginalSaleNumber));
        Assert.Equal(1m, (await shop.Get($"/api/pos/sales/{sale.Id}")).GetProperty("lines")[0].GetProperty("returnedQuantity").GetDecimal());
        // The lookup by number ignores case.
        Assert.Equal(sale.Id, (await shop.Get("/api/pos/sales/by-number/k01-000001")).GetProperty("id").GetGuid());
        // The shift lists both the sale and the return.
        Assert.Equal(2, (await shop.Get($"/api/pos/sales?shiftId={shift}")).GetProperty("total").GetInt32());
        // 102 counted in the drawer.
        var closed = await shop.Do<PosController, ShiftDto>(c => c.CloseShift(shift, new CloseShiftRequest(102), default));
        // Expected cash 100 + 6 - 3 = 103, so 102 is 1 short; net total 6 - 3 = 3.
        Assert.Equal((103m, (decimal?)-1m, 3m), (closed.Summary!.ExpectedCash, closed.CashDifference, closed.Summary.NetTotal));
        // The terminal lists one shift, the one just closed.
        Assert.Equal(1, (await shop.Get($"/api/pos/shifts?terminalId={shop.Terminal}")).GetProperty("total").GetInt32());
        // Stock 10 - 2 + 1 = 9.
        Assert.Equal(9m, await shop.Stock(cola.Id));
        var sources = (await shop.Get($"/api/stock/movements?productId={cola.Id}")).GetProperty("items").EnumerateArray()
            .Select(m => m.GetProperty("source").GetString()).Order();
        // One movement for each source, sorted.
        Assert.Equal(new[] { "receipt", "sale", "saleReturn" }, sources);

        // Reports (job 9).
        var sales = (await shop.Get("/api/reports/sales")).GetProperty("totals");
        // One sale of 6 and one return of 3.
        Assert.Equal((1, 1, 6m, 3m), (sales.GetProperty("salesCount").GetInt32(), sales.GetProperty("returnsCount").GetInt32(),
            sales.GetProperty("salesTotal").GetDecimal(), sales.GetProperty("returnsTotal").GetDecimal()));
        var byPayment = (await shop.Get("/api/reports/sales?groupBy=payment")).GetProperty("rows").EnumerateArray().Single();
        // A single payment row, cash, with a net total of 6 - 3 = 3.
        Assert.Equal(("cash", 3m), (byPayment.GetProperty("key").GetString(), byPayment.GetProperty("netTotal").GetDecimal()));
        var product = (await shop.Get("/api/reports/products")).GetProperty("rows").EnumerateArray().Single();
        // One piece sold net for 3 at cost 1, for a profit of 2.
        Assert.Equal((1m, 3m, 1m, 2m), (product.GetProperty("quantity").GetDecimal(), product.GetProperty("revenue").GetDecimal(),
            product.GetProperty("cost").GetDecimal(), product.GetProperty("profit").GetDecimal()));
        var stockReport = (await shop.Get($"/api/reports/stock?warehouseId={shop.Warehouse}")).GetProperty("totals");
        // The 9 pieces in stock are worth 9 at cost and 27 at a price of 3.
        Assert.Equal((9m, 27m), (stockReport.GetProperty("value").GetDecimal(), stockReport.GetProperty("saleValue").GetDecimal()));
        var debt = (await shop.Get("/api/reports/debts")).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("counterpartyId").GetGuid() == supplier.Id);
        // The supplier debt of 6 shows as -6.
        Assert.Equal(-6m, debt.GetProperty("balance").GetDecimal());
        var dashboard = await shop.Get("/api/dashboard");
        // Today's net sales 3 and profit 2; one receipt counted although a sale and a return were
        // made; no open shift after the close; and seven days of history.
        Assert.Equal((3m, 1, 2m, 0, 7), (dashboard.GetProperty("todaySales").GetDecimal(), dashboard.GetProperty("todayReceipts").GetInt32(),
            dashboard.GetProperty("todayProfit").GetDecimal(), dashboard.GetProperty("openShifts").GetInt32(),
            dashboard.GetProperty("last7Days").GetArrayLength()));
    }

    [Fact]
    public async Task Manual_money_moves_show_in_profit_cashflow_and_the_customer_ledger_and_deletes_take_both_legs()
    {
        var shop = await app.ShopAsync();
        // A past date keeps these moves on a day of their own, apart from anything the other tests
        // post today.
        var day = new DateOnly(2020, 3, 10);
        // The seeded expense category is found by its name.
        var rent = (await shop.Get("/api/expense-categories")).EnumerateArray()
            .Single(c => c.GetProperty("name").GetString() == "İcarə").GetProperty("id").GetGuid();
        var customer = await shop.Counterparty("Müştəri", CounterpartyKind.Customer);
        // The customer is renamed and given a phone number, which the search below then finds.
        await shop.Do<CounterpartiesController, CounterpartyDto>(c => c.Update(customer.Id,
            new CounterpartyInput("Əli Müştəri", CounterpartyKind.Customer, "0501112233", null, null, null, true), default));
        Assert.Equal("Əli Müştəri", (await shop.Get("/api/counterparties?kind=customer&search=0501112233"))[0].GetProperty("name").GetString());

        // Every move starts from the cash account on the chosen day.
        Task<MoneyTransactionDto> Move(ManualTransactionKind kind, decimal amount, Guid? target = null, Guid? counterparty = null, Guid? category = null) =>
            shop.Do<AccountingController, MoneyTransactionDto>(c => c.Create(
                new MoneyTransactionInput(kind, day, shop.Cash, target, amount, counterparty, category, null), default));
        // An expense is stored as a negative amount, tagged with its category and marked manual.
        var expense = await Move(ManualTransactionKind.Expense, 5, category: rent);
        Assert.Equal((-5m, "İcarə", true), (expense.Amount, expense.ExpenseCategoryName, expense.IsManual));
        await Move(ManualTransactionKind.Income, 2);
        var payment = await Move(ManualTransactionKind.CustomerPayment, 7, counterparty: customer.Id);
        // A transfer of 20 from cash to the bank account.
        await Move(ManualTransactionKind.Transfer, 20, target: shop.Bank);

        var range = "from=2020-03-10&to=2020-03-10";
        // Five transactions: the expense, the income, the payment and both legs of the transfer.
        Assert.Equal(5, (await shop.Get($"/api/money-transactions?{range}")).GetProperty("total").GetInt32());
        var profit = await shop.Get($"/api/accounting/profit?{range}");
        // Net profit 2 - 5 = -3.
        Assert.Equal((5m, 2m, -3m), (profit.GetProperty("expenses").GetDecimal(), profit.GetProperty("otherIncome").GetDecimal(),
            profit.GetProperty("netProfit").GetDecimal()));
        var cash = (await shop.Get($"/api/accounting/cashflow?{range}")).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("accountId").GetGuid() == shop.Cash);
        // Inflow 2 + 7 = 9 and outflow 5 + 20 = 25; the closing balance 9 - 25 = -16 shows nothing
        // else touched the cash account that day or before.
        Assert.Equal((9m, 25m, -16m), (cash.GetProperty("inflow").GetDecimal(), cash.GetProperty("outflow").GetDecimal(),
            cash.GetProperty("closing").GetDecimal()));
        var ledger = await shop.Get($"/api/counterparties/{customer.Id}/ledger?from=2020-03-11&to=2020-03-11");
        // The next day has no entries and opens at -7: the 7 paid while no debt was owed stands in
        // the customer's favour.
        Assert.Equal((-7m, 0), (ledger.GetProperty("openingBalance").GetDecimal(), ledger.GetProperty("entries").GetArrayLength()));

        // Deleting the bank leg of the transfer removes the cash leg too; deleting the payment clears the debt.
        var bankLeg = (await shop.Get($"/api/money-transactions?{range}&accountId={shop.Bank}")).GetProperty("items")[0].GetProperty("id").GetGuid();
        // The bank leg is the only item on the bank account that day, and deleting it also removes
        // the cash leg.
        await shop.Do<AccountingController, IActionResult>(c => c.Delete(bankLeg, default));
        await shop.Do<AccountingController, IActionResult>(c => c.Delete(payment.Id, default));
        // 5 - 2 legs - 1 payment = 2.
        Assert.Equal(2, (await shop.Get($"/api/money-transactions?{range}")).GetProperty("total").GetInt32());
        // With the payment deleted, the customer is back at 0.
        Assert.Equal(0m, await shop.Balance(customer.Id));
    }

    [Fact]
    public async Task Settings_save_company_profile_warehouses_accounts_categories_and_hold_terminals_to_the_licence_limit()
    {
        var shop = await app.ShopAsync();
        var seeded = await shop.Get("/api/settings/company");
        // The seeded receipt footer is read before any save.
        Assert.Equal("Alış-verişiniz üçün təşəkkür edirik!", seeded.GetProperty("receiptFooter").GetString());
        // Saves the name with spaces around it, empty strings for other fields, and the bank as
        // the card account.
        await shop.Do<SettingsController, CompanySettingsDto>(c => c.PutCompany(
            new CompanySettingsDto(" Mağaza ", "", "", "", BusinessType.Market, "", "Sağ olun", true, shop.Bank), default));
        var company = await shop.Get("/api/settings/company");
        // The name comes back trimmed, and the empty tax id comes back as null.
        Assert.Equal(("Mağaza", JsonValueKind.Null, shop.Bank), (company.GetProperty("name").GetString(),
            company.GetProperty("taxId").ValueKind, company.GetProperty("cardAccountId").GetGuid()));

        var second = await shop.Do<SettingsController, WarehouseDto>(c => c.CreateWarehouse(new WarehouseInput("Anbar 2", null, true), default));
        // Warehouse names must be unique regardless of case.
        Assert.Equal("name_taken", await Shop.Refused(() => shop.Do<SettingsController, WarehouseDto>(c =>
            c.CreateWarehouse(new WarehouseInput("anbar 2", null, true), default))));
        // The list holds the seeded warehouse and the new one.
        Assert.Equal(2, (await shop.Get("/api/warehouses")).GetArrayLength());

        // Without a licence one terminal may be active, and K01 already is.
        Assert.Equal("terminal_limit", await Shop.Refused(() => shop.Do<SettingsController, TerminalDto>(c =>
            c.CreateTerminal(new TerminalInput("k02", "Kassa 2", second.Id, shop.Cash, true), default))));
        // The same terminal saved as inactive is allowed.
        var k02 = await shop.Do<SettingsController, TerminalDto>(c =>
            c.CreateTerminal(new TerminalInput("k02", "Kassa 2", second.Id, shop.Cash, false), default));
        // The code is stored in upper case, and the terminal shows its warehouse's name.
        Assert.Equal(("K02", "Anbar 2", false), (k02.Code, k02.WarehouseName, k02.IsActive));

        var card = await shop.Do<SettingsController, MoneyAccountDto>(c => c.CreateAccount(new MoneyAccountInput("Kart", MoneyAccountType.Bank, true), default));
        // A new account starts at a balance of 0.
        Assert.Equal(0m, (await shop.Get("/api/accounts")).EnumerateArray().Single(a => a.GetProperty("id").GetGuid() == card.Id).GetProperty("balance").GetDecimal());
        // Saving an account shows its balance only to a user who may see the accounts' balances.
        var noBalances = new ClaimsPrincipal(new ClaimsIdentity(shop.User.Claims.Where(c => c.Value != "accounting.view"), "Bearer"));
        // The user keeps every claim except those with the value accounting.view, and the updated
        // account comes back without a balance.
        Assert.Null((await app.Call<SettingsController, MoneyAccountDto>(noBalances, c =>
            c.UpdateAccount(card.Id, new MoneyAccountInput("Kart", MoneyAccountType.Bank, true), default))).Balance);
        // The expense category is created active, then renamed and made inactive.
        var ads = await shop.Do<SettingsController, ExpenseCategoryDto>(c => c.CreateExpenseCategory(new ExpenseCategoryInput("Reklam", true), default));
        await shop.Do<SettingsController, ExpenseCategoryDto>(c => c.UpdateExpenseCategory(ads.Id, new ExpenseCategoryInput("Reklam və marketinq", false), default));
        // The renamed category is still listed while inactive.
        Assert.Contains((await shop.Get("/api/expense-categories")).EnumerateArray(), c => c.GetProperty("name").GetString() == "Reklam və marketinq");
    }
}
