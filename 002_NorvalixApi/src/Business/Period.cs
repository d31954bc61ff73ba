namespace Norvalix.Api.Business;

/// <summary>Tarix aralığı — yerli tarixlə <c>[From, To]</c> inklüziv, saxlanma sorğuları üçün isə
/// <c>[StartUtc, EndUtc)</c> yarımaçıq.</summary>
public readonly record struct Period(DateOnly From, DateOnly To)
{
    /// <summary>Sorğunun inklüziv başlanğıcı və yarımaçıq sonu — saxlanmadakı
    /// <see cref="Core.Entities.StockMovement.DateUtc"/> ilə.</summary>
    public DateTimeOffset StartUtc => ToUtc(From);
    /// <summary>
    /// The exclusive end is midnight of the day after To, so the whole last local day is included:
    /// To = 5th gives an end at the 6th, 00:00 local.
    /// </summary>
    public DateTimeOffset EndUtc => ToUtc(To.AddDays(1));

    /// <summary>Default-larla interval: olmayan <paramref name="from"/> — indiki ayın 1-i,
    /// olmayan <paramref name="to"/> — bu gün. Tərs verilmiş aralıqda sərhədlər yer dəyişir.</summary>
    public static Period Resolve(DateOnly? from, DateOnly? to, TimeProvider time)
    {
        var today = Today(time);
        var start = from ?? new DateOnly(today.Year, today.Month, 1);
        var end = to ?? today;
        // Missing bounds default independently. On the 15th, Resolve(null, null) gives 1st..15th.
        // Reversed input (from 10th, to 5th) becomes 5th..10th.
        return end < start ? new Period(end, start) : new Period(start, end);
    }

    /// <summary>Verilmiş saat mənbəyinin yerli saat qurşağında bugünkü tarix.</summary>
    public static DateOnly Today(TimeProvider time) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).DateTime);

    /// <summary>Yerli tarixin başlanğıcı (gecə yarısı) UTC anı kimi.</summary>
    public static DateTimeOffset ToUtc(DateOnly date)
    {
        // An Unspecified kind lets the offset be looked up for that local date, so daylight-saving
        // changes are handled per day.
        var local = date.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime();
    }

    /// <summary>UTC anın yerli tarixi — <see cref="ToUtc"/>-un tərsi.</summary>
    public static DateOnly LocalDate(DateTimeOffset utc) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.Local).DateTime);
}
