using Norvalix.Licensing;

namespace Norvalix.Api.Options;

public sealed class NorvalixOptions
{
    public const string SectionName = "Norvalix";

    /// <summary>
    /// Defaults to true, so migrations run unless this is explicitly turned off.
    /// </summary>
    public bool AutoMigrate { get; set; } = true;

    public JwtOptions Jwt { get; set; } = new();

    /// <summary>
    /// Edition has no initialiser, so it takes the enum's zero value when it is not bound from
    /// configuration.
    /// </summary>
    public Edition Edition { get; set; }

    /// <summary>
    /// No initialiser, so License stays null unless the section is present in configuration.
    /// </summary>
    public LicenseOptions License { get; set; }

    /// <summary>Lisenziya serverinin baza ünvanı.</summary>
    public string LicenseServerUrl { get; set; } = "https://license.vendor.example";

    /// <summary>Sabit maşın identifikatoru.</summary>
    public string? MachineId { get; set; }

    public LicenseCheckOptions LicenseCheck { get; set; } = new();

    public SyncOptions Sync { get; set; } = new();

    public BackupOptions Backup { get; set; } = new();

    public TelegramOptions Telegram { get; set; } = new();

    public OtpOptions Otp { get; set; } = new();

    /// <summary>Lisenziya açarını yoxlayan ictimai açar (PEM).</summary>
    public string? LicensePublicKeyPem { get; set; }

    /// <summary>Yeni istifadəçilərin defolt interfeys dili.</summary>
    public string DefaultLanguage { get; set; }
}

public sealed class OtpOptions
{
    /// <summary>
    /// OTP kodunu API cavabında da qaytarır — yalnız test və inkişaf üçün.
    /// </summary>
    public bool ExposeCodeForTests { get; set; }

    /// <summary>
    /// OTP-ni real göndərmədən “çatdırılmış” sayır (inkişaf üçün).
    /// </summary>
    public bool FakeDelivery { get; set; }
}

public sealed class LicenseCheckOptions
{
    /// <summary>Lisenziyanı serverdən yoxlayan arxa fon xidmətini aç.</summary>
    public bool Enabled { get; set; } = true;
}

public sealed class SyncOptions
{
    /// <summary>Filial sinxronlaşmasını aç/bağla.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Yoxlanış intervalı (saniyə).</summary>
    public int IntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Defaults to 60 minutes.
    /// </summary>
    public int SnapshotMinutes { get; set; } = 60;

    /// <summary>
    /// Defaults to 3 hours.
    /// </summary>
    public int StaleAfterHours { get; set; } = 3;
}

public sealed class BackupOptions
{
    public bool Enabled { get; set; }

    /// <summary>Verilənləri saxlayan qovluq.</summary>
    public string? DataDirectory { get; set; }

    /// <summary>Əl ilə yaradılan nüsxələrin qovluğu.</summary>
    public string? Directory { get; set; }

    /// <summary>Avtomatik ehtiyat nüsxələrin qovluğu.</summary>
    public string? AutoDirectory { get; set; }

    public string? KeyFile { get; set; }

    public bool PlainKeyFile { get; set; }

    /// <summary>PostgreSQL-in pg_dump yolu.</summary>
    public string? PgDumpPath { get; set; }

    /// <summary>PostgreSQL-in pg_restore yolu.</summary>
    public string? PgRestorePath { get; set; }

    /// <summary>PEM formatında RSA ictimai açarı.</summary>
    public string? RecoveryPublicKeyPem { get; set; }

    /// <summary>
    /// Null when it is not configured.
    /// </summary>
    public int? PasswordIterations { get; set; }

    /// <summary>
    /// Retention defaults: 14 days, 30 daily and 12 monthly copies.
    /// </summary>
    public int KeepDays { get; set; } = 14;

    public int KeepDaily { get; set; } = 30;

    public int KeepMonthly { get; set; } = 12;

    /// <summary>
    /// Defaults to 30 seconds.
    /// </summary>
    public int ShiftDebounceSeconds { get; set; } = 30;

    public int TimeoutMinutes { get; set; } = 30;

    public bool ScanDrives { get; set; } = true;
}

public sealed class JwtOptions
{
    public string? SigningKey { get; set; }

    public string Issuer { get; set; } = "norvalix";

    public string Audience { get; set; } = "norvalix";

    /// <summary>
    /// Access tokens last 15 minutes and refresh tokens 14 days by default.
    /// </summary>
    public int AccessTokenMinutes { get; set; } = 15;

    public int RefreshTokenDays { get; set; } = 14;
}

public sealed class LicenseOptions
{
    public LicensePlan Plan { get; set; }

    /// <summary>
    /// Defaults to a single terminal.
    /// </summary>
    public int MaxTerminals { get; set; } = 1;

    public DateTimeOffset? ExpiresAtUtc { get; set; }

    public string? CustomerName { get; set; }

    public int? MaxUsers { get; set; }
}

public sealed class TelegramOptions
{
    public string ApiBaseUrl { get; set; } = "https://api.telegram.org";

    public bool PollingEnabled { get; set; } = true;

    /// <summary>Bildirişin çatdırılma cəhdi sayı.</summary>
    public int SendAttempts { get; set; } = 3;

    public int RetryDelayMilliseconds { get; set; } = 3000;
}
