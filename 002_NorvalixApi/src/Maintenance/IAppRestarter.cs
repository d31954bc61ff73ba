namespace Norvalix.Api.Maintenance;

/// <summary>
/// Prosesi yenidən başladır.
/// </summary>
public interface IAppRestarter
{
    /// <summary>
    /// The reason is a free-text description of why the process is being restarted.
    /// </summary>
    void Restart(string reason);
}
