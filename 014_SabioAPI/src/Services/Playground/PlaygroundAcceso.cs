using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Services.Playground
{
    public static class PlaygroundAcceso
    {
        public const string AliasHabilitado = "seldetia";
        public const string MsgNoHabilitado = "El Playground es sólo para la empresa de Sabio y tiene que estar prendido en sus funciones.";

        /// <summary>
        /// Both conditions must hold: the caller's alias, trimmed and compared case-insensitively,
        /// must equal AliasHabilitado, and the "Playground" function must be enabled for that
        /// alias. A null alias never passes.
        /// </summary>
        public static bool Habilitado(IConfiguration configuracion, string? alias)
            => string.Equals(alias?.Trim(), AliasHabilitado, StringComparison.OrdinalIgnoreCase)
               && FuncionesEmpresaHelper.Habilitada(configuracion, "Playground", alias);

        /// <summary>Filtro transversal de los endpoints del Playground: tiene que ser la empresa de Sabio y la
        /// función "Playground" enchufada en sus funciones. El resto recibe un BadRequest y ni se entera que
        /// existe.</summary>
        public static async ValueTask<object?> Filtro(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
        {
            var configuracion = ctx.HttpContext.RequestServices.GetRequiredService<IConfiguration>();
            // Any caller failing the check gets a BadRequest with MsgNoHabilitado, and the
            // endpoint handler (next) is never invoked.
            if (Habilitado(configuracion, ctx.HttpContext.User.GetAlias()))
                return await next(ctx);
            return Results.BadRequest(new ResponseModelDTO
            {
                Success = false,
                Error = new ErrorModelDTO { Detail = MsgNoHabilitado }
            });
        }
    }
}
