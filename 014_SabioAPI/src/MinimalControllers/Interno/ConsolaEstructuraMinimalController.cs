/*
 * Exposes two POST endpoints under consola/estructura that stream the events of
 * IEstructuraDbService to the client as newline-delimited JSON. Both endpoints sit behind the
 * group's per-company "ConsolaSql" filter and require the InternoRoot role. Each handler sets the
 * content type, walks the service's async event stream and passes every event to
 * EscribirLineaAsync, which serializes it, adds a newline and flushes it at once. If the client
 * cancels, the stream just stops; any other exception is logged and becomes one last error event
 * on the same stream.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.Consola.Estructura;

namespace SabioAPI.MinimalControllers.Interno;

public static class ConsolaEstructuraMinimalController
{
    // POST /consola/estructura/analizar → stream NDJSON con el avance del análisis.
    // POST /consola/estructura/aplicar  → stream NDJSON con las sentencias que se van corriendo.
    //
    // Ambos endpoints devuelven NDJSON chunked: una línea JSON por evento, terminada en "\n".
    // Esto permite mostrar el avance en vivo en el cliente y además captura el error
    // si una sentencia falla a mitad de camino. Toda la lógica vive en EstructuraDbService.

    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public static void Map(WebApplication app)
    {
        // The filter is added to the group, so it runs before both handlers mapped on grupo below.
        RouteGroupBuilder grupo = app.MapGroup("consola/estructura")
            .AddEndpointFilter(FuncionesEmpresaHelper.Filtro("ConsolaSql", "La Consola SQL no está habilitada para esta empresa. Pedile al administrador que la prenda para la empresa en la configuración de la API (Empresas → Funciones → Consola SQL)."));

        grupo.MapPost("analizar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
        async (HttpContext http, [FromBody] EstructuraAnalisisRequestDTO body, [FromServices] IEstructuraDbService svc, CancellationToken ct) =>
        {
            // Set before the first write, because headers go out with the first flushed chunk and
            // can't change after that.
            http.Response.ContentType = "application/x-ndjson";
            try
            {
                await foreach (EstructuraEventoDTO evento in svc.AnalizarAsync(body.Alias, ct).WithCancellation(ct))
                    await EscribirLineaAsync(http, evento, ct);
            }
            catch (OperationCanceledException) { /* el cliente cerró la conexión */ }
            catch (Exception ex)
            {
                // Earlier lines may already be flushed, so the HTTP status can't report this
                // failure; the client learns of it from this final Error event.
                Comunes.MyLogger.logger.Error(ex, "consola/estructura/analizar");
                await EscribirLineaAsync(http, new EstructuraEventoDTO
                {
                    Hora = DateTime.Now.ToString("HH:mm:ss"),
                    Tipo = EstructuraEventoTipo.Error,
                    Nivel = EstructuraNivel.Error,
                    Mensaje = "Error inesperado durante el análisis."
                }, ct);
            }
        }).WithTags("ConsolaEstructura");

        grupo.MapPost("aplicar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "InternoRoot")]
        async (HttpContext http, [FromBody] EstructuraAplicarRequestDTO body, [FromServices] IEstructuraDbService svc, CancellationToken ct) =>
        {
            http.Response.ContentType = "application/x-ndjson";
            try
            {
                await foreach (EstructuraAplicarEventoDTO evento in svc.AplicarAsync(body, ct).WithCancellation(ct))
                    await EscribirLineaAsync(http, evento, ct);
            }
            catch (OperationCanceledException) { /* el cliente cerró la conexión */ }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "consola/estructura/aplicar");
                // Fin = true with Ok = false tells the client the apply stream ended in failure,
                // after any statement events already sent.
                await EscribirLineaAsync(http, new EstructuraAplicarEventoDTO
                {
                    Hora = DateTime.Now.ToString("HH:mm:ss"),
                    Fin = true,
                    Ok = false,
                    Error = "Error inesperado durante la aplicación."
                }, ct);
            }
        }).WithTags("ConsolaEstructura");
    }

    private static async Task EscribirLineaAsync<T>(HttpContext http, T evento, CancellationToken ct)
    {
        // Without indentation the serialized JSON has no raw newlines, so the appended "\n" keeps
        // each event on exactly one line.
        string linea = JsonSerializer.Serialize(evento, JsonOpts) + "\n";
        await http.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(linea), ct).ConfigureAwait(false);
        // Flushing after every line sends each event as its own chunk right away instead of
        // waiting in the response buffer.
        await http.Response.Body.FlushAsync(ct).ConfigureAwait(false);
    }
}
