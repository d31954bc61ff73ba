namespace Norvalix.Api.Telegram;

/// <summary>Poller-in son fəaliyyəti.</summary>
public sealed class TelegramPollStatus
{
    /// <summary>
    /// Both timestamps are kept independently. Failing reflects only whichever call came last.
    /// </summary>
    public DateTimeOffset? LastOkAtUtc { get; private set; }
    public DateTimeOffset? LastErrorAtUtc { get; private set; }

    /// <summary>Son poll xəta ilə bitib və ondan sonra uğurlu poll olmayıb.</summary>
    public bool Failing { get; private set; }

    /// <summary>Uğurlu poll — xəta vəziyyətini bərpa edir.</summary>
    public void Ok(DateTimeOffset now)
    {
        LastOkAtUtc = now;
        Failing = false;
    }

    /// <summary>Uğursuz poll — xəta vəziyyətini qeyd edir.</summary>
    public void Error(DateTimeOffset now)
    {
        LastErrorAtUtc = now;
        Failing = true;
    }

    /// <summary>Bütün vəziyyəti sıfırlayır.</summary>
    public void Reset()
    {
        LastOkAtUtc = null;
        LastErrorAtUtc = null;
        Failing = false;
    }
}
