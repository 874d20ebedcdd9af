using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using SabioAPI.Configuration;
using SabioAPI.Extensions;

using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services;

/// <summary>
/// Chequeo de funciones activables por empresa, leídas de
/// <c>Settings:Empresas:{alias}:Funciones:{funcion}</c> en la configuración.
/// <para>
/// En la edición Ibis solo se pueden activar las funciones de <see cref="Edicion.FuncionesDeIbis"/>.
/// </para>
/// </summary>
public static class FuncionesEmpresaHelper
{
    public static bool Habilitada(IConfiguration configuracion, string funcion, string? alias)
    {
        // Sin empresa no hay ninguna función habilitada.
        if (string.IsNullOrWhiteSpace(alias)) return false;
        // The edition check runs before the configuration is read, so configuration cannot turn on
        // a function that is outside the Ibis list.
        if (SabioAPI.Configuration.Edicion.EsIbis
            && !Edicion.FuncionesDeIbis.Contains(funcion))
            return false;
        // The alias is trimmed so that surrounding spaces do not change the configuration key.
        var valor = configuracion[$"Settings:Empresas:{alias.Trim()}:Funciones:{funcion}"];
        // Only a value that parses as true enables the function, for example "True" or "true". A
        // missing or unparseable value means the function is disabled.
        return bool.TryParse(valor, out var activa) && activa;
    }

    /// <summary>Filtro de endpoint: deja pasar si la empresa activa tiene la función habilitada.</summary>
    public static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> Filtro(
        string funcion, string mensaje)
        => async (ctx, next) =>
        {
            var configuracion = ctx.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            var alias = ctx.HttpContext.User.GetAlias();
            if (Habilitada(configuracion, funcion, alias))
                return await next(ctx);
            // A disabled function produces a 400 response carrying the given message, and the
            // endpoint is never run.
            return Results.BadRequest(new ResponseModelDTO
            {
                Success = false,
                Error = new ErrorModelDTO { Detail = mensaje },
            });
        };
}
