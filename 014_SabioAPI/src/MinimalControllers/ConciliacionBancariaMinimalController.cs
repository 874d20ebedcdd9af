/*
 * Registers seven POST endpoints under /tesoreria/conciliacion, each limited to
 * Bearer-authenticated callers with the Interno role. Most of them hand the request to a service
 * and turn its Success flag into a 200 carrying the whole response, or a 400 carrying only its
 * Error. The AI analysis endpoint instead reads a multipart form and runs the analysis on a
 * background task. That task pushes progress objects into a channel through AvisoDirecto, while
 * the request drains the channel as newline-delimited JSON written with JsonNdjson. The
 * comprobante generation endpoint first passes a screen guard and then runs through an idempotency
 * service.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.RalbeTia;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Reportes;
using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.MinimalControllers
{
    /// <summary>
    /// Controlador Minimal API de Conciliación Bancaria. Requiere rol INTERNO;
    /// la ruta de análisis con IA (<c>/ia/analizar</c>) además exige el permiso de Selrovik mediante
    /// <see cref="RalbeTiaMinimalController.SoloConPermisoDeSelrovikAsync"/>.
    /// </summary>
    public static class ConciliacionBancariaMinimalController
    {
        /// <summary>
        /// Cuerpo del streaming NDJSON de <c>/ia/analizar</c>: cada línea es un
        /// <see cref="ConciliacionIAProgresoDTO"/> (avisos intermedios y, al final, el resultado),
        /// serializado en camelCase y terminado en salto de línea.
        /// </summary>
        private static readonly JsonSerializerOptions JsonNdjson = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Mapea los endpoints de conciliación bancaria sobre la <see cref="WebApplication"/> de
        /// Minimal API. La ruta de análisis con IA exige, además del rol Interno, el permiso de Selrovik.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // On success the client receives the full response object; on failure it receives only
            // the Error, so callers must handle two different body shapes.
            app.MapPost("/tesoreria/conciliacion/consultar", async (
                [FromBody] ConciliacionFiltrosDTO filtros,
                [FromServices] IConciliacionBancariaService service) =>
            {
                ConciliacionResponseDTO response = await service.ConsultarAsync(filtros);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

            app.MapPost("/tesoreria/conciliacion/imprimir", async (
                [FromBody] ConciliacionFiltrosDTO filtros,
                [FromQuery] string? formato,
                [FromServices] IImpresionTesoreriaService service) =>
            {
                // A missing formato query value becomes "pdf"; any other value is forwarded
                // unchanged and is left for the printing service to accept or reject.
                ReporteArchivoDTO response = await service.ImprimirConciliacionAsync(filtros, formato ?? "pdf");
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

            // Follows the same pattern as consultar: the body is deserialized into the request
            // DTO, and the service's Success flag decides between 200 and 400.
            app.MapPost("/tesoreria/conciliacion/totales", async (
                [FromBody] ConciliacionTotalesRequestDTO request,
                [FromServices] IConciliacionBancariaService service) =>
            {
                ConciliacionTotalesResponseDTO response = await service.CalcularTotalesAsync(request);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

            // Uses the same 200/400 mapping, with the request body passed to GrabarAsync as is.
            app.MapPost("/tesoreria/conciliacion/grabar", async (
                [FromBody] ConciliacionGrabarRequestDTO request,
                [FromServices] IConciliacionBancariaService service) =>
            {
                ConciliacionGrabarResponseDTO response = await service.GrabarAsync(request);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

            // The body is multipart form data rather than JSON, so antiforgery is disabled. The
            // Selrovik permission filter runs before this handler and can stop the request first.
            app.MapPost("/tesoreria/conciliacion/ia/analizar", async (
                HttpRequest request,
                [FromServices] IConciliacionIAService service) =>
            {
                var http = request.HttpContext;
                System.Threading.CancellationToken ct = http.RequestAborted;
                // Reading the form with RequestAborted means a client disconnect cancels the
                // upload read.
                IFormCollection form = await request.ReadFormAsync(ct);

                // Only the first uploaded file is used and any others are ignored. A missing or
                // zero-length file returns 400 before any response header is set, so an ordinary
                // JSON error is still possible at this point.
                Microsoft.AspNetCore.Http.IFormFile? archivo = form.Files.FirstOrDefault();
                if (archivo is null || archivo.Length == 0)
                {
                    return Results.BadRequest(new ErrorModelDTO
                    {
                        Detail = "Falta el archivo del extracto.",
                        StatusCode = StatusCodes.Status400BadRequest
                    });
                }

                // El extracto viaja como bytes: el análisis trabaja en memoria.
                byte[] bytes;
                // The whole file is copied into a byte array, so memory use per request grows with
                // the file size.
                await using (System.IO.Stream stream = archivo.OpenReadStream())
                using (System.IO.MemoryStream memoria = new System.IO.MemoryStream())
                {
                    await stream.CopyToAsync(memoria, ct);
                    bytes = memoria.ToArray();
                }

                // The parse result is ignored, so a missing, non-numeric or out-of-range value
                // such as "40000" leaves cuenta at 0, and 0 is what the service receives.
                short.TryParse(form["cuenta"],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out short cuenta);
                DateTime desdeTmp;
                // Only the exact yyyy-MM-dd form is accepted; a value with a time part or with
                // slashes becomes null instead of an error.
                DateTime? desde = DateTime.TryParseExact(form["desde"],
                    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out desdeTmp) ? desdeTmp : null;

                // Respuesta NDJSON sin buffer.
                http.Response.ContentType = "application/x-ndjson; charset=utf-8";
                // These headers must be set before the first write, because writing starts the
                // response. After that the status code can no longer change, even if the analysis
                // fails.
                http.Response.Headers.CacheControl = "no-cache";
                // This header asks nginx-style reverse proxies not to buffer, so each line reaches
                // the client as soon as it is flushed.
                http.Response.Headers["X-Accel-Buffering"] = "no";

                // El análisis corre en segundo plano: su progreso se vuelca en un canal y esta respuesta
                // va sacando cada renglón al cliente apenas se produce, para que la pantalla no quede congelada.
                System.Threading.Channels.Channel<ConciliacionIAProgresoDTO> renglones =
                    System.Threading.Channels.Channel.CreateUnbounded<ConciliacionIAProgresoDTO>();
                // The progress object writes synchronously on the analysis thread, so reports keep
                // their order. On an unbounded channel TryWrite succeeds until the writer is
                // completed.
                IProgress<ConciliacionIAProgresoDTO> avisos =
                    new AvisoDirecto(p => renglones.Writer.TryWrite(p));

                System.Threading.Tasks.Task analisis = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        // The five nulls are positional arguments of AnalizarAsync. The options
                        // carry the true flag, the optional start date and the progress sink.
                        ConciliacionIAPreviewResponseDTO resultado =
                            await service.AnalizarAsync(bytes, archivo.FileName, cuenta, null, null,
                                null, null, null, ct, new ConciliacionIAOpciones(
                                    true,
                                    desde,
                                    avisos));
                        // The result travels as one last line with Paso "Listo", after every
                        // progress line written by the same analysis.
                        renglones.Writer.TryWrite(new ConciliacionIAProgresoDTO
                        {
                            Paso = "Listo",
                            Resultado = resultado
                        });
                    }
                    finally
                    {
                        // Completing the writer in finally, even when the analysis throws, is what
                        // lets the ReadAllAsync loop below end instead of waiting forever.
                        renglones.Writer.TryComplete();
                    }
                }, ct);

                // Each item is serialized on its own line, and the flush after each write pushes
                // it to the client immediately rather than at the end.
                await foreach (ConciliacionIAProgresoDTO renglon in renglones.Reader.ReadAllAsync(ct))
                {
                    await http.Response.WriteAsync(
                        JsonSerializer.Serialize(renglon, JsonNdjson) + "\n", ct);
                    await http.Response.Body.FlushAsync(ct);
                }
                // Awaiting only after the channel has drained rethrows any analysis exception
                // here, once the lines already produced have been sent.
                await analisis;

                // The body has already been written directly, so the handler returns a result that
                // writes nothing more.
                return Microsoft.AspNetCore.Http.Results.Empty;
            }).DisableAntiforgery()
              .RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"))
              .AddEndpointFilter(RalbeTiaMinimalController.SoloConPermisoDeSelrovikAsync);

            app.MapPost("/tesoreria/conciliacion/ia/generar-comprobante", async (
                [FromBody] ConciliacionIAGenerarComprobanteRequestDTO request,
                [FromServices] IConciliacionIAService service,
                [FromServices] IComprobantesPantallaGuard guard,
                [FromServices] IGrabacionIdempotenteService idempotencia,
                HttpContext context) =>
            {
                // The guard checks the comprobante code against the CobPag screen; a non-null
                // string is a denial message, which is returned as a 400.
                string? denegado = await guard.ValidarGrabacionAsync(
                    PantallaComprobante.CobPag, request?.CodigoComprobante);
                if (denegado is not null)
                {
                    return Results.BadRequest(new ErrorModelDTO
                    {
                        Detail = denegado,
                        StatusCode = StatusCodes.Status400BadRequest
                    });
                }

                // La generación se ejecuta una sola vez por clave de idempotencia; si ya hay un intento
                // en curso con la misma clave se responde 409.
                QuataTia.DTOs.Tesoreria.ConciliacionIAGenerarComprobanteResponseDTO response = await idempotencia.EjecutarAsync(
                    request.IdempotencyKey,
                    () => service.GenerarComprobanteAsync(request, context.RequestAborted),
                    r => r.Success,
                    () => new QuataTia.DTOs.Tesoreria.ConciliacionIAGenerarComprobanteResponseDTO
                    {
                        Success = false,
                        Error = new QuataTia.DTOs.DTOModels.ErrorModelDTO
                        {
                            Detail = "Este comprobante ya se está generando. Esperá unos segundos.",
                            StatusCode = StatusCodes.Status409Conflict
                        }
                    });
                // When a generation with the same key is already running, the fallback response
                // has Success false. The HTTP status is therefore 400 here as well, and 409
                // appears only in the StatusCode inside the Error body.
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));

            app.MapPost("/tesoreria/conciliacion/ia/cargar-faltantes", async (
                [FromBody] ConciliacionIACargarFaltantesRequestDTO request,
                [FromServices] IConciliacionIAService service,
                HttpContext context) =>
            {
                // Passing RequestAborted lets a client disconnect reach the service as a
                // cancellation.
                ConciliacionIACargarFaltantesResponseDTO response =
                    await service.CargarFaltantesAsync(request, context.RequestAborted);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            }).RequireAuthorization(p => p.AddAuthenticationSchemes("Bearer").RequireRole("Interno"));
        }

        /// <summary>Receptor del progreso que escribe cada aviso en el canal del streaming NDJSON.</summary>
        private sealed class AvisoDirecto : IProgress<ConciliacionIAProgresoDTO>
        {
            private readonly Action<ConciliacionIAProgresoDTO> avisar;
            public AvisoDirecto(Action<ConciliacionIAProgresoDTO> avisar) => this.avisar = avisar;
            /// <summary>
            /// Report calls the delegate directly on the reporting thread, with no synchronization
            /// context and no queuing, unlike Progress&lt;T&gt;, which posts its callbacks.
            /// </summary>
            public void Report(ConciliacionIAProgresoDTO value) => avisar(value);
        }
    }
}
