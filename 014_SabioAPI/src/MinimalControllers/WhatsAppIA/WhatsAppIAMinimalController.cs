using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Comunes;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Services.WhatsAppIA;
using QuataTia.DTOs.WhatsApp;
using QuataTia.DTOs.WhatsAppIA;

namespace SabioAPI.MinimalControllers.WhatsAppIA;

/// <summary>
/// WhatsApp con IA: el webhook por el que Zernio avisa de los mensajes de cada empresa
/// (<c>/webhooks/whatsapp-ia/{alias}</c>, la dirección que <see cref="WiaEquipo"/> le registra) y el
/// panel del equipo que da de alta y atiende las líneas de las empresas.
/// </summary>
public static class WhatsAppIAMinimalController
{
    private const string HeaderFirma = "X-Zernio-Signature";
    private const string HeaderEventoId = "X-Zernio-Event-Id";
    private const long MaxBytesDelEvento = 4 * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>El equipo de WhatsApp IA: los supervisores de la empresa propia (como el consumo de clientes).</summary>
    public static bool EsEquipo(ClaimsPrincipal usuario)
        => usuario.IsInRole("InternoRoot")
           && string.Equals(usuario.GetAlias()?.Trim(), "seldetia", StringComparison.OrdinalIgnoreCase);

    public static void Map(WebApplication app)
    {
        var services = app.Services;

        // Al webhook se entra sin JWT: lo protege la firma con el secreto de la empresa.
        app.MapPost("/webhooks/whatsapp-ia/{alias}", (HttpContext context, string alias) => RecibirAsync(context, services, alias))
            .AllowAnonymous()
            .WithName("WhatsAppIAWebhook")
            .WithTags("WhatsApp IA");

        var equipo = app.MapGroup("whatsapp-ia/equipo")
            .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
            .AddEndpointFilter(async (ctx, next) =>
                EsEquipo(ctx.HttpContext.User) ? await next(ctx) : Results.Forbid())
            .WithTags("WhatsApp IA");

        equipo.MapGet("empresas", async (WiaEquipo s, CancellationToken ct) => Results.Ok(await s.EmpresasAsync(ct)));

        equipo.MapGet("empresas/sin-funcion", (WiaEquipo s) => Results.Ok(s.EmpresasSinFuncion()));

        equipo.MapGet("numeros", async (string pais, string? area, WiaEquipo s, CancellationToken ct) =>
        {
            var (numeros, error) = await s.DisponiblesAsync(pais, area, ct);
            return error is null ? Results.Ok(numeros) : Results.BadRequest(new { mensaje = error });
        });

        equipo.MapPost("lineas", async ([FromBody] WiaNuevaLineaRequestDTO pedido, WiaEquipo s, CancellationToken ct) =>
            Results.Ok(await s.AltaAsync(pedido, ct)));

        equipo.MapDelete("lineas/{alias}/{lineaId}", async (string alias, string lineaId, WiaEquipo s, CancellationToken ct) =>
        {
            var error = await s.BajaAsync(alias, lineaId, ct);
            return error is null ? Results.Ok() : Results.BadRequest(new { mensaje = error });
        });

        equipo.MapPut("lineas/{alias}/{lineaId}/modo", async (string alias, string lineaId, [FromBody] WiaGuardarLineaDTO pedido, WiaEquipo s, CancellationToken ct) =>
            await s.ModoAsync(alias, lineaId, pedido.Modo, ct) ? Results.Ok() : Results.NotFound());

        equipo.MapGet("lineas/{alias}/{lineaId}/politica", (string alias, string lineaId, IWiaConfig config) =>
            Results.Ok(config.Politica(alias, lineaId)));

        // Un solo guardado para la vuelta de configuración: política + modo.
        equipo.MapPut("lineas/{alias}/{lineaId}", async (string alias, string lineaId, [FromBody] WiaGuardarLineaDTO pedido, IWiaConfig config, WiaEquipo s, CancellationToken ct) =>
        {
            if (!await s.ModoAsync(alias, lineaId, pedido.Modo, ct)) return Results.NotFound();
            await config.GuardarPoliticaAsync(alias, lineaId, pedido.Politica, ct);
            return Results.Ok();
        });

        equipo.MapPost("probar", async ([FromBody] WiaProbarRequestDTO pedido, WiaEquipo s, CancellationToken ct) =>
        {
            var respuesta = await s.ProbarAsync(pedido, ct);
            return respuesta is null ? Results.NotFound() : Results.Ok(respuesta);
        });

        equipo.MapGet("consumo", (WiaEquipo s) => Results.Ok(s.Consumo()));
    }

    private static async Task<IResult> RecibirAsync(HttpContext context, IServiceProvider appServices, string alias)
    {
        var limite = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (limite is { IsReadOnly: false }) limite.MaxRequestBodySize = MaxBytesDelEvento;

        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var cuerpo = buffer.ToArray();

        // Sin secreto guardado para la empresa, WiaFirma no valida nada: se rechaza.
        var secreto = appServices.GetRequiredService<IWiaConfig>().Leer(alias)?.WebhookSecret ?? string.Empty;
        if (!WiaFirma.Valida(cuerpo, context.Request.Headers[HeaderFirma].ToString(), secreto))
        {
            MyLogger.logger.Warning("[WhatsApp IA] Evento de {Alias} rechazado: la firma no coincide", alias);
            return Results.Unauthorized();
        }

        ZernioWebhookEventoDTO? evento;
        try
        {
            evento = JsonSerializer.Deserialize<ZernioWebhookEventoDTO>(cuerpo, Json);
        }
        catch (JsonException ex)
        {
            MyLogger.logger.Error(ex, "[WhatsApp IA] No se pudo interpretar el evento de {Alias}", alias);
            return Results.BadRequest();
        }
        if (evento?.Event == null) return Results.Ok();

        // Se guarda antes de contestar: si el proceso se cae, WiaPendientes lo retoma.
        var eventos = appServices.GetRequiredService<WiaEventos>();
        var id = context.Request.Headers[HeaderEventoId].ToString();
        if (string.IsNullOrWhiteSpace(id)) id = evento.Id ?? Convert.ToHexString(SHA256.HashData(cuerpo)).ToLowerInvariant();
        if (!eventos.Guardar(alias, id, cuerpo)) return Results.Ok(); // Zernio reintentó uno ya recibido

        // Zernio espera la respuesta enseguida: el turno corre aparte, con los servicios de la aplicación.
        _ = Task.Run(async () =>
        {
            try
            {
                if (await appServices.GetRequiredService<WiaInbox>().ProcesarAsync(alias, evento, CancellationToken.None))
                    eventos.MarcarProcesado(alias, id);
                else
                    eventos.MarcarFallido(alias, id);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "[WhatsApp IA] No se pudo procesar el evento {Id} de {Alias}", id, alias);
                eventos.MarcarFallido(alias, id);
            }
        });

        return Results.Ok();
    }
}
