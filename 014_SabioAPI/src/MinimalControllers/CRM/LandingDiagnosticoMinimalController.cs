/*
 * Backs the anonymous POST endpoints under "landing" that a public web page uses to send a
 * diagnosis, chat in an interview, close that interview into a ticket and request a demo. A group
 * filter rejects any request whose Origin header is not allowed before a handler runs, and the
 * group caps the request body size. Each handler checks that its service is available and spends a
 * slot from an in-memory hourly limiter keyed by a prefix plus the client IP. It then hands the
 * DTO to the service, answering 200 on success or an error status taken from the result. All
 * endpoints share one static limiter dictionary.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using SabioAPI.Services.CRM;
using QuataTia.DTOs.CRM;
using System.Collections.Concurrent;
using Comunes;

namespace SabioAPI.MinimalControllers.CRM;

public static class LandingDiagnosticoMinimalController
{
    /// <summary>
    /// Three endpoints count against the same "diag:" key, so this cap of six per hour is shared by
    /// diagnoses, interview closings and demo requests from one address.
    /// </summary>
    private const int MaxPorHoraDireccion = 6;
    private const int MaxEntrevistasPorHora = 6;
    private const int MaxMensajesPorHora = 60;
    /// <summary>
    /// 16384 bytes, or 16 KiB, enforced through RequestSizeLimitAttribute on every endpoint of the
    /// group.
    /// </summary>
    private const long MaxCuerpo = 16384L;

    public static void Map(WebApplication app)
    {
        var grupo = app.MapGroup("landing")
           .WithTags("CRM - Landing")
            .WithMetadata(new RequestSizeLimitAttribute(MaxCuerpo))
           .AllowAnonymous()
           .AddEndpointFilter(async (ctx, next) =>
             OrigenPermitido(ctx.HttpContext.Request.Headers.Origin.ToString())
                 ? await next(ctx)
                 : Results.Json(Fallo("Origen no permitido."), statusCode: 403));

        grupo.MapPost("/diagnostico", async (
                HttpContext http,
                [FromBody] LandingDiagnosticoDTO diagnostico,
                [FromServices] LandingDiagnosticoService servicio) =>
        {
            if (!servicio.TieneElCrm)
            {
                return Results.NotFound(Fallo("Este servidor no tiene el CRM de Sabio."));
            }

            if (!Tomar("diag:" + IpCliente(http), MaxPorHoraDireccion))
            {
                return Results.Json(Fallo(
                    "Llegaron muchos diagnósticos seguidos: probá en un rato o escribinos por WhatsApp."),
                    statusCode: 429);
            }

            try
            {
                var resultado = await servicio.CrearAsync(diagnostico);
                // A result with Success false becomes 400 with the result as body, unlike the
                // other endpoints, which map the status through Codigo.
                return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "[Landing] No se pudo abrir el ticket del diagnóstico de {Empresa}",
                    diagnostico.Empresa);
                return Results.Json(
                    Fallo("No pudimos guardarlo ahora. Escribinos por WhatsApp."),
                    statusCode: 500);
            }
        })
   .WithName("LandingDiagnosticoCrear");


        grupo.MapPost("/entrevista", async (
            HttpContext http,
            [FromBody] LandingEntrevistaMensajeDTO mensaje,
            [FromServices] LandingEntrevistaService entrevista,
            CancellationToken ct) =>
        {
            // Sin motor de IA no hay entrevista: la página pasa al diagnóstico.
            if (!entrevista.Disponible)
            {
                return Results.Json(
                    Fallo("Selrovik no está disponible ahora: completá el diagnóstico y te contactamos."),
                    statusCode: 503);
            }

            var ip = IpCliente(http);
            // Only a message without a session, which is a new conversation, spends a "charla:"
            // slot, and the || short-circuits so no "msg:" slot is spent when that fails. If the
            // "charla:" slot succeeds but the "msg:" check fails, the conversation slot stays
            // consumed.
            if ((string.IsNullOrWhiteSpace(mensaje.Sesion) && !Tomar("charla:" + ip, MaxEntrevistasPorHora))
                || !Tomar("msg:" + ip, MaxMensajesPorHora))
            {
                return Results.Json(
                    Fallo("Llegaron muchos mensajes seguidos: probá en un rato o completá el diagnóstico."),
                    statusCode: 429);
            }

            var respuesta = await entrevista.ResponderAsync(mensaje, ct);
            return respuesta.Success
                ? Results.Ok(respuesta)
                : Results.Json(respuesta, statusCode: Codigo(respuesta.Error));
        })
        .WithName("LandingEntrevistaMensaje");

        grupo.MapPost("/entrevista/cerrar", async (
            HttpContext http,
            [FromBody] LandingEntrevistaCerrarDTO datos,
            [FromServices] LandingEntrevistaService entrevista,
            CancellationToken ct) =>
        {
            if (!Tomar("diag:" + IpCliente(http), MaxPorHoraDireccion))
            {
                return Results.Json(Fallo(
                    "Llegaron muchos pedidos seguidos: probá en un rato o escribinos por WhatsApp."),
                    statusCode: 429);
            }

            try
            {
                var resultado = await entrevista.CerrarAsync(datos, ct);
                return resultado.Success
                    ? Results.Ok(resultado)
                    : Results.Json(resultado, statusCode: Codigo(resultado.Error));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "[Landing] No se pudo abrir el ticket de la entrevista de {Empresa}",
                    datos.Empresa);
                return Results.Json(
                    Fallo("No pudimos guardarlo ahora. Escribinos por WhatsApp."),
                    statusCode: 500);
            }
        })
        .WithName("LandingEntrevistaCerrar");

        grupo.MapPost("/demo", async (
            HttpContext http,
            [FromBody] LandingDemoPedidoDTO pedido,
            [FromServices] LandingEntrevistaService entrevista,
            CancellationToken ct) =>
        {
            if (!entrevista.TieneElCrm)
            {
                return Results.NotFound(Fallo("Este servidor no tiene el CRM de Sabio."));
            }

            if (!Tomar("diag:" + IpCliente(http), MaxPorHoraDireccion))
            {
                return Results.Json(Fallo(
                    "Llegaron muchos pedidos seguidos: probá en un rato o escribinos por WhatsApp."),
                    statusCode: 429);
            }

            try
            {
                var resultado = await entrevista.PedirDemoAsync(pedido, ct);
                return resultado.Success
                    ? Results.Ok(resultado)
                    : Results.Json(resultado, statusCode: Codigo(resultado.Error));
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex,
                    "[Landing] No se pudo abrir el ticket del pedido de demo de {Empresa}",
                    pedido.Empresa);
                return Results.Json(
                    Fallo("No pudimos guardarlo ahora. Escribinos por WhatsApp."),
                    statusCode: 500);
            }
        })
        .WithName("LandingDemoPedir");
    }

    /// <summary>Origen permitido: el sitio en producción y cualquier localhost en desarrollo.</summary>
    internal static bool OrigenPermitido(string origen)
    {
        if (Origenes.Contains(origen, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        return Uri.TryCreate(origen, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && uri.Host is "localhost" or "127.0.0.1";
    }

    /// <summary>IP real del cliente, considerando que la API puede estar detrás de un proxy o balanceador de carga.</summary>
    internal static string IpCliente(HttpContext http)
    {
        var ip = http.Connection.RemoteIpAddress;

        // When X-Original-For is present, X-Forwarded-For is ignored and the socket address is
        // used.
        if (http.Request.Headers.ContainsKey("X-Original-For"))
        {
            return Texto(ip);
        }

        var reenviada = http.Request.Headers["X-Forwarded-For"].ToString()
               .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // The last X-Forwarded-For entry is taken, so for two entries the second wins. If that
        // entry does not parse as an IP, the connection address is used.
        return reenviada.Length > 0 && System.Net.IPAddress.TryParse(reenviada[^1], out var real)
                    ? Texto(real)
                    : Texto(ip);
    }

    /// <summary>
    /// IPv4-mapped IPv6 addresses are reduced to IPv4 so one client always gets the same limiter
    /// key. Clients with no address all share the "?" bucket.
    /// </summary>
    private static string Texto(System.Net.IPAddress? ip) =>
     (ip?.IsIPv4MappedToIPv6 == true ? ip.MapToIPv4() : ip)?.ToString() ?? "?";

    /// <summary>
    /// Ventana deslizante por hora, en memoria. Hay una sola API, así que no hace falta compartir el estado.
    /// Se purga acá mismo: no es trabajo para un Timer/Job.
    /// </summary>
    internal static bool Tomar(string clave, int tope)
    {
        // Una charla abandonada no se vacía sola: cada tanto, se barren las direcciones con la ventana vencida.
        if (Pedidos.Count > 20000)
        {
            // Enumerating a ConcurrentDictionary while removing entries does not throw. The sweep
            // runs only once there are more than 20000 keys.
            foreach (var (direccion, instantes) in Pedidos)
            {
                // Locking the queue keeps a concurrent Tomar on the same key from changing it
                // during the check.
                lock (instantes)
                {
                    // The queue is removed when it is empty or its oldest timestamp is more than
                    // an hour old.
                    if (instantes.Count == 0 || instantes.Peek() < DateTime.UtcNow.AddHours(-1))
                    {
                        Pedidos.TryRemove(direccion, out _);
                    }
                }
            }
        }

        // Keys are prefix plus IP, for example "msg:" with the address, so each prefix counts
        // separately.
        var envios = Pedidos.GetOrAdd(clave, _ => new Queue<DateTime>());

        lock (envios)
        {
            var hace = DateTime.UtcNow.AddHours(-1);
            // Timestamps are enqueued in increasing order, so expired entries are always at the
            // front and the loop can stop at the first recent one.
            while (envios.Count > 0 && envios.Peek() < hace)
            {
                envios.Dequeue();
            }

            // With tope 6 and five recent entries, the call passes and records a sixth, and the
            // next call is refused. Refused calls are never recorded, so a blocked client gets a
            // slot back as soon as its oldest entry passes the hour.
            if (envios.Count >= tope)
            {
                return false;
            }

            envios.Enqueue(DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>
    /// A 4xx or 5xx StatusCode is kept as is. A null error, or a code such as 200 or 0, becomes
    /// 400.
    /// </summary>
    private static int Codigo(QuataTia.DTOs.DTOModels.ErrorModelDTO? error)
     => error?.StatusCode is >= 400 and < 600 ? error!.StatusCode : 400;

    /// <summary>
    /// The diagnosis result DTO serves as the error body for every endpoint's local rejections,
    /// with the message in Error.Detail.
    /// </summary>
    private static LandingDiagnosticoResultadoDTO Fallo(string mensaje) =>
        new() { Success = false, Error = new() { Detail = mensaje } };

    /// <summary>
    /// Matched case-insensitively against the whole Origin value, with no trailing slash, so the
    /// scheme and any port must match exactly.
    /// </summary>
    private static readonly string[] Origenes = ["https://landing.example", "https://www.landing.example"];

    /// <summary>
    /// Lives for the whole process and is shared by every endpoint. Ordinal comparison keeps the
    /// keys exact byte-wise strings.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Queue<DateTime>> Pedidos = new(StringComparer.Ordinal);
}
