using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Implementaciones;

/// <summary>
/// Seguridad del formulario de seguimiento de clientes en implementación.
///
/// • Para quién: SÓLO para la empresa de Sabio (alias "seldetia") y sus usuarios internos.
/// • Qué permiso: el recurso/acción <see cref="Permiso"/>, que se da de alta la primera vez que se consulta.
/// </summary>
public static class ImplementacionesAcceso
{
    /// <summary>Recurso/acción del permiso. Se asegura su existencia la primera vez que se consulta.</summary>
    public const string Permiso = "IMPLEMENTA";

    /// <summary>Descripción con la que se da de alta el permiso.</summary>
    public const string DescripcionPermiso = "Implementaciones: seguir a los clientes en implementación";

    public const string MsgOtraEmpresa = "Implementaciones se usa sólo desde la empresa de Sabio.";
    public const string MsgSinPermiso = "Tu usuario no tiene permiso para Implementaciones. Pedíselo a quien maneja la Seguridad.";

    private static volatile bool _permisoAsegurado;

    public static bool EmpresaHabilitada(string? alias) =>
        string.Equals(alias?.Trim(), "seldetia", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Sólo internos de la empresa de Sabio: InternoRoot entra siempre; los demás, con el permiso al recurso.</summary>
    public static async Task<bool> PuedeAsync(HttpContext http, ISistemaConfigService sistema)
    {
        var alias = http.User.GetAlias();
        // A missing alias fails here, since EmpresaHabilitada is false for null.
        if (!EmpresaHabilitada(alias) || !http.User.IsInRole("Interno"))
            return false;

        // The flag is set only after the registration call succeeds, so a failure is retried on
        // the next request. Concurrent first requests may each register the permission before the
        // flag flips.
        if (!_permisoAsegurado)
        {
            await sistema.EnsureApiPermisoUsecaseExistsAsync(alias, Permiso, DescripcionPermiso);
            _permisoAsegurado = true;
        }

        // InternoRoot skips the permission lookup but still must pass the company and "Interno"
        // checks above. The permission is registered even for root users.
        return http.User.IsInRole("InternoRoot") || await sistema.TienePermisoAsync(alias, Permiso);
    }

    /// <summary>403 con el título que acota por qué no se ve.</summary>
    public static async ValueTask<object?> Filtro(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
    {
        var http = ctx.HttpContext;
        var sistema = http.RequestServices.GetRequiredService<ISistemaConfigService>();
        if (await PuedeAsync(http, sistema))
            return await next(ctx);

        // The company check is repeated only to pick the message. Every other refusal, including
        // not being in the "Interno" role, is reported as SIN_PERMISO.
        var noHabilitada = !EmpresaHabilitada(http.User.GetAlias());
        return Results.Json(new ErrorModelDTO
        {
            ErrorTitle = noHabilitada ? "NO_HABILITADO" : "SIN_PERMISO",
            Detail = noHabilitada ? MsgOtraEmpresa : MsgSinPermiso,
            StatusCode = StatusCodes.Status403Forbidden
        }, statusCode: StatusCodes.Status403Forbidden);
    }
}
