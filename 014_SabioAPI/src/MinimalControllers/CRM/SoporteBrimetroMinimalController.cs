/*
 * Opens a CRM support ticket from an anonymous POST after a fixed chain of guards: a header key, a
 * check that this server has the CRM, then a one-hour cap per client address and per CUIT. The
 * caps live in a static in-memory map that every request in the process shares, so they reset when
 * the process restarts. Failures built here have the same result shape as the service's, so the
 * client reads one type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Comunes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;

namespace SabioAPI.MinimalControllers.CRM;

/// <summary>
/// El pedido de soporte del instalador de Brimetro (Brimetro Go Soporte): abre
/// el ticket en el CRM. Anónimo por diseño, como el de soporte remoto,
/// pero con una clave de cabecera y un tope de pedidos por hora.
/// </summary>
public static class SoporteSabioMinimalController
{
    // Los pedidos permitidos por hora a cada clave. Para el CUÍT es de
    // sobra para el cliente que se equivoca al tipearlo, y corta al que
    // prueba uno por uno; para la dirección, al que prueba a rotar CUÍTs
    // desde la misma.
    private const int MaxPorHoraDireccion = 60;
    /// <summary>
    /// With both caps checked on each request, one address trying many CUITs stops at 60 an hour,
    /// and one CUIT tried from many addresses stops at 12 an hour.
    /// </summary>
    private const int MaxPorHoraCuit = 12;

    /// <summary>
    /// Los pedidos de cada dirección y de cada CUÍT, los de la última
    /// hora.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Queue<DateTime>> Pedidos =
        new(StringComparer.Ordinal);

    public static void Map(WebApplication app)
    {
        const string claveSoporte = "/soporte/tickets";

        // El pedido del instalador: el CUÍT y el texto de la persona.
        // Anónimo, pero con clave de cabecera y tope por hora.
        app.MapPost(
                claveSoporte,
                async (
                    HttpContext http,
                    [FromBody] SoporteSabioPedidoDTO pedido,
                    [FromServices] SoporteSabioService soporte) =>
                {
                    // Sin la clave de cabecera, no se abre el ticket.
                    string? claveCabecera = http.Request.Headers[SoporteSabioCentral.Encabezado].ToString();
                    // The key is checked first, so a request without a valid key gets 401 without
                    // touching the CRM or using any of the hourly quota.
                    if (!SoporteSabioCentral.ClaveValida(claveCabecera))
                    {
                        return Results.Unauthorized();
                    }

                    if (!soporte.TieneElCrm)
                    {
                        return Results.NotFound(Fallo(
                            "Este servidor no tiene el CRM de Brimetro."));
                    }

                    // Only the digits are kept, so "20-12345678-9" and "20123456789" share one
                    // counter. A missing or digit-free CUIT becomes empty, and all such requests
                    // share the key "cuit:".
                    var cuit = new string((pedido.Cuit ?? string.Empty).Where(char.IsDigit).ToArray());

                    // El pedido en la última hora: a la dirección y al
                    // CUÍT (el que prueba uno por uno, desde una o muchas
                    // direcciones).
                    if (
                        !Tomar($"ip:{http.Connection.RemoteIpAddress}", MaxPorHoraDireccion)
                        || !Tomar($"cuit:{cuit}", MaxPorHoraCuit)
                    )
                    {
                        // The address is counted first and || stops early. A request refused by
                        // the address cap uses no CUIT slot, while one refused by the CUIT cap has
                        // already used an address slot.
                        return Results.Json(
                            Fallo("Llegaron muchos pedidos seguidos: probá en un rato."),
                            statusCode: 429);
                    }

                    try
                    {
                        var resultado = await soporte.CrearAsync(pedido);

                        // The service's own result goes back unchanged: 200 when it reports
                        // success, 400 with its error otherwise.
                        return resultado.Success
                            ? Results.Ok(resultado)
                            : Results.BadRequest(resultado);
                    }
                    catch (Exception ex)
                    {
                        // El detalle al log; al cliente, un texto que no
                        // culpa a su máquina cuando el problema es del lado
                        // Brimetro.
                        MyLogger.logger.Error(
                            ex,
                            "[Soporte] No se pudo abrir el ticket que mandó {Alias} ({Cuit})",
                            pedido.Alias,
                            cuit);

                        return Results.Json(
                            Fallo("Brimetro no pudo abrir el ticket ahora. Probá de nuevo en un rato."),
                            statusCode: 500);
                    }
                })
            // El instalador no puede iniciar sesión: anónimo, como el resto
            // de la familia de soporte.
            .AllowAnonymous()
            .WithName("SoporteBrimetroCrearTicket")
            .WithTags("CRM - Soporte de Brimetro");
    }

    /// <summary>
    /// A sliding one-hour window: old timestamps are dropped, and a request is recorded only when
    /// it is allowed, so refusals never lengthen a block. With tope 12 and 12 requests in the last
    /// 50 minutes, the 13th is refused until the oldest one turns an hour old.
    /// </summary>
    private static bool Tomar(string clave, int tope)
    {
        Queue<DateTime> cola = Pedidos.GetOrAdd(clave, _ => new Queue<DateTime>());

        // The lock is per key, so different keys never wait on each other, while the trim, count
        // and enqueue for one key run as a single step.
        lock (cola)
        {
            DateTime desde = DateTime.UtcNow.AddHours(-1);

            while (cola.Count > 0 && cola.Peek() < desde)
            {
                cola.Dequeue();
            }

            if (cola.Count >= tope)
            {
                return false;
            }

            cola.Enqueue(DateTime.UtcNow);

            return true;
        }
    }

    private static SoporteSabioResultadoDTO Fallo(string mensaje) =>
        new()
        {
            Success = false,
            Error = new ErrorModelDTO { Detail = mensaje },
        };
}
