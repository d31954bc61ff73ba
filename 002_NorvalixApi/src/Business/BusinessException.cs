using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Norvalix.Api.Infrastructure;

namespace Norvalix.Api.Business;

/// <summary>Cavab kodu bilinən biznes xətası — endpoint-lərdə <c>try/catch</c> yazmaq əvəzinə
/// <see cref="BusinessExceptionFilter"/> onu vahid problem cavabına çevirir.</summary>
public sealed class BusinessException : Exception
{
    /// <summary>
    /// The title also becomes the exception Message, which the filter sends as the problem title.
    /// </summary>
    public BusinessException(int status, string code, string title, IDictionary<string, object>? extra = null) : base(title)
    {
        Status = status;
        Code = code;
        Extra = extra;
    }

    public int Status { get; }
    public string Code { get; }

    /// <summary>Problem cavabına əlavə olunan sahələr (məsələn, yetərsiz stokda məhsulun adı və id-si).</summary>
    public IDictionary<string, object>? Extra { get; }

    public static BusinessException BadRequest(string code, string title, IDictionary<string, object>? extra = null) => new(400, code, title, extra);
    public static BusinessException Conflict(string code, string title, IDictionary<string, object>? extra = null) => new(409, code, title, extra);
    /// <summary>
    /// Not-found errors carry no extra fields.
    /// </summary>
    public static BusinessException NotFound(string code, string title) => new(404, code, title);
}

/// <summary><see cref="BusinessException"/>-ı status, kod və əlavə sahələrlə problem cavabına çevirən MVC filtri.</summary>
public sealed class BusinessExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Any other exception type is left unhandled and passes on to the rest of the pipeline.
        if (context.Exception is not BusinessException ex) return;
        context.Result = ApiProblem.Create(ex.Status, ex.Message, code: ex.Code, extra: ex.Extra);
        // Marking the exception handled stops it from propagating after the problem result is set.
        context.ExceptionHandled = true;
    }
}
