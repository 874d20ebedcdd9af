using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using QuataTia.DTOs.Agenda;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Permissions;
using SabioAPI.Services.Diagnostics;

namespace SabioAPI.RalbeTia;

// partial: cómo llegan al chat una corrida (SSE, con LatidoSse) y el canal en vivo (líneas JSON
// con LatidoEnVivo, como los demás canales en vivo de la API), y el voto en contra en los LOGS
// (RalbeTiaMinimalController.Transmision.cs).
public static partial class RalbeTiaMinimalController
{
    private static readonly JsonSerializerOptions JsonEnVivo = new(JsonSerializerDefaults.Web);

    private static void AbrirLineas(HttpContext context)
    {
        context.Response.ContentType = "application/x-ndjson";
        context.Response.Headers.CacheControl = "no-cache, no-store";
        context.Response.Headers["X-Accel-Buffering"] = "no";
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
    }

    private static async Task EscribirLineaAsync<T>(HttpContext context, T mensaje, CancellationToken ct)
    {
        await context.Response.WriteAsync(JsonSerializer.Serialize(mensaje, JsonEnVivo) + "\n", ct);
        await context.Response.Body.FlushAsync(ct);
    }

    /// <summary>
    /// La corrida desde el evento <paramref name="desde"/>, en SSE: primero el aviso que abre la
    /// burbuja del turno (su runId, para reanudarla o cancelarla), después cada evento con su número
    /// (el desde para reanudar), y un latido si no pasa nada. El que escucha cuenta como oyente
    /// mientras está; si se va, la corrida sigue.
    /// </summary>
    private static async Task<IResult> TransmitirCorridaAsync(HttpContext context, RalbeTiaRun run, int desde = 0)
    {
        var ct = context.RequestAborted;
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.CacheControl = "no-cache, no-store";
        context.Response.Headers["X-Accel-Buffering"] = "no";
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        async Task EscribirAsync(string texto)
        {
            await context.Response.WriteAsync(texto, ct);
            await context.Response.Body.FlushAsync(ct);
        }

        run.EntraOyente();
        int indice = Math.Max(0, desde);
        var eventos = run.LeerDesdeAsync(indice, ct).GetAsyncEnumerator(ct);
        Task<bool> siguiente = Task.FromResult(false);
        try
        {
            await EscribirAsync($"data: {JsonSerializer.Serialize(new SelrovikEnVivoDTO { Tipo = SelrovikEnVivoDTO.Turno, RunId = run.RunId, SessionId = run.SessionId }, JsonEnVivo)}\n\n");
            siguiente = eventos.MoveNextAsync().AsTask();
            while (true)
            {
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var gana = await Task.WhenAny(siguiente, Task.Delay(LatidoSse, espera.Token));
                await espera.CancelAsync();
                if (!ReferenceEquals(gana, siguiente))
                {
                    await EscribirAsync(": latido\n\n");
                    continue;
                }
                if (!await siguiente) break;
                indice++;
                await EscribirAsync($"id: {indice}\ndata: {JsonSerializer.Serialize(eventos.Current, EventSerializerOptions)}\n\n");
                siguiente = eventos.MoveNextAsync().AsTask();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Se fue el que escuchaba: la corrida sigue y se puede reanudar.
        }
        finally
        {
            run.SaleOyente();
            // La lectura pendiente termina con el corte del pedido; recién ahí se suelta.
            try { await siguiente; } catch (OperationCanceledException) { }
            await eventos.DisposeAsync();
        }
        return Results.Empty;
    }

    /// <summary>El canal en vivo del que llama hasta que se va: lo que se le avisa, y un latido si no hay nada.</summary>
    private static async Task EnVivoAsync(HttpContext context, SelrovikEnVivo enVivo, AgentPrincipal principal, CancellationToken ct)
    {
        AbrirLineas(context);
        var (id, lector) = enVivo.Abrir(principal.Alias, principal.Usuario);
        try
        {
            // El latido de apertura confirma al panel que está en línea.
            await EscribirLineaAsync(context, new SelrovikEnVivoDTO { Tipo = SelrovikEnVivoDTO.Latido }, ct);
            // La lectura se arranca una vez y se reusa: una nueva por vuelta dejaría una pendiente que
            // se podría tragar un aviso.
            var leer = lector.ReadAsync(ct).AsTask();
            while (!ct.IsCancellationRequested)
            {
                using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var despertar = Task.Delay(LatidoEnVivo, espera.Token);
                var primero = await Task.WhenAny(leer, despertar);
                await espera.CancelAsync();
                if (ReferenceEquals(primero, despertar))
                {
                    await EscribirLineaAsync(context, new SelrovikEnVivoDTO { Tipo = SelrovikEnVivoDTO.Latido }, ct);
                    continue;
                }
                await EscribirLineaAsync(context, await leer, ct);
                leer = lector.ReadAsync(ct).AsTask();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Se fue el que escuchaba.
        }
        catch (System.Threading.Channels.ChannelClosedException)
        {
            // El canal se cerró de este lado.
        }
        finally
        {
            enVivo.Cerrar(id);
        }
    }

    /// <summary>
    /// Un 👎 queda en los LOGS (HAYEKVOTO) con su comentario y lo que se preguntó: en los del usuario
    /// interno si la sesión lo identifica, si no en los del sistema de la empresa.
    /// </summary>
    private static void AnotarVotoEnLogs(EventosEnLogs eventos, RalbeTiaRunStore runs, HttpContext context, AgentPrincipal principal, AgentFeedbackDTO voto)
    {
        var pregunta = runs.PorTurno(voto.TurnId)?.Pregunta?.Trim();
        var comentario = string.IsNullOrWhiteSpace(voto.Comentario) ? "sin comentario" : $"«{voto.Comentario.Trim()}»";
        var texto = $"Un 👎 a Selrovik de {principal.Usuario}: {comentario}."
            + (string.IsNullOrEmpty(pregunta) ? string.Empty : $" Preguntó: «{(pregunta.Length <= 500 ? pregunta : pregunta[..500] + "...")}».")
            + $" Turno {voto.TurnId}.";
        if (EventosEnLogs.Interno(context) is { } interno)
        {
            eventos.Anotar(interno.Alias, interno.Usuario, AutomatizacionOido.CasoSelrovikVoto, texto, "turno", null);
            return;
        }
        eventos.AnotarDelSistema(principal.Alias, AutomatizacionOido.CasoSelrovikVoto, texto, "turno", null);
    }
}
