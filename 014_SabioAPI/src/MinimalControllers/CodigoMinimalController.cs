using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Comunes;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Codigo;
using RalbeTia.Sdk.Configuration;
using SabioAPI.RalbeTia.Codigo;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.MinimalControllers;

/// <summary>
/// La mano del investigador de código: pedidos desde la VM y el aviso de push del repo.
/// Todo con la clave de código (X-Sabio-Codigo) o la firma del secreto de GitHub. Tope de consultas por dirección por hora y un
/// techo de tiempo: cada pregunta corre el protocolo completo del agente y gasta tokens del motor de IA.
/// </summary>
public static class CodigoMinimalController
{
   private const int MaxPorHora = 60, MaxPregunta = 4000, MaxContexto = 8000, MaxCuerpoWebhook = 26214400;
   // Hasta cuatro preguntas a la vez, y la espera de lugar es acotada.
   private static readonly SemaphoreSlim EnCurso = new(4, 4);
   /// <summary>
   /// The wait for a slot is bounded at two minutes and each investigation is cut at nine, so one
   /// request can hold the endpoint for up to about eleven minutes.
   /// </summary>
   private static readonly TimeSpan EsperaPorLugar = TimeSpan.FromMinutes(2), Techo = TimeSpan.FromMinutes(9);
   /// <summary>
   /// Keyed by remote address as text. Entries are never removed, so an address keeps its queue
   /// after its timestamps expire.
   /// </summary>
   private static readonly ConcurrentDictionary<string, Queue<DateTime>> Pedidos = new(StringComparer.Ordinal);

   /// <summary>Registra las manos del investigador de código: la pregunta y el aviso de push del repo.</summary>
   public static void Map(WebApplication app)
   {
      app.MapPost("/codigo/investigar", async (HttpContext http, [Microsoft.AspNetCore.Mvc.FromBody] InvestigacionDeCodigoPedidoDTO pedido, IServiceProvider servicios, CancellationToken ct) =>
      {
         if (!CodigoCentral.ClaveValida(http.Request.Headers["X-Sabio-Codigo"].ToString())) return Results.Unauthorized();
         // If no source is registered, the endpoint answers 404 rather than failing inside the
         // investigator.
         if (servicios.GetService<ICodigoFuente>() is null) return Results.NotFound(Fallo("Esta API no tiene el código del producto."));
         if (string.IsNullOrWhiteSpace(pedido.Pregunta) || pedido.Pregunta.Length > MaxPregunta || (pedido.Contexto?.Length ?? 0) > MaxContexto)
            return Results.BadRequest(Fallo($"La pregunta va obligatoria, hasta {MaxPregunta} caracteres, y el contexto hasta {MaxContexto}."));
         // The hourly slot is counted before waiting for concurrency, so a request refused as busy
         // still uses up one of the sixty.
         if (!Tomar(http.Connection.RemoteIpAddress?.ToString() ?? "?")) return Results.Json(Fallo("Se llegó al tope de consultas al código por hora: probá en un rato."), statusCode: (int)HttpStatusCode.TooManyRequests);
         // Si no hay lugar libre en la espera acotada, la pregunta se va.
         if (!await EnCurso.WaitAsync(EsperaPorLugar, ct)) return Results.Json(Fallo("El investigador de código está ocupado: probá en un rato."), statusCode: (int)HttpStatusCode.TooManyRequests);
         try
         {
            using var corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source also cancels when the client disconnects, and the filter below
            // tells these two causes apart.
            corte.CancelAfter(Techo);
            var respuesta = await servicios.GetRequiredService<InvestigadorDeCodigo>().InvestigarAsync(pedido.Pregunta, pedido.Contexto, corte.Token);
            return Results.Ok(respuesta);
         }
         catch (OperationCanceledException) when (!ct.IsCancellationRequested)
         {
            // Reached only when the nine-minute cap fired and the client is still waiting.
            return Results.Json(Fallo("La investigación tardó demasiado y se cortó: probá con una pregunta más acotada."), statusCode: (int)HttpStatusCode.GatewayTimeout);
         }
         catch (Exception e) when (e is not OperationCanceledException)
         {
            MyLogger.logger.Error(e, "[Código] Falló una investigación pedida desde {Ip}", http.Connection.RemoteIpAddress);
            return Results.Json(Fallo("La investigación falló por un error de la central."), statusCode: (int)HttpStatusCode.InternalServerError);
         }
         finally
         {
            // Release runs only after WaitAsync returned true, so every slot taken is handed back
            // whatever the outcome.
            EnCurso.Release();
         }
      })
      .AllowAnonymous()
      .WithTags("Selrovik");
      app.MapPost("/codigo/webhook", async (HttpContext http, IServiceProvider servicios, IOptions<RalbeTiaOptions> opciones, CancellationToken ct) =>
      {
         var cfg = opciones.Value.CodigoFuente;
         if (servicios.GetService<CodigoFuenteDescarga>() is not { } descarga || string.IsNullOrWhiteSpace(cfg.SecretoWebhook)) return Results.NotFound();
         using var cuerpo = new MemoryStream();
         await http.Request.Body.CopyToAsync(cuerpo, ct);
         // The whole body is buffered before the size check, because the signature covers the
         // exact raw bytes.
         if (cuerpo.Length > MaxCuerpoWebhook || !CodigoCentral.FirmaDeGitHubValida(http.Request.Headers["X-Hub-Signature-256"].ToString(), cuerpo.ToArray(), cfg.SecretoWebhook.Trim()))
            return Results.Unauthorized();
         // Called for any correctly signed notice, before the event type is checked.
         descarga.WebhookRecibido();
         var evento = http.Request.Headers["X-GitHub-Event"].ToString();
         if (evento == "ping") return Results.Ok();
         if (evento != "push") return Results.NoContent();
         using var pedido = JsonDocument.Parse(cuerpo.ToArray());
         var rama = pedido.RootElement.TryGetProperty("ref", out var r) ? r.GetString() : null;
         // Only a push to the configured branch triggers a download. A missing "ref" gives null
         // and is ignored.
         if (!string.Equals(rama, "refs/heads/" + cfg.Rama, StringComparison.Ordinal)) return Results.NoContent();
         descarga.Avisar();
         return Results.Accepted();
      })
      .AllowAnonymous()
      .WithTags("Selrovik");
   }

   /// <summary>Permite otra pregunta de la dirección o avisa que tome aire (tope por hora).</summary>
   private static bool Tomar(string direccion)
   {
      var actual = Pedidos.GetOrAdd(direccion, _ => new Queue<DateTime>());
      // Locking per address keeps the purge, check and enqueue atomic for concurrent requests from
      // the same address.
      lock (actual)
      {
         // Sliding window: timestamps older than one hour are dropped first, so the sixtieth
         // request made within the hour is the last one allowed.
         var desde = DateTime.UtcNow.AddHours(-1);
         while (actual.Count > 0 && actual.Peek() < desde) actual.Dequeue();
         if (actual.Count >= MaxPorHora) return false;
         actual.Enqueue(DateTime.UtcNow);
         return true;
      }
   }

   private static InvestigacionDeCodigoRespuestaDTO Fallo(string motivo) => new() { Error = motivo };
}
