using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using Comunes;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// El central de soporte: recibe el pedido de ayuda que otra instalación manda con
/// <see cref="SoporteSabioCliente"/> (POST /soporte/tickets, con la clave compartida en el encabezado) y
/// arma el ticket en la base del CRM.
/// </summary>
public static class SoporteSabioMinimalController
{
    public static void Map(WebApplication app)
    {
        app.MapPost(SoporteSabioCentral.Ruta, async (
                HttpContext http,
                [FromBody] SoporteSabioPedidoDTO pedido,
                [FromServices] SoporteSabioService servicio) =>
        {
            if (!SoporteSabioCentral.ClaveValida(http.Request.Headers[SoporteSabioCentral.Encabezado].ToString()))
                return Results.Json(Fallo("Clave de soporte inválida."), statusCode: 401);

            if (!servicio.TieneElCrm)
                return Results.NotFound(Fallo("Este servidor no tiene el CRM de Sabio."));

            try
            {
                var resultado = await servicio.CrearAsync(pedido);
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[Soporte] No se pudo abrir el ticket de ayuda de {Empresa}", pedido.Empresa);
                return Results.Json(Fallo("No se pudo abrir el ticket de ayuda."), statusCode: 500);
            }
        })
        .WithTags("CRM - Soporte Sabio")
        .AllowAnonymous()
        .WithName("SoporteSabioCrearTicket");
    }

    private static SoporteSabioResultadoDTO Fallo(string mensaje) => new()
    {
        Success = false,
        Error = new ErrorModelDTO { Detail = mensaje },
    };
}
