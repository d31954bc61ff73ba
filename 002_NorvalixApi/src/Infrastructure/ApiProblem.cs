/*
 * Wraps a ProblemDetails with the given status, title and detail in an ObjectResult served as
 * application/problem+json, adding an optional "code" extension and any extra entries.
 */
using Microsoft.AspNetCore.Mvc;

namespace Norvalix.Api.Infrastructure;

public static class ApiProblem
{
	public static ObjectResult Create(int status, string title, string? detail = null, string? code = null,
		IDictionary<string, object?>? extra = null)
	{
		var problem = new ProblemDetails { Status = status, Title = title, Detail = detail };
		if (code is not null)
			problem.Extensions["code"] = code;
		// Extra entries are copied after the code, so an extra "code" key overwrites the code
		// argument.
		if (extra is not null)
			foreach (var (key, value) in extra)
				problem.Extensions[key] = value;
		return new ObjectResult(problem) { StatusCode = status, ContentTypes = { "application/problem+json" } };
	}
}
