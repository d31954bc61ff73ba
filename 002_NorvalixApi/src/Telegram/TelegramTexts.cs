/*
 * Holds the Telegram bot's user-facing strings for five languages, each as an immutable instance
 * of one class, and picks one by language code, falling back to Azerbaijani. Plain labels are
 * strings. Anything that depends on a count, a store name or an enum value is a delegate, so each
 * language can inflect or pick its own wording. Russian and English counts go through two small
 * plural helpers, while Azerbaijani, Turkish and Uzbek put the number before an unchanged noun.
 * Because every member is required and init-only, a new member must be set in all five
 * initializers or the file will not compile.
 */
using Norvalix.Api.Approvals;
using Norvalix.Core.Entities;

namespace Norvalix.Api.Telegram;

/// <summary>
/// Тексты сервера на 5 языках (по умолчанию азербайджанский).
/// </summary>
public sealed class TelegramTexts
{
    /// <summary>
    /// Language code of the instance, matching the key that For switches on. For compares exactly,
    /// so "ru", "tr", "en" and "uz" select their instances, and anything else falls to the discard
    /// arm and returns Az. That includes "az", "RU", an empty string and a null reference at run
    /// time.
    /// </summary>
    public required string Code { get; init; }

    /// <summary>
    /// Builds the "chat linked" reply from an optional store name. In every language it joins a
    /// bold header, Store(store) and a settings hint on a new line. A null store adds nothing, and
    /// a non-null one adds a new line with the name in bold. The result contains inline &lt;b&gt;
    /// markup, and the store name is inserted as given.
    /// </summary>
    public required Func<string?, string> Linked { get; init; }
    /// <summary>
    /// Reply for a chat that is already linked. It points to the same settings path as Linked, so
    /// the two should change together.
    /// </summary>
    public required string AlreadyLinked { get; init; }
    /// <summary>
    /// Reply when a link code is wrong or expired. It names the button used to make a new link, and
    /// that wording should match the button label in StartHelp for each language.
    /// </summary>
    public required string LinkCodeInvalid { get; init; }
    /// <summary>
    /// Default help text for an unlinked chat. It explains the same settings path and button that
    /// LinkCodeInvalid refers to.
    /// </summary>
    public required string StartHelp { get; init; }
    /// <summary>
    /// Confirmation that the chat was unlinked. Each language starts it with the muted-bell emoji.
    /// </summary>
    public required string Unlinked { get; init; }
    /// <summary>
    /// Body of a test notification. It ends with a check-mark emoji in every language.
    /// </summary>
    public required string TestText { get; init; }
    /// <summary>
    /// Refusal text for an approval answer sent from a chat that may not approve. Each language
    /// starts it with a no-entry emoji.
    /// </summary>
    public required string NotAllowed { get; init; }
    /// <summary>
    /// Short confirmation after an approval is granted. It differs from Approved only by its
    /// leading check-mark emoji, so the pair should be edited together.
    /// </summary>
    public required string AnswerApproved { get; init; }
    /// <summary>
    /// Short confirmation after a rejection. It mirrors Rejected with a leading cross emoji.
    /// </summary>
    public required string AnswerRejected { get; init; }
    /// <summary>
    /// Reply when a request was already approved or rejected before this answer.
    /// </summary>
    public required string AlreadyDecided { get; init; }
    /// <summary>
    /// Reply for a request whose time ran out. It is the hourglass-prefixed counterpart of Expired.
    /// </summary>
    public required string RequestExpired { get; init; }
    public required string RequestNotFound { get; init; }
    /// <summary>
    /// Reply for any command the bot does not handle.
    /// </summary>
    public required string UnknownCommand { get; init; }

    /// <summary>
    /// Field labels used when composing notification lines. They hold no numbers or formatting, so
    /// any value goes after the label. English uses "Register" here, while the other languages use
    /// their word for the cash desk.
    /// </summary>
    public required string Terminal { get; init; }
    public required string Cashier { get; init; }
    public required string Warehouse { get; init; }
    public required string Supplier { get; init; }
    public required string Amount { get; init; }
    public required string Paid { get; init; }
    public required string Note { get; init; }
    public required string Account { get; init; }
    public required string Category { get; init; }
    public required string Product { get; init; }
    public required string Quantity { get; init; }
    public required string Price { get; init; }
    /// <summary>
    /// Every language translates this label as a plain "code" word rather than an abbreviation.
    /// </summary>
    public required string Sku { get; init; }
    public required string Receipt { get; init; }
    public required string Items { get; init; }
    /// <summary>
    /// Label for a receipt's total amount. It is kept separate from Amount, which every language
    /// renders as a general sum.
    /// </summary>
    public required string Total { get; init; }
    public required string Discount { get; init; }

    /// <summary>
    /// Formats a shift number with each language's number sign. For 5 this gives "Shift #5" in
    /// English, "Vardiya No. 5" in Turkish and "Smena №5" in Uzbek. No plural form is involved.
    /// </summary>
    public required Func<int, string> ShiftNumber { get; init; }
    /// <summary>
    /// Count of receipts with the noun inflected where the language needs it. For 3 this gives
    /// Russian "3 чека" through RuPlural, English "3 receipts" through EnPlural, Azerbaijani "3
    /// çek" and Uzbek "3 ta chek".
    /// </summary>
    public required Func<int, string> Receipts { get; init; }
    /// <summary>
    /// Count of receipt lines, built like Receipts. For 21, Russian gives "21 позиция" because 21
    /// ends in 1 but not in 11. For 11 it gives "11 позиций", and English gives "11 lines".
    /// </summary>
    public required Func<int, string> Lines { get; init; }
    /// <summary>
    /// Maps a payment method to a word. Each language tests Card first, then Credit, and returns
    /// the cash word for every other value, including values outside those two.
    /// </summary>
    public required Func<PaymentMethod, string> Payment { get; init; }
    /// <summary>
    /// Headline for an opened shift. Its closing counterpart below appends a Z-report marker after
    /// a middle dot in all five languages.
    /// </summary>
    public required string ShiftOpened { get; init; }
    public required string ShiftClosed { get; init; }
    /// <summary>
    /// Labels for the shift report: opening cash, sales, returns, discounts, net, expected and
    /// counted cash, and their difference. They are labels only, so the figures and their
    /// arithmetic are not in this type.
    /// </summary>
    public required string OpeningCash { get; init; }
    public required string Sales { get; init; }
    public required string Returns { get; init; }
    public required string Discounts { get; init; }
    public required string Net { get; init; }
    public required string ExpectedCash { get; init; }
    public required string CountedCash { get; init; }
    public required string Difference { get; init; }

    /// <summary>
    /// Headline for a posted stock document, chosen by document type. Each language lists seven
    /// types explicitly, and every other value, including one added to the enum later, falls to the
    /// discard arm and gets the supplier-return wording. A new type therefore needs its own arm in
    /// all five instances.
    /// </summary>
    public required Func<StockDocumentType, string> DocumentPosted { get; init; }
    /// <summary>
    /// Same shape as DocumentPosted with the cancelled wording. Its arms must stay in step with
    /// DocumentPosted, or a type could get a specific posted text and the generic cancelled text.
    /// </summary>
    public required Func<StockDocumentType, string> DocumentCancelled { get; init; }

    /// <summary>
    /// Headline for a deleted product. The next label covers a product that was only deactivated.
    /// </summary>
    public required string ProductDeleted { get; init; }
    public required string ProductDeactivated { get; init; }
    /// <summary>
    /// Singular headline for one price change. The delegate below is for a batch of changes.
    /// </summary>
    public required string PriceChanged { get; init; }
    /// <summary>
    /// Batch headline for price changes. For 2, Russian gives "Изменена цена продажи: 2 товара" and
    /// English gives "Sale price changed for 2 products". Azerbaijani, Turkish and Uzbek put the
    /// count before an unchanged noun.
    /// </summary>
    public required Func<int, string> PricesChanged { get; init; }
    /// <summary>
    /// Tail line after a shortened list. It starts with a single ellipsis character. For 3, English
    /// gives "… and 3 more", while Azerbaijani and Turkish also repeat the product noun.
    /// </summary>
    public required Func<int, string> AndMore { get; init; }

    /// <summary>
    /// Headline for a completed return, with the label for the sale receipt it refers to.
    /// </summary>
    public required string ReturnMade { get; init; }
    public required string OriginalReceipt { get; init; }

    /// <summary>
    /// Headlines for money movements: expense, supplier payment, transfer between accounts, and
    /// cash taken from the register.
    /// </summary>
    public required string Expense { get; init; }
    public required string SupplierPayment { get; init; }
    public required string Transfer { get; init; }
    public required string CashWithdrawal { get; init; }

    /// <summary>
    /// Headline and field label for an approval request sent from the register.
    /// </summary>
    public required string ApprovalRequested { get; init; }
    public required string Operation { get; init; }
    /// <summary>
    /// Describes the operation that needs approval. Five kinds get explicit text, and every other
    /// value falls to the discard arm and reads as a large discount. A new ApprovalKind must
    /// therefore get an arm in each language, or it will be shown as a discount.
    /// </summary>
    public required Func<ApprovalKind, string> Kind { get; init; }
    /// <summary>
    /// Answer deadline in minutes. Russian passes "минуты" as the singular form and "минут" for
    /// both other forms. So 1 and 21 give "минуты", while 2, 5 and 11 give "минут". English uses
    /// "minute" only for 1, and the other languages keep the noun unchanged.
    /// </summary>
    public required Func<int, string> AnswerWithin { get; init; }
    /// <summary>
    /// Labels for the two approval buttons. Each carries the same emoji as the matching short
    /// confirmation above.
    /// </summary>
    public required string ApproveButton { get; init; }
    public required string RejectButton { get; init; }
    /// <summary>
    /// Final status words for an approval: approved, rejected, expired with no answer, and
    /// cancelled by the cashier.
    /// </summary>
    public required string Approved { get; init; }
    public required string Rejected { get; init; }
    public required string Expired { get; init; }
    public required string Cancelled { get; init; }
    /// <summary>
    /// Phrase for an approval given with a manager password. ViaTelegram is the literal "Telegram"
    /// in all five languages.
    /// </summary>
    public required string ViaPassword { get; init; }
    public required string ViaTelegram { get; init; }

    /// <summary>Тексты по коду языка; неизвестный код — азербайджанские, как у продукта.</summary>
    public static TelegramTexts For(string language) => language switch
    {
        "ru" => Ru,
        "tr" => Tr,
        "en" => En,
        "uz" => Uz,
        _ => Az
    };

    /// <summary>Строка «магазин» для сообщения о привязке (меняется от запроса к запросу).</summary>
    private static string Store(string? store) =>
        store is null ? string.Empty : $"\n🏪 <b>{store}</b>";

    /// <summary>
    /// Picks one of three Russian noun forms from the last two digits of n. It returns "one" for
    /// endings 1, "few" for endings 2–4, and "many" for everything else. The teens 11–14 always
    /// count as "many".
    /// </summary>
    private static string RuPlural(int n, string one, string few, string many)
    {
        // The last digit chooses between the forms.
        var mod10 = n % 10;
        // The last two digits catch the teens, which override the last digit.
        var mod100 = n % 100;
        // Examples: 1, 21 and 101 give "one", while 11 and 111 fail the second test and go on to
        // the last line.
        if (mod10 == 1 && mod100 != 11)
            return one;
        // The pattern reads as "(mod10 is 2–4) && (mod100 is below 12 or above 14)". So 22 gives
        // "few", while 12, 13 and 14 give "many", as do 0 and 5–9. A negative n yields negative
        // remainders, so -1 or -2 gives "many".
        return mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 ? few : many;
    }

    /// <summary>
    /// English singular only for exactly 1. 0, 2 and negative counts all take the plural form, for
    /// example "0 receipts".
    /// </summary>
    private static string EnPlural(int n, string one, string many) => n == 1 ? one : many;

    /// <summary>
    /// Azerbaijani instance. It is a shared static object returned by For both for its own code and
    /// for any unrecognised code. Static fields initialise in text order, but the delegates only
    /// call the static helpers when invoked, so the order of these five fields does not matter.
    /// </summary>
    public static readonly TelegramTexts Az = new()
    {
        Code = "az",

        Linked = store => "✅ <b>DaldaBex bildirişləri qoşuldu</b>" + Store(store) +
            "\nBu çata hansı bildirişlərin gələcəyini proqramda seçin: Ayarlar → Telegram.",
        AlreadyLinked = "ℹ️ Bu çat artıq DaldaBex-a qoşulub. Bildirişləri proqramda dəyişə bilərsiniz: Ayarlar → Telegram.",
        LinkCodeInvalid = "⚠️ Kod yanlışdır və ya vaxtı bitib. Proqramda yeni link yaradın: Ayarlar → Telegram → «Çat qoş».",
        StartHelp = "👋 Bu, mağazanızın DaldaBex botudur. Çatı qoşmaq üçün proqramda Ayarlar → Telegram bölməsində «Çat qoş» düyməsini basın və verilən linki açın.",
        Unlinked = "🔕 Bu çat DaldaBex bildirişlərindən ayrıldı.",
        TestText = "Sınaq bildirişi: Telegram bildirişləri işləyir ✅",
        NotAllowed = "⛔ Bu çatdan icazə vermək olmaz",
        AnswerApproved = "✅ İcazə verildi",
        AnswerRejected = "❌ Rədd edildi",
        AlreadyDecided = "Bu sorğu artıq həll olunub",
        RequestExpired = "⌛ Sorğunun vaxtı bitib",
        RequestNotFound = "Sorğu tapılmadı",
        UnknownCommand = "Naməlum əmr",

        Terminal = "Kassa",
        Cashier = "Kassir",
        Warehouse = "Anbar",
        Supplier = "Təchizatçı",
        Amount = "Məbləğ",
        Paid = "Ödənildi",
        Note = "Qeyd",
        Account = "Hesab",
        Category = "Kateqoriya",
        Product = "Mal",
        Quantity = "Say",
        Price = "Qiymət",
        Sku = "Kod",
        Receipt = "Çek",
        Items = "Mallar",
        Total = "Çekin cəmi",
        Discount = "Endirim",

        ShiftNumber = n => $"Növbə №{n}",
        Receipts = n => $"{n} çek",
        Lines = n => $"{n} sətir",
        Payment = m => m == PaymentMethod.Card ? "Kart" : m == PaymentMethod.Credit ? "Nisyə" : "Nağd",
        ShiftOpened = "Kassa açıldı",
        ShiftClosed = "Kassa bağlandı · Z hesabat",
        OpeningCash = "Açılış nağdı",
        Sales = "Satışlar",
        Returns = "Qaytarmalar",
        Discounts = "Endirimlər",
        Net = "Xalis satış",
        ExpectedCash = "Kassada olmalı nağd",
        CountedCash = "Sayılmış nağd",
        Difference = "Fərq",

        DocumentPosted = type => type switch
        {
            StockDocumentType.Receipt => "Mal qəbulu təsdiqləndi",
            StockDocumentType.WriteOff => "Silinmə təsdiqləndi",
            StockDocumentType.Transfer => "Transfer təsdiqləndi",
            StockDocumentType.Inventory => "Sayım təsdiqləndi",
            StockDocumentType.OpeningBalance => "İlkin qalıq təsdiqləndi",
            StockDocumentType.BranchTransferOut => "Filiala transfer təsdiqləndi",
            StockDocumentType.BranchTransferIn => "Filialdan transfer təsdiqləndi",
            _ => "Təchizatçıya qaytarma təsdiqləndi"
        },
        DocumentCancelled = type => type switch
        {
            StockDocumentType.Receipt => "Mal qəbulu ləğv edildi",
            StockDocumentType.WriteOff => "Silinmə ləğv edildi",
            StockDocumentType.Transfer => "Transfer ləğv edildi",
            StockDocumentType.Inventory => "Sayım ləğv edildi",
            StockDocumentType.OpeningBalance => "İlkin qalıq ləğv edildi",
            StockDocumentType.BranchTransferOut => "Filiala transfer ləğv edildi",
            StockDocumentType.BranchTransferIn => "Filialdan transfer ləğv edildi",
            _ => "Təchizatçıya qaytarma ləğv edildi"
        },

        ProductDeleted = "Məhsul silindi",
        ProductDeactivated = "Məhsul deaktiv edildi",
        PriceChanged = "Satış qiyməti dəyişdi",
        PricesChanged = n => $"{n} məhsulun satış qiyməti dəyişdi",
        AndMore = n => $"… və daha {n} məhsul",

        ReturnMade = "Qaytarma edildi",
        OriginalReceipt = "Satış çeki",

        Expense = "Xərc",
        SupplierPayment = "Təchizatçıya ödəniş",
        Transfer = "Pul köçürməsi",
        CashWithdrawal = "Kassadan pul çıxarıldı",

        ApprovalRequested = "Kassa icazəsi istənir",
        Operation = "Əməliyyat",
        Kind = kind => kind switch
        {
            ApprovalKind.RemoveLine => "Malı çekdən silmək",
            ApprovalKind.DecreaseQuantity => "Malın sayını azaltmaq",
            ApprovalKind.ClearCart => "Çeki tam ləğv etmək",
            ApprovalKind.DeleteHeld => "Gözləyən satışı silmək",
            ApprovalKind.Return => "Qaytarma",
            _ => "Böyük endirim"
        },
        AnswerWithin = n => $"⏳ {n} dəqiqə ərzində cavab verin",
        ApproveButton = "✅ İcazə ver",
        RejectButton = "❌ Rədd et",
        Approved = "İcazə verildi",
        Rejected = "Rədd edildi",
        Expired = "Vaxtı bitdi: cavab verilmədi",
        Cancelled = "Kassir sorğunu ləğv etdi",
        ViaPassword = "menecer parolu ilə",
        ViaTelegram = "Telegram"
    };

    /// <summary>
    /// Russian instance. It is the only one whose count texts go through RuPlural.
    /// </summary>
    public static readonly TelegramTexts Ru = new()
    {
        Code = "ru",

        Linked = store => "✅ <b>Уведомления DaldaBex подключены</b>" + Store(store) +
            "\nКакие уведомления будут приходить в этот чат, выберите в программе: Настройки → Telegram.",
        AlreadyLinked = "ℹ️ Этот чат уже подключён к DaldaBex. Уведомления можно настроить в программе: Настройки → Telegram.",
        LinkCodeInvalid = "⚠️ Код неверен или срок его действия истёк. Создайте новую ссылку в программе: Настройки → Telegram → «Подключить чат».",
        StartHelp = "👋 Это бот DaldaBex вашего магазина. Чтобы подключить чат, откройте в программе Настройки → Telegram, нажмите «Подключить чат» и перейдите по ссылке.",
        Unlinked = "🔕 Этот чат отключён от уведомлений DaldaBex.",
        TestText = "Тестовое уведомление: уведомления Telegram работают ✅",
        NotAllowed = "⛔ Из этого чата нельзя давать разрешения",
        AnswerApproved = "✅ Разрешено",
        AnswerRejected = "❌ Отклонено",
        AlreadyDecided = "Запрос уже обработан",
        RequestExpired = "⌛ Срок запроса истёк",
        RequestNotFound = "Запрос не найден",
        UnknownCommand = "Неизвестная команда",

        Terminal = "Касса",
        Cashier = "Кассир",
        Warehouse = "Склад",
        Supplier = "Поставщик",
        Amount = "Сумма",
        Paid = "Оплачено",
        Note = "Примечание",
        Account = "Счёт",
        Category = "Статья",
        Product = "Товар",
        Quantity = "Количество",
        Price = "Цена",
        Sku = "Код",
        Receipt = "Чек",
        Items = "Товары",
        Total = "Сумма чека",
        Discount = "Скидка",

        ShiftNumber = n => $"Смена №{n}",
        Receipts = n => $"{n} {RuPlural(n, "чек", "чека", "чеков")}",
        Lines = n => $"{n} {RuPlural(n, "позиция", "позиции", "позиций")}",
        Payment = m => m == PaymentMethod.Card ? "Карта" : m == PaymentMethod.Credit ? "В долг" : "Наличные",
        ShiftOpened = "Смена открыта",
        ShiftClosed = "Смена закрыта · Z-отчёт",
        OpeningCash = "Наличные на начало смены",
        Sales = "Продажи",
        Returns = "Возвраты",
        Discounts = "Скидки",
        Net = "Чистая выручка",
        ExpectedCash = "Должно быть в кассе",
        CountedCash = "Пересчитано наличных",
        Difference = "Разница",

        DocumentPosted = type => type switch
        {
            StockDocumentType.Receipt => "Приёмка товара проведена",
            StockDocumentType.WriteOff => "Списание проведено",
            StockDocumentType.Transfer => "Перемещение проведено",
            StockDocumentType.Inventory => "Инвентаризация проведена",
            StockDocumentType.OpeningBalance => "Начальные остатки проведены",
            StockDocumentType.BranchTransferOut => "Перемещение в филиал проведено",
            StockDocumentType.BranchTransferIn => "Перемещение из филиала проведено",
            _ => "Возврат поставщику проведён"
        },
        DocumentCancelled = type => type switch
        {
            StockDocumentType.Receipt => "Приёмка товара отменена",
            StockDocumentType.WriteOff => "Списание отменено",
            StockDocumentType.Transfer => "Перемещение отменено",
            StockDocumentType.Inventory => "Инвентаризация отменена",
            StockDocumentType.OpeningBalance => "Начальные остатки отменены",
            StockDocumentType.BranchTransferOut => "Перемещение в филиал отменено",
            StockDocumentType.BranchTransferIn => "Перемещение из филиала отменено",
            _ => "Возврат поставщику отменён"
        },

        ProductDeleted = "Товар удалён",
        ProductDeactivated = "Товар деактивирован",
        PriceChanged = "Изменена цена продажи",
        PricesChanged = n => $"Изменена цена продажи: {n} {RuPlural(n, "товар", "товара", "товаров")}",
        AndMore = n => $"… и ещё {n}",

        ReturnMade = "Оформлен возврат",
        OriginalReceipt = "Чек продажи",

        Expense = "Расход",
        SupplierPayment = "Оплата поставщику",
        Transfer = "Перевод между счетами",
        CashWithdrawal = "Изъятие денег из кассы",

        ApprovalRequested = "Запрос разрешения на кассе",
        Operation = "Операция",
        Kind = kind => kind switch
        {
            ApprovalKind.RemoveLine => "Удаление товара из чека",
            ApprovalKind.DecreaseQuantity => "Уменьшение количества товара",
            ApprovalKind.ClearCart => "Отмена всего чека",
            ApprovalKind.DeleteHeld => "Удаление отложенной продажи",
            ApprovalKind.Return => "Возврат",
            _ => "Крупная скидка"
        },
        AnswerWithin = n => $"⏳ Ответьте в течение {n} {RuPlural(n, "минуты", "минут", "минут")}",
        ApproveButton = "✅ Разрешить",
        RejectButton = "❌ Отклонить",
        Approved = "Разрешено",
        Rejected = "Отклонено",
        Expired = "Время истекло: ответа не было",
        Cancelled = "Запрос отменён кассиром",
        ViaPassword = "паролем менеджера",
        ViaTelegram = "Telegram"
    };

    /// <summary>
    /// Turkish instance. Its count texts put the number before an unchanged noun, and its number
    /// sign is "No.".
    /// </summary>
    public static readonly TelegramTexts Tr = new()
    {
        Code = "tr",

        Linked = store => "✅ <b>DaldaBex bildirimleri bağlandı</b>" + Store(store) +
            "\nBu sohbete hangi bildirimlerin geleceğini programda seçin: Ayarlar → Telegram.",
        AlreadyLinked = "ℹ️ Bu sohbet zaten DaldaBex’a bağlı. Bildirimleri programda değiştirebilirsiniz: Ayarlar → Telegram.",
        LinkCodeInvalid = "⚠️ Kod yanlış veya süresi dolmuş. Programda yeni bir bağlantı oluşturun: Ayarlar → Telegram → “Sohbet bağla”.",
        StartHelp = "👋 Bu, mağazanızın DaldaBex botudur. Sohbeti bağlamak için programda Ayarlar → Telegram bölümünde “Sohbet bağla” düğmesine basın ve verilen bağlantıyı açın.",
        Unlinked = "🔕 Bu sohbet DaldaBex bildirimlerinden çıkarıldı.",
        TestText = "Deneme bildirimi: Telegram bildirimleri çalışıyor ✅",
        NotAllowed = "⛔ Bu sohbetten onay verilemez",
        AnswerApproved = "✅ Onaylandı",
        AnswerRejected = "❌ Reddedildi",
        AlreadyDecided = "Bu istek zaten sonuçlandı",
        RequestExpired = "⌛ İsteğin süresi doldu",
        RequestNotFound = "İstek bulunamadı",
        UnknownCommand = "Bilinmeyen komut",

        Terminal = "Kasa",
        Cashier = "Kasiyer",
        Warehouse = "Depo",
        Supplier = "Tedarikçi",
        Amount = "Tutar",
        Paid = "Ödenen",
        Note = "Not",
        Account = "Hesap",
        Category = "Kategori",
        Product = "Ürün",
        Quantity = "Miktar",
        Price = "Fiyat",
        Sku = "Kod",
        Receipt = "Fiş",
        Items = "Ürünler",
        Total = "Fiş toplamı",
        Discount = "İndirim",

        ShiftNumber = n => $"Vardiya No. {n}",
        Receipts = n => $"{n} fiş",
        Lines = n => $"{n} kalem",
        Payment = m => m == PaymentMethod.Card ? "Kart" : m == PaymentMethod.Credit ? "Veresiye" : "Nakit",
        ShiftOpened = "Vardiya açıldı",
        ShiftClosed = "Vardiya kapatıldı · Z raporu",
        OpeningCash = "Açılış nakdi",
        Sales = "Satışlar",
        Returns = "İadeler",
        Discounts = "İndirimler",
        Net = "Net satış",
        ExpectedCash = "Kasada olması gereken",
        CountedCash = "Sayılan nakit",
        Difference = "Fark",

        DocumentPosted = type => type switch
        {
            StockDocumentType.Receipt => "Mal kabulü onaylandı",
            StockDocumentType.WriteOff => "Fire kaydı onaylandı",
            StockDocumentType.Transfer => "Transfer onaylandı",
            StockDocumentType.Inventory => "Sayım onaylandı",
            StockDocumentType.OpeningBalance => "Açılış stoku onaylandı",
            StockDocumentType.BranchTransferOut => "Şubeye transfer onaylandı",
            StockDocumentType.BranchTransferIn => "Şubeden transfer onaylandı",
            _ => "Tedarikçiye iade onaylandı"
        },
        DocumentCancelled = type => type switch
        {
            StockDocumentType.Receipt => "Mal kabulü iptal edildi",
            StockDocumentType.WriteOff => "Fire kaydı iptal edildi",
            StockDocumentType.Transfer => "Transfer iptal edildi",
            StockDocumentType.Inventory => "Sayım iptal edildi",
            StockDocumentType.OpeningBalance => "Açılış stoku iptal edildi",
            StockDocumentType.BranchTransferOut => "Şubeye transfer iptal edildi",
            StockDocumentType.BranchTransferIn => "Şubeden transfer iptal edildi",
            _ => "Tedarikçiye iade iptal edildi"
        },

        ProductDeleted = "Ürün silindi",
        ProductDeactivated = "Ürün pasif yapıldı",
        PriceChanged = "Satış fiyatı değişti",
        PricesChanged = n => $"{n} ürünün satış fiyatı değişti",
        AndMore = n => $"… ve {n} ürün daha",

        ReturnMade = "İade yapıldı",
        OriginalReceipt = "Satış fişi",

        Expense = "Gider",
        SupplierPayment = "Tedarikçiye ödeme",
        Transfer = "Hesaplar arası transfer",
        CashWithdrawal = "Kasadan para çekildi",

        ApprovalRequested = "Kasa onayı isteniyor",
        Operation = "İşlem",
        Kind = kind => kind switch
        {
            ApprovalKind.RemoveLine => "Ürünü fişten silmek",
            ApprovalKind.DecreaseQuantity => "Ürün miktarını azaltmak",
            ApprovalKind.ClearCart => "Fişi tamamen iptal etmek",
            ApprovalKind.DeleteHeld => "Bekleyen satışı silmek",
            ApprovalKind.Return => "İade",
            _ => "Yüksek indirim"
        },
        AnswerWithin = n => $"⏳ {n} dakika içinde yanıt verin",
        ApproveButton = "✅ Onay ver",
        RejectButton = "❌ Reddet",
        Approved = "Onaylandı",
        Rejected = "Reddedildi",
        Expired = "Süre doldu: yanıt verilmedi",
        Cancelled = "Kasiyer isteği iptal etti",
        ViaPassword = "yönetici şifresiyle",
        ViaTelegram = "Telegram"
    };

    /// <summary>
    /// English instance. It is the only one that uses EnPlural, so its count texts switch noun
    /// forms only between 1 and every other value.
    /// </summary>
    public static readonly TelegramTexts En = new()
    {
        Code = "en",

        Linked = store => "✅ <b>DaldaBex notifications connected</b>" + Store(store) +
            "\nChoose which notifications this chat receives in the app: Settings → Telegram.",
        AlreadyLinked = "ℹ️ This chat is already connected to DaldaBex. You can change its notifications in the app: Settings → Telegram.",
        LinkCodeInvalid = "⚠️ The code is wrong or has expired. Create a new link in the app: Settings → Telegram → “Connect chat”.",
        StartHelp = "👋 This is your store’s DaldaBex bot. To connect this chat, open Settings → Telegram in the app, click “Connect chat” and open the link.",
        Unlinked = "🔕 This chat has been disconnected from DaldaBex notifications.",
        TestText = "Test notification: Telegram notifications are working ✅",
        NotAllowed = "⛔ Approvals are not allowed from this chat",
        AnswerApproved = "✅ Approved",
        AnswerRejected = "❌ Rejected",
        AlreadyDecided = "This request has already been decided",
        RequestExpired = "⌛ The request has expired",
        RequestNotFound = "Request not found",
        UnknownCommand = "Unknown command",

        Terminal = "Register",
        Cashier = "Cashier",
        Warehouse = "Warehouse",
        Supplier = "Supplier",
        Amount = "Amount",
        Paid = "Paid",
        Note = "Note",
        Account = "Account",
        Category = "Category",
        Product = "Item",
        Quantity = "Quantity",
        Price = "Price",
        Sku = "Code",
        Receipt = "Receipt",
        Items = "Items",
        Total = "Receipt total",
        Discount = "Discount",

        ShiftNumber = n => $"Shift #{n}",
        Receipts = n => $"{n} {EnPlural(n, "receipt", "receipts")}",
        Lines = n => $"{n} {EnPlural(n, "line", "lines")}",
        Payment = m => m == PaymentMethod.Card ? "Card" : m == PaymentMethod.Credit ? "On credit" : "Cash",
        ShiftOpened = "Shift opened",
        ShiftClosed = "Shift closed · Z report",
        OpeningCash = "Opening cash",
        Sales = "Sales",
        Returns = "Returns",
        Discounts = "Discounts",
        Net = "Net sales",
        ExpectedCash = "Expected cash in drawer",
        CountedCash = "Counted cash",
        Difference = "Difference",

        DocumentPosted = type => type switch
        {
            StockDocumentType.Receipt => "Goods receipt posted",
            StockDocumentType.WriteOff => "Write-off posted",
            StockDocumentType.Transfer => "Transfer posted",
            StockDocumentType.Inventory => "Stocktaking posted",
            StockDocumentType.OpeningBalance => "Opening balance posted",
            StockDocumentType.BranchTransferOut => "Transfer to branch posted",
            StockDocumentType.BranchTransferIn => "Transfer from branch posted",
            _ => "Return to supplier posted"
        },
        DocumentCancelled = type => type switch
        {
            StockDocumentType.Receipt => "Goods receipt cancelled",
            StockDocumentType.WriteOff => "Write-off cancelled",
            StockDocumentType.Transfer => "Transfer cancelled",
            StockDocumentType.Inventory => "Stocktaking cancelled",
            StockDocumentType.OpeningBalance => "Opening balance cancelled",
            StockDocumentType.BranchTransferOut => "Transfer to branch cancelled",
            StockDocumentType.BranchTransferIn => "Transfer from branch cancelled",
            _ => "Return to supplier cancelled"
        },

        ProductDeleted = "Product deleted",
        ProductDeactivated = "Product deactivated",
        PriceChanged = "Sale price changed",
        PricesChanged = n => $"Sale price changed for {n} {EnPlural(n, "product", "products")}",
        AndMore = n => $"… and {n} more",

        ReturnMade = "Return processed",
        OriginalReceipt = "Sale receipt",

        Expense = "Expense",
        SupplierPayment = "Payment to supplier",
        Transfer = "Transfer between accounts",
        CashWithdrawal = "Cash taken from the register",

        ApprovalRequested = "POS approval requested",
        Operation = "Operation",
        Kind = kind => kind switch
        {
            ApprovalKind.RemoveLine => "Remove an item from the receipt",
            ApprovalKind.DecreaseQuantity => "Reduce item quantity",
            ApprovalKind.ClearCart => "Cancel the whole receipt",
            ApprovalKind.DeleteHeld => "Delete a held sale",
            ApprovalKind.Return => "Return",
            _ => "Large discount"
        },
        AnswerWithin = n => $"⏳ Please answer within {n} {EnPlural(n, "minute", "minutes")}",
        ApproveButton = "✅ Approve",
        RejectButton = "❌ Reject",
        Approved = "Approved",
        Rejected = "Rejected",
        Expired = "Expired: no answer was given",
        Cancelled = "The cashier cancelled the request",
        ViaPassword = "with a manager password",
        ViaTelegram = "Telegram"
    };

    /// <summary>
    /// Uzbek instance. Its count texts insert "ta" between the number and an unchanged noun, for
    /// example "3 ta chek".
    /// </summary>
    public static readonly TelegramTexts Uz = new()
    {
        Code = "uz",

        Linked = store => "✅ <b>DaldaBex bildirishnomalari ulandi</b>" + Store(store) +
            "\nBu chatga qaysi bildirishnomalar kelishini dasturda tanlang: Sozlamalar → Telegram.",
        AlreadyLinked = "ℹ️ Bu chat allaqachon DaldaBex bilan ulangan. Bildirishnomalarni dasturda oʻzgartirishingiz mumkin: Sozlamalar → Telegram.",
        LinkCodeInvalid = "⚠️ Kod notoʻgʻri yoki muddati tugagan. Dasturda yangi havola yarating: Sozlamalar → Telegram → “Chatni ulash”.",
        StartHelp = "👋 Bu doʻkoningizning DaldaBex boti. Chatni ulash uchun dasturda Sozlamalar → Telegram boʻlimida “Chatni ulash” tugmasini bosing va berilgan havolani oching.",
        Unlinked = "🔕 Bu chat DaldaBex bildirishnomalaridan uzildi.",
        TestText = "Sinov bildirishnomasi: Telegram bildirishnomalari ishlayapti ✅",
        NotAllowed = "⛔ Bu chatdan ruxsat berib boʻlmaydi",
        AnswerApproved = "✅ Ruxsat berildi",
        AnswerRejected = "❌ Rad etildi",
        AlreadyDecided = "Bu soʻrov allaqachon hal qilingan",
        RequestExpired = "⌛ Soʻrov muddati tugadi",
        RequestNotFound = "Soʻrov topilmadi",
        UnknownCommand = "Nomaʼlum buyruq",

        Terminal = "Kassa",
        Cashier = "Kassir",
        Warehouse = "Ombor",
        Supplier = "Yetkazib beruvchi",
        Amount = "Summa",
        Paid = "Toʻlangan",
        Note = "Izoh",
        Account = "Hisob",
        Category = "Toifa",
        Product = "Tovar",
        Quantity = "Miqdor",
        Price = "Narx",
        Sku = "Kod",
        Receipt = "Chek",
        Items = "Tovarlar",
        Total = "Chek summasi",
        Discount = "Chegirma",

        ShiftNumber = n => $"Smena №{n}",
        Receipts = n => $"{n} ta chek",
        Lines = n => $"{n} ta qator",
        Payment = m => m == PaymentMethod.Card ? "Karta" : m == PaymentMethod.Credit ? "Nasiya" : "Naqd",
        ShiftOpened = "Smena ochildi",
        ShiftClosed = "Smena yopildi · Z hisobot",
        OpeningCash = "Smena boshidagi naqd pul",
        Sales = "Savdolar",
        Returns = "Qaytarishlar",
        Discounts = "Chegirmalar",
        Net = "Sof savdo",
        ExpectedCash = "Kassada boʻlishi kerak",
        CountedCash = "Sanalgan naqd pul",
        Difference = "Farq",

        DocumentPosted = type => type switch
        {
            StockDocumentType.Receipt => "Tovar qabuli tasdiqlandi",
            StockDocumentType.WriteOff => "Hisobdan chiqarish tasdiqlandi",
            StockDocumentType.Transfer => "Koʻchirish tasdiqlandi",
            StockDocumentType.Inventory => "Inventarizatsiya tasdiqlandi",
            StockDocumentType.OpeningBalance => "Boshlangʻich qoldiq tasdiqlandi",
            StockDocumentType.BranchTransferOut => "Filialga koʻchirish tasdiqlandi",
            StockDocumentType.BranchTransferIn => "Filialdan koʻchirish tasdiqlandi",
            _ => "Yetkazib beruvchiga qaytarish tasdiqlandi"
        },
        DocumentCancelled = type => type switch
        {
            StockDocumentType.Receipt => "Tovar qabuli bekor qilindi",
            StockDocumentType.WriteOff => "Hisobdan chiqarish bekor qilindi",
            StockDocumentType.Transfer => "Koʻchirish bekor qilindi",
            StockDocumentType.Inventory => "Inventarizatsiya bekor qilindi",
            StockDocumentType.OpeningBalance => "Boshlangʻich qoldiq bekor qilindi",
            StockDocumentType.BranchTransferOut => "Filialga koʻchirish bekor qilindi",
            StockDocumentType.BranchTransferIn => "Filialdan koʻchirish bekor qilindi",
            _ => "Yetkazib beruvchiga qaytarish bekor qilindi"
        },

        ProductDeleted = "Tovar oʻchirildi",
        ProductDeactivated = "Tovar nofaol qilindi",
        PriceChanged = "Sotuv narxi oʻzgardi",
        PricesChanged = n => $"{n} ta tovarning sotuv narxi oʻzgardi",
        AndMore = n => $"… va yana {n} ta",

        ReturnMade = "Qaytarish amalga oshirildi",
        OriginalReceipt = "Savdo cheki",

        Expense = "Xarajat",
        SupplierPayment = "Yetkazib beruvchiga toʻlov",
        Transfer = "Hisoblararo oʻtkazma",
        CashWithdrawal = "Kassadan pul olindi",

        ApprovalRequested = "Kassa ruxsati soʻralmoqda",
        Operation = "Amal",
        Kind = kind => kind switch
        {
            ApprovalKind.RemoveLine => "Tovarni chekdan oʻchirish",
            ApprovalKind.DecreaseQuantity => "Tovar miqdorini kamaytirish",
            ApprovalKind.ClearCart => "Chekni butunlay bekor qilish",
            ApprovalKind.DeleteHeld => "Kutilayotgan savdoni oʻchirish",
            ApprovalKind.Return => "Qaytarish",
            _ => "Katta chegirma"
        },
        AnswerWithin = n => $"⏳ {n} daqiqa ichida javob bering",
        ApproveButton = "✅ Ruxsat berish",
        RejectButton = "❌ Rad etish",
        Approved = "Ruxsat berildi",
        Rejected = "Rad etildi",
        Expired = "Muddat tugadi: javob berilmadi",
        Cancelled = "Kassir soʻrovni bekor qildi",
        ViaPassword = "menejer paroli bilan",
        ViaTelegram = "Telegram"
    };
}
