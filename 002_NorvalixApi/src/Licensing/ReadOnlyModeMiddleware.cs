/*
 * Rejects POST, PUT, PATCH and DELETE under /api with a 403 problem+json when the current license
 * state forbids writes, unless the path is exempt. Every other request passes to next.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Norvalix.Licensing;

namespace Norvalix.Api.Licensing;

/// <summary>
/// Vaxtı keçmiş lisenziyada proqram oxuma rejimindədir: məlumatlara baxmaq, ixrac və giriş edilir,
/// amma hər hansı qeyd əlavə etmək, dəyişmək və silmək mümkün deyil (HTTP 403).
/// Giriş, köməkçi və lisenziya məlumatı məhdudlaşdırılmır.
/// </summary>
public sealed class ReadOnlyModeMiddleware(RequestDelegate next)
{
	public const string ReadOnlyCode = "license_read_only";
	public const string NotActivatedCode = "license_not_activated";

	/// <summary>
	/// Matching is by whole segment: /api/auth/login is exempt, but /api/authx is not.
	/// </summary>
	static readonly PathString[] ExemptPrefixes =
	[
		"/api/auth",
		"/api/setup",
		"/api/license",
		"/api/export",
		"/api/backup",
		"/api/restore",
	];

	public async Task InvokeAsync(HttpContext context, ILicenseProvider licenseProvider, TimeProvider time)
	{
		if (IsWriteMethod(context.Request.Method)
			&& context.Request.Path.StartsWithSegments("/api")
			&& !IsExempt(context.Request.Path))
		{
			// License state is recomputed on every guarded request.
			var state = LicenseStateCalculator.Calculate(licenseProvider.GetCurrent(), licenseProvider.Now(time));
			if (!state.IsWriteAllowed)
			{
				await WriteForbiddenAsync(context, state);
				return;
			}
		}

		await next(context);
	}

	static bool IsWriteMethod(string method) =>
		HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsPatch(method) || HttpMethods.IsDelete(method);

	static bool IsExempt(PathString path) => ExemptPrefixes.Any(prefix => path.StartsWithSegments(prefix));

	static Task WriteForbiddenAsync(HttpContext context, LicenseState state)
	{
		// Unlicensed gets the not-activated message and code. Any other status that forbids writes
		// is reported as expired.
		var none = state.Status == LicenseStatus.Unlicensed;
		var problem = new ProblemDetails
		{
			Status = StatusCodes.Status403Forbidden,
			Title = none ? "Lisenziya aktivləşdirilməyib" : "Lisenziyanın müddəti bitib",
			Detail = none
				? "Proqramdan istifadə etmək üçün lisenziyanı aktivləşdirin."
				: "Güzəşt müddəti bitdiyi üçün proqram oxuma rejimindədir. Məlumatlara baxmaq və ixrac etmək olar. Yenidən işləmək üçün ödəniş edin.",
		};
		// Clients can tell the two cases apart by this code.
		problem.Extensions["code"] = none ? NotActivatedCode : ReadOnlyCode;
		context.Response.StatusCode = StatusCodes.Status403Forbidden;
		return context.Response.WriteAsJsonAsync(problem, options: null, contentType: "application/problem+json");
	}
}
