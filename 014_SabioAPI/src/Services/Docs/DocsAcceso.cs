using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Docs;

/// <summary>
/// La ayuda pública pertenece a la empresa: sólo «seldetia» la edita.
/// </summary>
public static class DocsAcceso
{
    public const string MsgNoHabilitado = "La ayuda pública se edita sólo desde la empresa de Sabio.";

    /// <summary>
    /// Only one alias passes: surrounding spaces are ignored and case does not matter; a null alias
    /// never matches.
    /// </summary>
    public static bool Habilitado(string? alias) =>
        string.Equals(alias?.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase);

    /// <summary>Endpoint filter: deja pasar sólo a seldetia.</summary>
    public static async ValueTask<object?> Filtro(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        if (Habilitado(ctx.HttpContext.User.GetAlias())) { return await next(ctx); }

        // Refusals use the same ResponseModelDTO envelope as other errors, with the 403 both in
        // the body and as the HTTP status.
        return Results.Json(new ResponseModelDTO
        {
            Success = false,
            Error = new ErrorModelDTO { Detail = MsgNoHabilitado, StatusCode = StatusCodes.Status403Forbidden },
        }, statusCode: StatusCodes.Status403Forbidden);
    }
}
