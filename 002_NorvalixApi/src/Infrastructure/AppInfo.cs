/*
 * Computes the app version once, on first use. It prefers the informational version with its "+"
 * suffix stripped, then the three-part assembly version, and finally "0.0.0".
 */
using System.Reflection;

namespace Norvalix.Api.Infrastructure;

public static class AppInfo
{
	public static string Version { get; } = ReadVersion();

	static string ReadVersion()
	{
		var assembly = typeof(AppInfo).Assembly;
		var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
			?.InformationalVersion;
		if (!string.IsNullOrWhiteSpace(informational))
		{
			// SourceRevisionId '+' işarəsindən sonra gəlir: "1.0.0+abc123"
			var plus = informational.IndexOf('+');
			return plus < 0 ? informational : informational[..plus];
		}
		return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
	}
}
