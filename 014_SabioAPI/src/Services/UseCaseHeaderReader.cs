/*
 * Reads a request's use-case code from the X-Sabio-UseCase-Context header, trimmed, returning null
 * when there is no context or the header is blank.
 */
using Microsoft.AspNetCore.Http;

namespace SabioAPI.Services;

public static class UseCaseHeaderReader
{
    /// <summary>
    /// Lee X-Sabio-UseCase-Context (contexto de menú DYer).
    /// </summary>
    public static string? GetUseCaseContextCode(HttpContext? httpContext)
    {
        if (httpContext is null)
        {
            return null;
        }

        var headerValue = httpContext.Request.Headers["X-Sabio-UseCase-Context"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(headerValue))
        {
            return headerValue.Trim();
        }

        return null;
    }

    /// <summary>
    /// The effective code is exactly the context header value.
    /// </summary>
    public static string? GetEffectiveUseCaseCode(HttpContext? httpContext)
    {
        return GetUseCaseContextCode(httpContext);
    }
}
