using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Npgsql;

namespace Norvalix.Api.Maintenance;

/// <summary>pg_dump/pg_restore prosesləri: bağlantı Npgsql sətrindən libpq mühit dəyişənlərinə keçir.</summary>
public static class PgTools
{
    /// <summary>
    /// Starts the tool with stderr always redirected. Host, port, user and SSL mode go in PG*
    /// variables, the password in PGPASSWORD (never on the command line), the database as --dbname.
    /// </summary>
    public static Process Start(
        string exe, IReadOnlyList<string> args, string npgsqlConnectionString, bool redirectInput, bool redirectOutput)
    {
        var cs = new NpgsqlConnectionStringBuilder(npgsqlConnectionString);
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = redirectOutput,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        if (!string.IsNullOrEmpty(cs.Database)) info.ArgumentList.Add("--dbname=" + cs.Database);

        if (!string.IsNullOrEmpty(cs.Host)) info.Environment["PGHOST"] = cs.Host;
        info.Environment["PGPORT"] = cs.Port.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrEmpty(cs.Username)) info.Environment["PGUSER"] = cs.Username;
        if (!string.IsNullOrEmpty(cs.Password)) info.Environment["PGPASSWORD"] = cs.Password;
        info.Environment["PGSSLMODE"] = cs.SslMode switch
        {
            SslMode.Disable => "disable",
            SslMode.Allow => "allow",
            SslMode.Require => "require",
            SslMode.VerifyCA => "verify-ca",
            SslMode.VerifyFull => "verify-full",
            _ => "prefer",
        };

        return Process.Start(info) ?? throw new BackupFailedException(exe + " işə düşmədi.");
    }

    /// <summary>Ends the process and its children; one that has already exited is ignored.</summary>
    public static void Kill(Process process)
    {
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
    }
}
