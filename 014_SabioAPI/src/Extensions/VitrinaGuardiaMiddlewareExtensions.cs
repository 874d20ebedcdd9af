using System.Security.Claims;
using System.Text.Json;
using Comunes;
using SabioAPI.Services.Vitrina;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.Extensions;

/// <summary>
/// Guards read-only showcase sessions; the checks run in order: enabled, discarded, allowed route,
/// request rate, channel limit.
/// </summary>
public static class VitrinaGuardiaMiddlewareExtensions
{
    /// <summary>
    /// Pone el candado de la vitrina: a la sesión de vitrina solo la deja pasar a los pedidos
    /// permitidos, con un tope de pedidos por minuto y de canales abiertos por sesión.
    /// </summary>
    /// <remarks>
    /// Las sesiones que no son de vitrina pasan de largo.
    /// </remarks>
    public static IApplicationBuilder UseVitrinaGuardia(this IApplicationBuilder app)
    {
        return app.Use(async (context, next) =>
        {
            // Only authenticated showcase sessions are checked; every other request passes
            // untouched.
            if (context.User?.Identity?.IsAuthenticated != true || !VitrinaSesion.Es(context.User))
            {
                await next();
                return;
            }

            var configuracion = context.RequestServices.GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>();
            string metodo = context.Request.Method;
            var ruta = context.Request.Path;
            // With the setting missing or false, every showcase session is refused with 403.
            if (!configuracion.GetValue<bool>("Settings:Vitrina:Habilitada", false))
            {
                await NegarAsync(context, 403, "solo-lectura", "La vitrina no está disponible ahora.");
                return;
            }

            // Requests the showcase discards get an empty 204, so the client sees success while
            // nothing runs.
            if (VitrinaSesion.SeDescarta(metodo, ruta))
            {
                context.Response.StatusCode = 204;
                return;
            }

            if (!VitrinaSesion.Permite(metodo, ruta))
            {
                // Only the first denial of a given method and route is logged, so repeated
                // attempts don't flood the log.
                if (VitrinaSesion.PrimeraNegada(metodo, ruta.Value ?? string.Empty))
                {
                    MyLogger.logger.Warning("[Vitrina] Pedido negado a la sesión de {Alias}: {Metodo} {Ruta}",
                        context.User.FindFirst("Alias")?.Value, metodo, ruta.Value);
                }

                await NegarAsync(context, 403, "solo-lectura", "En la vitrina se mira y se recorre; no se graba.");
                return;
            }

            // El OPTIONS queda afuera del contador de pedidos por minuto.
            if (!HttpMethods.IsOptions(metodo)
                && !VitrinaSesion.Tomar(
                    context.User.FindFirst("VitrinaSesion")?.Value ?? "sin-sesion",
                    configuracion.GetValue<int>("Settings:Vitrina:PedidosPorMinuto", 300)))
            {
                context.Response.Headers.RetryAfter = "30";
                await NegarAsync(context, 429, "demasiados-pedidos", "Vas muy rápido para la vitrina: esperá unos segundos y seguí.");
                return;
            }

            // Lo que no es un canal pasa sin más.
            if (!VitrinaSesion.EsCanal(ruta))
            {
                await next();
                return;
            }

            // Tope de canales abiertos por sesión; el canal se libera al terminar el pedido.
            var sesion = context.User.FindFirst("VitrinaSesion")?.Value ?? "sin-sesion";
            // Checked only after the rate limit, so a refused channel has already used up one
            // request from the per-minute allowance.
            if (!VitrinaSesion.AbrirCanal(sesion))
            {
                context.Response.Headers.RetryAfter = "30";
                await NegarAsync(context, 429, null, "Vas muy rápido para la vitrina: esperá unos segundos y seguí.");
                return;
            }
            // The finally releases the slot even when the pipeline throws or the client
            // disconnects; without it the session would keep losing channels until it hit the
            // limit.
            try
            {
                await next();
            }
            finally
            {
                VitrinaSesion.CerrarCanal(sesion);
            }
        });
    }

    private static async Task NegarAsync(HttpContext context, int codigo, string? motivo, string detalle)
    {
        context.Response.StatusCode = codigo;
        // The 429 for too many channels sends no X-Sabio-Vitrina header, so the client can tell it
        // apart from the per-minute limit.
        if (motivo is not null)
            context.Response.Headers["X-Sabio-Vitrina"] = motivo;

        // El cuerpo sigue el contrato de ErrorModelDTO.
        await context.Response.WriteAsJsonAsync(new ErrorModelDTO
        {
            StatusCode = codigo,
            ErrorTitle = $"https://httpstatuses.com/{codigo}",
            Detail = detalle,
        });
    }
}
