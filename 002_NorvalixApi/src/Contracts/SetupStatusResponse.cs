/*
 * A positional response record reporting setup state; the last two members default when omitted.
 */
namespace Norvalix.Api.Contracts;

public sealed record SetupStatusResponse(
    bool NeedsSetup,
    string Edition,
    string Version,
    string? DefaultLanguage = null,
    bool RestoreAvailable = false);
