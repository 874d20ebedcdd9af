/*
 * Registers the import-related HTTP endpoints. These cover import definitions, XML export and
 * import, file previews and bulk runs, chunked uploads, and price versions, and every route
 * requires a Bearer token with the "Interno" role. Most handlers first call a permission helper
 * that returns null when the caller may proceed, or an IResult that is returned unchanged. Results
 * from services are sent as 200 on success, or as JSON with the error's status code otherwise. The
 * two streaming routes write progress as newline-delimited JSON through EnVivoAsync, finishing
 * with a "fin" event that carries the full result.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Importaciones;
using System.Text.Json;

namespace SabioAPI.MinimalControllers;

public static class ImportacionesMinimalController {
    /// <summary>
    /// Authentication scheme and role shared by the Authorize attribute on every route below, so
    /// changing either value changes access to all of them.
    /// </summary>
    private const string Auth = "Bearer";
    private const string Rol = "Interno";

    /// <summary>
    /// Web defaults give camelCase property names. These options are used only for the NDJSON
    /// progress events written by EnVivoAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonEventos = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Called once while building the app. Upload routes are registered through MapSubidas before
    /// the rest.
    /// </summary>
    public static void Map(WebApplication app)
    {
        MapSubidas(app);

        // filtro is an optional query-string value and is null when absent.
        app.MapGet("/importaciones", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (string? filtro, [FromServices] IImportacionesAsistService svc) => {
                var r = await svc.ListarAsync(filtro);
                return Results.Ok(r);
            });
        app.MapGet("/importaciones/lookups", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromServices] IImportacionesAsistService svc) => {
                var r = await svc.ObtenerLookupsAsync();
                return Results.Ok(r);
            });
        app.MapGet("/importaciones/var-temp", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int tipo, [FromServices] IImportacionesEjecucionService svc) => {
                var r = await svc.ListarVarTempAsync(tipo);
                return Results.Ok(r);
            });
        // The int constraint keeps literal segments such as "lookups" or "precios" from binding
        // here. A null configuration from the service becomes 404.
        app.MapGet("/importaciones/{numero:int}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IImportacionesAsistService svc) => {
                var r = await svc.ObtenerConfigAsync(numero);
                return r is not null ? Results.Ok(r) : Results.NotFound();
            });
        // Creating or updating a definition requires the administration check as well as the role.
        // A non-null result from the check is a refusal that is returned as is.
        app.MapPost("/importaciones", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromBody] ImportacionGrabarRequestDTO body, [FromServices] IImportacionesAsistService svc, [FromServices] ISistemaConfigService config, HttpContext http) => {
                var exigir = await ExigirAdministrarAsync(http, config);
                if (exigir is not null) return exigir;
                var r = await svc.GrabarAsync(body);
                // A failed result keeps its own status code when it has an Error. It falls back to
                // 400 when Error is null.
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        app.MapDelete("/importaciones/{numero:int}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IImportacionesAsistService svc, [FromServices] ISistemaConfigService config, HttpContext http) => {
                var exigir = await ExigirAdministrarAsync(http, config);
                if (exigir is not null) return exigir;
                var r = await svc.EliminarAsync(numero);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        // Guarded only by the role, with no administration or per-import check.
        app.MapGet("/importaciones/archivos/{numArchivo:int}/columnas", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numArchivo, [FromServices] IImportacionesAsistService svc) => {
                var r = await svc.ObtenerColumnasArchivoAsync(numArchivo);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        app.MapPut("/importaciones/archivos", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromBody] ImportacionArchivosGrabarRequestDTO body, [FromServices] IImportacionesAsistService svc, [FromServices] ISistemaConfigService config, HttpContext http) => {
                var exigir = await ExigirAdministrarAsync(http, config);
                if (exigir is not null) return exigir;
                var r = await svc.GrabarArchivosAsync(body);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        // The download file name embeds the number, so numero 7 yields importacion_7.xml.
        app.MapGet("/importaciones/{numero:int}/exportar-xml", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IImportacionesAsistService svc) => {
                var contenido = await svc.ExportarXmlAsync(numero);
                return Results.File(contenido, "application/xml", $"importacion_{numero}.xml");
            });
        // reemplazar comes from the query string. The raw request body is handed to the service as
        // a stream rather than being bound to a DTO.
        app.MapPost("/importaciones/importar-xml", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (bool reemplazar, HttpRequest http, [FromServices] IImportacionesAsistService svc, [FromServices] ISistemaConfigService config) => {
                var exigir = await ExigirAdministrarAsync(http.HttpContext, config);
                if (exigir is not null) return exigir;
                var r = await svc.ImportarXmlAsync(http.Body, reemplazar);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        // The execute check is per import, so it receives the import number and the database
        // factory.
        app.MapGet("/importaciones/{numero:int}/campos-a-definir", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory, HttpContext http) => {
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http, config, dbFactory, numero);
                if (exigir is not null) return exigir;
                var r = await svc.ObtenerCamposADefinirAsync(numero);
                return Results.Ok(r);
            });
        // archivo, valoresJson and filtro bind from the multipart form, while numArchivo and
        // cantFilas come from the query. Antiforgery is disabled because form binding would
        // otherwise require an antiforgery token.
        app.MapPost("/importaciones/{numero:int}/previsualizar", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, int numArchivo, IFormFile archivo, int? cantFilas, [FromForm] string valoresJson, [FromForm] string filtro, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory, HttpContext http) => {
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http, config, dbFactory, numero);
                if (exigir is not null) return exigir;
                // Blank valoresJson is accepted as no requested values. Only malformed JSON is
                // rejected.
                if (!TryLeerPedidos(valoresJson, out var pedidos))
                    return Results.BadRequest(new { error = "Los valores pedidos no tienen un formato válido." });
                // The upload stream stays open until the handler returns, which is after the
                // service has finished with it.
                await using var stream = archivo.OpenReadStream();
                // When cantFilas is omitted, 20 preview rows are requested.
                var r = await svc.PrevisualizarAsync(numero, numArchivo, stream, archivo.FileName, cantFilas ?? 20, pedidos, filtro);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            })
            .DisableAntiforgery();
        // Reads the multipart form by hand, so every field is optional at binding time and is
        // validated below.
        app.MapPost("/importaciones/{numero:int}/ejecutar-masivo", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, HttpRequest http, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory) => {
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http.HttpContext, config, dbFactory, numero);
                if (exigir is not null) return exigir;
                var form = await http.ReadFormAsync();
                // Only the first uploaded file is used, and any others are ignored.
                var archivo = form.Files.FirstOrDefault();
                if (archivo is null)
                    return Results.BadRequest(new { error = "Archivo requerido." });
                Dictionary<string, string> parametros = null;
                // A missing form field casts to null, so parametros stays null when parametrosJson
                // is absent or blank.
                if (!string.IsNullOrWhiteSpace((string)form["parametrosJson"]))
                {
                    try
                    {
                        // The values must be JSON strings. An object such as {"a":1} throws
                        // JsonException and yields 400, and the literal null leaves parametros
                        // null.
                        parametros = JsonSerializer.Deserialize<Dictionary<string, string>>((string)form["parametrosJson"]);
                    }
                    catch (JsonException)
                    {
                        return Results.BadRequest(new { error = "Los parámetros no tienen un formato válido." });
                    }
                }
                // varTemp is null when the field is missing or not an integer.
                int? varTemp = int.TryParse((string)form["varTemp"], out var vt) ? vt : null;
                if (!TryLeerPedidos((string)form["valoresJson"], out var pedidos))
                    return Results.BadRequest(new { error = "Los valores pedidos no tienen un formato válido." });
                // TryParse leaves numArchivo at 0 when the field is absent or invalid, so 0 is
                // what the service receives.
                int.TryParse((string)form["numArchivo"], out var numArchivo);
                // An absent field produces an empty string rather than null.
                var filtro = form["filtro"].ToString();
                await using var stream = archivo.OpenReadStream();
                var r = await svc.EjecutarMasivoAsync(numero, stream, archivo.FileName, parametros, varTemp, pedidos, numArchivo, filtro);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            })
            .DisableAntiforgery();
        // All price-version routes require the VERPRECIOS permission. ct is the request-abort
        // token passed through to the service.
        app.MapGet("/importaciones/precios", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromServices] IMovPreciosService svc, [FromServices] ISistemaConfigService config, HttpContext http, CancellationToken ct) => {
                var exigir = await ExigirVersionesAsync(http, config);
                if (exigir is not null) return exigir;
                var r = await svc.ListarAsync(ct);
                return Results.Ok(r);
            });
        app.MapGet("/importaciones/precios/{numero:int}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IMovPreciosService svc, [FromServices] ISistemaConfigService config, HttpContext http, CancellationToken ct) => {
                var exigir = await ExigirVersionesAsync(http, config);
                if (exigir is not null) return exigir;
                var r = await svc.ObtenerAsync(numero, ct);
                return r is not null ? Results.Ok(r) : Results.NotFound();
            });
        app.MapGet("/importaciones/precios/archivos/{numero:int}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IMovPreciosService svc, [FromServices] ISistemaConfigService config, HttpContext http, CancellationToken ct) => {
                var exigir = await ExigirVersionesAsync(http, config);
                if (exigir is not null) return exigir;
                // A null download becomes 404. Otherwise content, type and name come from the
                // service.
                var descarga = await svc.DescargarAsync(numero, ct);
                return descarga is null
                    ? Results.NotFound()
                    : Results.File(descarga.Contenido, descarga.ContentType, descarga.Nombre);
            });
        // Reverting needs two permissions. Viewing is checked first, so a caller lacking both gets
        // the viewing refusal.
        app.MapPost("/importaciones/precios/{numero:int}/revertir", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromServices] IMovPreciosService svc, [FromServices] ISistemaConfigService config, HttpContext http, CancellationToken ct) => {
                var exigir = await ExigirVersionesAsync(http, config);
                if (exigir is not null) return exigir;
                var exigirCambio = await ImportacionesPermisos.ExigirAsync(http, config, "ACTUARAPID", "cambiar precios");
                if (exigirCambio is not null) return exigirCambio;
                var r = await svc.RevertirAsync(numero, ct);
                // This result reports success through Ok and Mensaje instead of Success and Error,
                // so failures are always 400.
                return r.Ok
                    ? Results.Ok(r)
                    : Results.BadRequest(new { error = r.Mensaje });
            });
    }

    /// <summary>
    /// Registers the chunked-upload routes: start an upload, send indexed parts, delete it, preview
    /// from it, and run or test with streamed progress.
    /// </summary>
    static void MapSubidas(WebApplication app)
    {
        app.MapPost("/importaciones/subidas", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromBody] ImportacionSubidaRequestDTO body, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory, HttpContext http) => {
                // The execute check uses the import number from the request body, so the body is
                // bound before permission is checked.
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http, config, dbFactory, body.Numero);
                if (exigir is not null) return exigir;
                // Only InvalidOperationException is turned into a 400 with its message. Any other
                // exception propagates.
                try
                {
                    return Results.Ok(svc.IniciarSubida(body));
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            });
        // Guarded only by the role. The body is streamed straight to the service with the
        // request-abort token, so a dropped client cancels the write.
        app.MapPut("/importaciones/subidas/{id}/partes/{indice:int}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (string id, int indice, HttpRequest request, [FromServices] IImportacionesEjecucionService svc) => {
                try
                {
                    await svc.GuardarParteAsync(id, indice, request.Body, request.HttpContext.RequestAborted);
                    return Results.NoContent();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .DisableAntiforgery();
        app.MapDelete("/importaciones/subidas/{id}", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                (string id, [FromServices] IImportacionesEjecucionService svc) => {
                try
                {
                    svc.BorrarSubida(id);
                    return Results.NoContent();
                }
                catch (InvalidOperationException ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            });
        // Previews from a finished upload instead of a posted file.
        app.MapPost("/importaciones/{numero:int}/subidas/previsualizar", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromBody] ImportacionSubidaEjecutarRequestDTO body, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory, HttpContext http) => {
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http, config, dbFactory, numero);
                if (exigir is not null) return exigir;
                var r = await svc.PrevisualizarSubidaAsync(numero, body);
                return r.Success
                    ? Results.Ok(r)
                    : Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
            });
        // The handler returns a bare Task, so a refusal must be written to the response
        // explicitly. Returning right after that keeps the progress stream from starting.
        app.MapPost("/importaciones/{numero:int}/ejecutar-masivo/stream", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async (int numero, [FromBody] ImportacionSubidaEjecutarRequestDTO body, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, [FromServices] ISabioDbContextFactory dbFactory, HttpContext http) => {
                var exigir = await ImportacionesPermisos.ExigirEjecutarAsync(http, config, dbFactory, numero);
                if (exigir is not null) { await exigir.ExecuteAsync(http); return; }
                // EnVivoAsync supplies its event writer as avisar, and the service calls it for
                // each progress step.
                await EnVivoAsync(http, avisar => svc.EjecutarSubidaAsync(numero, body, avisar, http.RequestAborted));
            })
            .DisableAntiforgery();
        // A test run is gated by the administration check rather than the per-import execute
        // check.
        app.MapPost("/importaciones/prueba/stream", [Authorize(AuthenticationSchemes = Auth, Roles = Rol)]
                async ([FromBody] ImportacionPruebaRequestDTO body, [FromServices] IImportacionesEjecucionService svc, [FromServices] ISistemaConfigService config, HttpContext http) => {
                var exigir = await ExigirAdministrarAsync(http, config);
                if (exigir is not null) { await exigir.ExecuteAsync(http); return; }
                await EnVivoAsync(http, avisar => svc.ProbarSubidaAsync(body, avisar, http.RequestAborted));
            })
            .DisableAntiforgery();
    }

    /// <summary>
    /// Streams progress for a long run. It sets streaming headers, gives the runner a callback that
    /// writes one JSON line per event and flushes it, then appends a final "fin" line built from
    /// the returned result. Exceptions thrown by ejecutar itself are not caught here.
    /// </summary>
    static async Task EnVivoAsync(HttpContext http, Func<Func<ImportacionProgresoDTO, Task>, Task<ImportacionEjecutarResponseDTO>> ejecutar)
    {
        // Newline-delimited JSON lets the client parse each event as soon as its line arrives.
        http.Response.ContentType = "application/x-ndjson";
        http.Response.Headers.CacheControl = "no-cache, no-store";
        // Asks an nginx-style reverse proxy not to buffer the response, so events are not held
        // back.
        http.Response.Headers["X-Accel-Buffering"] = "no";
        // The feature may be absent, hence the null-conditional call. Disabling buffering sends
        // each flush to the client immediately.
        http.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        var ct = http.RequestAborted;

        // The response starts, and its status and headers are fixed, on the first write. Writes
        // use the abort token, so they throw once the client disconnects.
        async Task Avisar(ImportacionProgresoDTO progreso)
        {
            await http.Response.WriteAsync(JsonSerializer.Serialize(progreso, JsonEventos) + "\n", ct);
            await http.Response.Body.FlushAsync(ct);
        }

        var resultado = await ejecutar(Avisar);
        // If the client has left, nothing is sent and the final event is skipped.
        if (ct.IsCancellationRequested) return;
        try
        {
            // On success the final message is the result's Mensaje, otherwise the Error's Detail.
            // Write failures from a closed connection are swallowed, because the response can no
            // longer be used.
            await Avisar(new ImportacionProgresoDTO
            {
                Fase = "fin",
                Filas = resultado.FilasProcesadas,
                FilasConError = resultado.Errores,
                Mensaje = resultado.Success ? resultado.Mensaje : resultado.Error?.Detail,
                Resultado = resultado
            });
        }
        catch (Exception ex) when (ex is IOException || ex is OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Callers do not inject the database factory, so it is resolved from the request's service
    /// provider.
    /// </summary>
    static Task<IResult> ExigirAdministrarAsync(HttpContext http, ISistemaConfigService config)
    {
        return ImportacionesPermisos.ExigirAsistenteAsync(http, config, http.RequestServices.GetRequiredService<ISabioDbContextFactory>());
    }

    static Task<IResult> ExigirVersionesAsync(HttpContext http, ISistemaConfigService config)
    {
        return ImportacionesPermisos.ExigirAsync(http, config, "VERPRECIOS", "ver las versiones de precios");
    }

    /// <summary>
    /// Turns the requested-values JSON into a dictionary keyed "Detimp_Numcam". For example,
    /// {"detimp":3,"numcam":12,"valor":"x"} becomes key "3_12" with value "x". It returns false
    /// only for malformed JSON.
    /// </summary>
    static bool TryLeerPedidos(string json, out Dictionary<string, string> pedidos)
    {
        // Initialized before any early return, so callers always get a non-null dictionary.
        pedidos = new Dictionary<string, string>();
        if (string.IsNullOrWhiteSpace(json)) return true;
        List<ImportacionCampoADefinirValorDTO> valores;
        try
        {
            // Case-insensitive matching accepts both "detimp" and "Detimp" property names.
            valores = JsonSerializer.Deserialize<List<ImportacionCampoADefinirValorDTO>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return false;
        }
        // The JSON literal null deserializes to null and is treated like an empty list.
        if (valores is null) return true;
        foreach (var valor in valores)
            pedidos[valor.Detimp.ToString() + "_" + valor.Numcam.ToString()] = valor.Valor ?? "";
        return true;
    }
}
