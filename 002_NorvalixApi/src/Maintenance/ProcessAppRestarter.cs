namespace Norvalix.Api.Maintenance;

/// <summary>Prosesi <c>3</c> kodu ilə sonlandırır ki, xidmət onu yenidən başlatsın.
/// Cavab müştəriyə çatsın deyə əvvəlcə bir az gözlənilir.</summary>
public sealed class ProcessAppRestarter : IAppRestarter
{
    public const int ExitCode = 3;

    private readonly ILogger<ProcessAppRestarter> logger;

    public ProcessAppRestarter(ILogger<ProcessAppRestarter> logger)
        => this.logger = logger;

    public void Restart(string reason)
    {
        this.logger.LogWarning("Proqram yenidən başladılır: {Reason}", reason);
        // Fire-and-forget: Restart returns at once and the caller can finish its response during
        // the two-second delay.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            // Exit code 3 is what the hosting service is expected to treat as a restart request.
            Environment.Exit(ExitCode);
        });
    }
}
