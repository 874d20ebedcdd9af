/*
 * Registers the Minimal API routes that list, design, edit, run and export report schemes, mostly
 * by passing route, query and body values to IExportacionesAdminService and turning its results
 * into HTTP responses. Every route except the three ending in token/{token} requires a Bearer
 * token with the Interno role. Most design and editing routes also go through the SoloQuienDisena
 * endpoint filter, which asks the same service whether the session may design before the handler
 * runs. Several file-producing routes go through DescargaArchivo, which writes headers and bytes
 * straight to the response. The token routes check a print token instead, and two of them swap the
 * request user for one that carries only the token's Alias claim before calling the same service
 * methods.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.Reportes;
using System.Data;
using System.Security.Claims;
using System.Text.RegularExpressions;
using static SabioAPI.Extensions.DbParameterExtensions;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    // Admin de Exportaciones/Informes (Minimal API).
    public static class ExportacionesAdminMinimalController
    {
        // ---- Filtro "modo diseño" ------------------------------------------------------------
        // Sólo deja pasar a quien puede diseñar informes; al resto le responde 403.
        private static async ValueTask<object?> SoloQuienDisena(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
        {
            // An endpoint filter gets no bound parameters, so it takes the service from the
            // request's service provider. GetRequiredService throws if the interface is not
            // registered.
            var svc = ctx.HttpContext.RequestServices.GetRequiredService<IExportacionesAdminService>();
            // When the check returns false, next is never invoked, so the endpoint handler does
            // not run and the 403 JSON is the whole response. When it returns true, whatever the
            // handler returns passes through unchanged.
            return await svc.PuedeDisenarAsync()
                ? await next(ctx)
                : SinPermisoDeDiseno();
        }

        // Sin rol de diseño: 403 con el mensaje para el usuario.
        private static IResult SinPermisoDeDiseno() =>
            Results.Json(new { error = "No tenés permiso para administrar informes. Lo da un supervisor en Gestión de usuarios › Seguridad." }, statusCode: StatusCodes.Status403Forbidden);

        /// <summary>
        /// Used by the exportar, excel-plano and excel-plano-filas routes and by both token export
        /// routes. It writes the file bytes itself and then returns Results.Empty, so the framework
        /// adds nothing after the body that was already sent.
        /// </summary>
        private static async Task<IResult> DescargaArchivo(HttpContext http, ExportacionCombinadaResponse r)
        {
            // The null and Success check comes before any header is touched, so a failed export
            // still yields an ordinary JSON 400. For example, a null response gives 400 with the
            // generic fallback text, and a response with Success false gives 400 with its own
            // ErrorMessage or that same fallback.
            if (r == null || !r.Success) return Results.BadRequest(new { error = r?.ErrorMessage ?? "Error al exportar." });
            // Headers have to be set before the body write further down, because the first write
            // to the body sends the headers.
            http.Response.ContentType = r.ContentType;
            var cd = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
            // SetHttpFileName fills both the plain filename parameter and the encoded filename*
            // parameter, so file names with non-ASCII characters reach the browser intact.
            cd.SetHttpFileName(r.FileName);
            http.Response.Headers.ContentDisposition = cd.ToString();
            // The whole Content array is written in a single call. This is what starts the
            // response, so no status code or header can change after this point.
            await http.Response.Body.WriteAsync(r.Content);
            return Results.Empty;
        }

        // Reemplaza el usuario de la petición por uno con sólo el claim "Alias" (endpoints por token).
        private static void InjectAliasClaim(HttpContext http, string alias)
        {
            // A fresh principal replaces http.User completely. Any claims or roles the request
            // carried before are gone, and code that later reads the user sees a single Alias
            // claim holding the value taken from the print token.
            http.User = new ClaimsPrincipal(new ClaimsIdentity(
            [
                new Claim("Alias", alias)
            ]));
        }

        /// <summary>
        /// Each MapX call below registers one route. The :int constraints keep literal segments
        /// such as entradas, archivos, salidas, biblioteca or precarga-comprobante from being
        /// captured as numero. For example, DELETE exportaciones/entradas/5 matches the entradas
        /// route, not exportaciones/{numero:int}.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // GET /exportaciones/esquemas?soloConArchivos=1
            app.MapGet("exportaciones/esquemas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (bool? soloConArchivos, IExportacionesAdminService svc) =>
            {
                // Comparing with true turns an absent query value, which binds as null, into
                // false.
                var lista = await svc.ListarEsquemasAsync(soloConArchivos == true);
                return Results.Ok(lista);
            });

            // GET /exportaciones/{numero}/detalle-completo — 404 si no hay esquema para ese numero.
            // `?edicion=1` además arma `Acciones` (ObtenerAccionesAsync), sólo para quien puede diseñar.
            app.MapGet("exportaciones/{numero:int}/detalle-completo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, bool? edicion, IExportacionesAdminService svc) =>
            {
                // The scheme is loaded first so that an unknown number gives 404 before any
                // permission check. A user who cannot design and asks for edicion=1 on a missing
                // number still gets 404, not 403.
                var detalle = await svc.ObtenerDetalleAsync(numero);
                if (detalle == null) return Results.NotFound();
                // El resumen de acciones sólo se arma en modo edición y a quien diseña.
                if (edicion == true)
                {
                    // The design check sits inline here instead of in the filter because this
                    // route is also open to every Interno user when edicion is absent or false.
                    // Only the edit-mode branch needs the design permission.
                    if (!await svc.PuedeDisenarAsync()) return SinPermisoDeDiseno();
                    // Acciones is filled on the same DTO returned above. Without edicion it goes
                    // out as ObtenerDetalleAsync left it.
                    detalle.Acciones = await svc.ObtenerAccionesAsync(numero);
                }
                return Results.Ok(detalle);
            });

            // ── Modo Diseño ─────────────────────────────────────────────────────────────────
            // GET /exportaciones/permisos → flags de la sesión para el menú y los modos.
            app.MapGet("exportaciones/permisos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (IExportacionesAdminService svc) =>
                Results.Ok(new { puedeDisenar = await svc.PuedeDisenarAsync() }));

            // ── Biblioteca de diseños ───────────────────────────────────────────────────────
            // GET /exportaciones/biblioteca
            app.MapGet("exportaciones/biblioteca", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (IExportacionesAdminService svc) =>
                Results.Ok(await svc.BibliotecaAsync()))
                .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/buscar-en-sql?texto= → números de informe cuyo SQL referencia el
            // texto buscado. → List<int>.
            app.MapGet("exportaciones/buscar-en-sql", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string? texto, IExportacionesAdminService svc) =>
            {
                // A missing texto query value is sent to the service as an empty string instead of
                // null. The response is the list of scheme numbers the service returns.
                var nros = await svc.BuscarEnSqlAsync(texto ?? string.Empty);
                return Results.Ok(nros);
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/estudio → alta/edición de un informe desde el estudio.
            // Body: ExportacionDetalleDTO. → {id} en 200 o 400 con {error}.
            app.MapPut("exportaciones/estudio", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] QuataTia.DTOs.Exportaciones.ExportacionDetalleDTO dto, IExportacionesAdminService svc) =>
            {
                // The service returns a tuple in which a null error means success. The new or
                // edited scheme number then goes back as id.
                var (nroExpor, error) = await svc.GrabarEstudioAsync(dto);
                return error == null
                    ? Results.Ok(new { id = nroExpor })
                    : Results.BadRequest(new { error });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/{numero}/historial — versiones guardadas del informe.
            app.MapGet("exportaciones/{numero:int}/historial", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, IExportacionesAdminService svc) =>
            {
                var lista = await svc.HistorialAsync(numero);
                return Results.Ok(lista);
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/{numero}/historial/{version}/volver — restaura esa versión.
            app.MapPost("exportaciones/{numero:int}/historial/{version:int}/volver", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, int version, IExportacionesAdminService svc) =>
            {
                // The second tuple element serves two purposes. On success it is returned as the
                // informational message, and on failure it is returned as the error text.
                var (ok, error) = await svc.VolverAVersionAsync(numero, version);
                return ok
                    ? Results.Ok(new { message = error })
                    : Results.BadRequest(new { error });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/sql/probar-libre → probar un SQL candidato sin un informe todavía.
            app.MapPost("exportaciones/sql/probar-libre", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, [FromBody] SqlReportePreviewRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Passing the filter does not guarantee an alias claim, so an empty or missing
                // alias still gives 401. The alias is passed to the service explicitly.
                var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
                return string.IsNullOrEmpty(alias)
                    ? Results.Unauthorized()
                    : Results.Ok(await svc.ProbarSqlCandidatoLibreAsync(alias, req));
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/sql/compilar → prepara una sentencia de acción con los
            // parámetros `@param` en orden de aparición.
            app.MapPost("exportaciones/sql/compilar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, [FromBody] CompilarSentenciaRequestDTO req, IExportacionesAdminService svc) =>
            {
                // As on the other console routes, a missing alias gives 401 before the SQL is
                // inspected.
                var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();
                // A plain text scan that collects every @word in order of appearance and keeps
                // repeats. For example, "UPDATE T SET a=@x WHERE b=@y OR c=@x" yields x, y, x, and
                // a null Sql yields nothing. The Select is lazy and runs only when the service
                // enumerates it.
                var parametros = Regex.Matches(req.Sql ?? string.Empty, @"@(\w+)").Select(m => m.Groups[1].Value);
                // The response is always 200. A null error in the body means the statement was
                // prepared, and any other value is the message to show.
                var error = await svc.PrepararSentenciaAccionAsync(alias, req.Sql ?? string.Empty, parametros);
                return Results.Ok(new { error });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/sql/catalogo → catálogo vivo de la BD (solo lectura).
            app.MapGet("exportaciones/sql/catalogo", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, ISqlConsoleService consola, CancellationToken ct) =>
            {
                // The request's CancellationToken is forwarded, so an aborted request can stop the
                // catalog query. The second argument is always false here.
                var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
                return string.IsNullOrEmpty(alias)
                    ? Results.Unauthorized()
                    : Results.Ok(await consola.ObtenerCatalogoAsync(alias, false, ct));
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/sql/columnas?objeto=SCHEMA.OBJETO → columnas del objeto del catálogo.
            app.MapGet("exportaciones/sql/columnas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, [FromQuery] string? objeto, ISqlConsoleService consola, CancellationToken ct) =>
            {
                // objeto is optional and goes to the service as given, possibly null.
                var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http);
                return string.IsNullOrEmpty(alias)
                    ? Results.Unauthorized()
                    : Results.Ok(await consola.ObtenerColumnasAsync(alias, objeto, ct));
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/ramas → ramas de menú.
            app.MapGet("exportaciones/ramas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (IExportacionesAdminService svc) =>
            {
                // The service's list of menu branches is returned as is.
                var lista = await svc.RamasAsync();
                return Results.Ok(lista);
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/{numero}/menu → cuelga el informe de una rama del menú.
            app.MapPost("exportaciones/{numero:int}/menu", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ColgarInformeRequestDTO req, IExportacionesAdminService svc) =>
            {
                // On success the body carries the menu route the service returns. Any non-null
                // error gives 400.
                var (rutaAspNet, error) = await svc.ColgarDelMenuAsync(numero, req);
                return error == null
                    ? Results.Ok(new { rutaAspNet })
                    : Results.BadRequest(new { error });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/tabla-crud/{tabla} → los campos que va a grabar el CRUD de una
            // tabla de carga.
            app.MapGet("exportaciones/tabla-crud/{tabla}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string tabla, IExportacionesAdminService svc) =>
            {
                // tabla is a free-form route segment with no constraint. The service's answer is
                // always returned with 200.
                var resp = await svc.TablaCrudAsync(tabla);
                return Results.Ok(resp);
            })
            .AddEndpointFilter(SoloQuienDisena);


            // POST /exportaciones/{numero}/filas → ABM masivo de las filas de la carga; 200 si hubo
            // éxito o al menos un alta/cambio/baja.
            app.MapPost("exportaciones/{numero:int}/filas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] GrabarFilasRequestDTO req, IExportacionesAdminService svc) =>
            {
                // This route has no design filter, so any Interno user can reach it.
                var resp = await svc.GrabarFilasAsync(numero, req);
                // Partial success still counts as 200 so the client sees the counts together with
                // any errors. For example, Success false with Altas 2, Cambios 0 and Bajas 0 gives
                // 200. All three at zero with Success false gives 400 with the same body.
                return resp.Success || resp.Altas + resp.Cambios + resp.Bajas > 0
                    ? Results.Ok(resp)
                    : Results.BadRequest(resp);
            });

            // POST /exportaciones/opciones-consulta → opciones de un select de consulta.
            app.MapPost("exportaciones/opciones-consulta", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (OpcionesConsultaRequestDTO req, IExportacionesAdminService svc) =>
            {
                // The DTO has no [FromBody], but minimal APIs bind a complex type on a POST from
                // the JSON body. The options are always returned with 200.
                var opciones = await svc.OpcionesConsultaAsync(req);
                return Results.Ok(opciones);
            });

            // POST /exportaciones/opciones-textos → opciones de las listas fijas.
            app.MapPost("exportaciones/opciones-textos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (OpcionesTextosRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Bound from the body in the same way as opciones-consulta and always answered
                // with 200.
                var opciones = await svc.OpcionesTextosAsync(req);
                return Results.Ok(opciones);
            });

            // GET /exportaciones/valores-sesion → los valores de contexto para el visor.
            app.MapGet("exportaciones/valores-sesion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (IExportacionesAdminService svc) =>
                Results.Ok(await svc.ValoresDeSesionAsync()));

            // GET /exportaciones/{numero}/fastre → XML del diseño; se graba con PUT /fastre.
            app.MapGet("exportaciones/{numero:int}/fastre", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, IExportacionesAdminService svc) =>
            {
                // A null result means there is no design for that number and gives 404. Otherwise
                // the XML goes back as text with the application/xml content type.
                var xml = await svc.ObtenerFastreAsync(numero);
                return xml != null ? Results.Text(xml, "application/xml") : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/validar-fastre → valida el XML del diseño (body = XML crudo).
            // Siempre responde 200 con {valido, error}.
            app.MapPost("exportaciones/validar-fastre", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http) =>
            {
                // The body is read as raw text rather than bound as JSON, because the client sends
                // the XML itself.
                using var reader = new StreamReader(http.Request.Body);
                var xmlFastre = await reader.ReadToEndAsync();
                // Validation is static and does not touch the service or the database. Both
                // outcomes are reported inside a 200 response, and the client reads valido to
                // decide.
                var (valido, error) = FastreXmlValidator.Validar(xmlFastre);
                return Results.Ok(new { valido, error });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // ── Bloque de edición del informe seleccionado ──────────────────────────────────
            // POST /exportaciones/{numero}/vista-previa → ejecuta el SQL del informe y devuelve las filas.
            app.MapPost("exportaciones/{numero:int}/vista-previa", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] VistaPreviaRequestDTO req, IExportacionesAdminService svc) =>
            {
                // The service result is always returned with 200, whatever it contains.
                var resp = await svc.VistaPreviaAsync(numero, req);
                return Results.Ok(resp);
            });

            // POST /exportaciones/{numero}/exportar → archivo exportado o {error}.
            app.MapPost("exportaciones/{numero:int}/exportar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int numero, [FromBody] ExportarArchivoRequestDTO req, IExportacionesAdminService svc) =>
            {
                // The service builds the file, and DescargaArchivo either streams it or turns a
                // failure into a JSON 400.
                var r = await svc.ExportarArchivoAsync(numero, req);
                return await DescargaArchivo(http, r);
            });

            // POST /exportaciones/{numero}/excel-plano → el SQL del informe como Excel plano.
            app.MapPost("exportaciones/{numero:int}/excel-plano", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int numero, [FromBody] VistaPreviaRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Takes the same request DTO as vista-previa, so the same filters that drive the
                // preview also drive the Excel file.
                var r = await svc.ExcelPlanoAsync(numero, req);
                return await DescargaArchivo(http, r);
            });

            // POST /exportaciones/{numero}/reporte → armar el reporte del informe.
            app.MapPost("exportaciones/{numero:int}/reporte", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ReporteExportacionRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Both outcomes return the same response object. Only the status code changes, so
                // the client always gets the service's details.
                var resp = await svc.ReporteAsync(numero, req);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });

            // POST /exportaciones/{numero}/funciones/{funcion} → ejecutar una función del informe.
            app.MapPost("exportaciones/{numero:int}/funciones/{funcion:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, int funcion, [FromBody] AccionFilasRequestDTO req, IExportacionesAdminService svc) =>
            {
                // funcion is an int route value that selects which function of the scheme the
                // service runs. Failure gives 400 with the service's response body.
                var resp = await svc.EjecutarFuncionAsync(numero, funcion, req);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });

            // POST /exportaciones/{numero}/subir-datos → carga de los datos del usuario.
            app.MapPost("exportaciones/{numero:int}/subir-datos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] AccionFilasRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Same pattern as the function route: the service's response is returned as 200 or
                // 400 according to its Success flag.
                var resp = await svc.SubirDatosAsync(numero, req);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });

            // POST /exportaciones/{numero}/excel-plano-filas → el mismo excel-plano desde las filas enviadas.
            app.MapPost("exportaciones/{numero:int}/excel-plano-filas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int numero, [FromBody] AccionFilasRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Unlike ExcelPlanoAsync, this service call is synchronous and uses the rows sent
                // in the body rather than running the scheme's SQL.
                var r = svc.ExcelPlanoDeFilas(numero, req);
                return await DescargaArchivo(http, r);
            });

            // POST /exportaciones/{numero}/precarga-comprobante?contable=1 → precarga de comprobantes.
            app.MapPost("exportaciones/{numero:int}/precarga-comprobante", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, bool? contable, [FromBody] AccionFilasRequestDTO req, IExportacionesAdminService svc) =>
            {
                // contable is optional. Only an explicit true value turns it on, and an absent
                // value counts as false.
                var resp = await svc.PrepararPrecargaAsync(numero, contable == true, req);
                return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
            });

            // GET /exportaciones/precarga-comprobante/{id} → la precarga guardada con ese id.
            app.MapGet("exportaciones/precarga-comprobante/{id}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (string id, IExportacionesAdminService svc) =>
            {
                // id is an unconstrained string. A null result from the service gives 404.
                var precarga = await svc.ObtenerPrecargaAsync(id);
                return precarga != null ? Results.Ok(precarga) : Results.NotFound();
            });

            // POST /exportaciones/{numero}/datos-reporte → {Fastre, DatosXml} del informe.
            app.MapPost("exportaciones/{numero:int}/datos-reporte", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] VistaPreviaRequestDTO req,
                   IReportesConDbContextService reportes, IHttpContextAccessor ctx) =>
            {
                // Unlike the console routes, this one reads the Alias claim directly through
                // IHttpContextAccessor and lowercases it before use. An absent claim gives 401.
                var alias = ctx.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // The form filters are copied into a new dictionary. UnwrapForDb converts each
                // value, and a null result is replaced with an empty string, so the report call
                // never receives a null value. A null Filtros gives an empty dictionary.
                var parametros = new Dictionary<string, object>();
                foreach (var f in req.Filtros ?? new Dictionary<string, object>())
                    parametros[f.Key] = f.Value.UnwrapForDb() ?? string.Empty; // no-null

                // The try covers both building the report and writing the XML. Any exception is
                // logged and becomes a 500 with a DatosReporteResponseDTO body instead of escaping
                // the handler.
                try
                {
                    // The service returns the design and the data as a pair. Either one can be
                    // null when the scheme has no design or returned nothing.
                    var (fastre, dataset) = await reportes.ArmarDatosReporteAsync(
                        alias, numero, parametros);
                    // If either part is missing, the answer is 404. The body uses the same DTO
                    // shape as success, with Success false and a 404 ErrorModelDTO.
                    if (fastre == null || dataset == null)
                        return Results.NotFound(new DatosReporteResponseDTO
                        {
                            Success = false,
                            Error = new ErrorModelDTO
                            {
                                ErrorTitle = "Not Found",
                                Detail = $"La exportación {numero} no tiene diseño o no devolvió datos.",
                                StatusCode = 404
                            }
                        });
                    // The DataSet is disposed once its XML has been written, and the StringWriter
                    // collects that XML in memory.
                    using (dataset)
                    using (var sw = new StringWriter())
                    {
                        // El XML sale con esquema; antes se pasan las columnas a tipos legibles.
                        DataSetParaEscritorio.AsegurarTiposLegibles(dataset);
                        // WriteSchema embeds the XSD alongside the rows, so whoever reads DatosXml
                        // can rebuild typed columns instead of plain strings.
                        dataset.WriteXml(sw, XmlWriteMode.WriteSchema);
                        return Results.Ok(new DatosReporteResponseDTO
                        {
                            Fastre = fastre,
                            DatosXml = sw.ToString()
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The scheme number is logged as a structured Numero property along with the
                    // exception.
                    MyLogger.logger.Error(ex, "Error armando los datos de la exportación {Numero}", numero);
                    return Results.Json(new DatosReporteResponseDTO
                    {
                        Success = false,
                        Error = new ErrorModelDTO
                        {
                            ErrorTitle = "Error",
                            Detail = "No se pudieron armar los datos del reporte.",
                            StatusCode = 500
                        }
                    }, statusCode: 500);
                }
            });

            // POST /exportaciones/{numero}/preview-pdf → PDF del informe con los parámetros del form.
            app.MapPost("exportaciones/{numero:int}/preview-pdf", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int numero, [FromBody] VistaPreviaRequestDTO req,
                   IReportesConDbContextService reportes, IHttpContextAccessor ctx) =>
            {
                // Alias handling is the same as in datos-reporte: the claim is read directly,
                // lowercased, and its absence gives 401.
                var alias = ctx.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias)) return Results.Unauthorized();

                // Filters are prepared the same way as in datos-reporte, with null values replaced
                // by empty strings.
                var parametros = new Dictionary<string, object>();
                foreach (var f in req.Filtros ?? new Dictionary<string, object>())
                    parametros[f.Key] = f.Value.UnwrapForDb() ?? string.Empty; // no-null

                // Asks the report service for the scheme rendered as pdf with these parameters.
                // The result is a byte array.
                var pdf = await reportes.ImprimirReporte(alias, numero, "pdf", parametros);
                // An empty byte array is treated as a missing report and gives 404.
                if (pdf.Length == 0) return Results.NotFound();

                http.Response.ContentType = "application/pdf";
                // inline lets the browser display the PDF instead of downloading it. The file name
                // is built only from the number, which is digits, so no encoding is needed.
                http.Response.Headers.ContentDisposition = $"inline; filename=Preview_{numero}.pdf";
                // The PDF bytes are written directly, and Results.Empty keeps the framework from
                // writing anything after them.
                await http.Response.Body.WriteAsync(pdf);
                return Results.Empty;
            });

            // GET /exportaciones/{numero}/exportar/token/{token} → exportar autorizado por token de impresión.
            app.MapGet("exportaciones/{numero:int}/exportar/token/{token}", async (HttpContext http, int numero, string token, IExportacionesAdminService svc, IImpresionService impresionSvc) =>
            {
                // The token is checked before anything else. Only after it passes is the request
                // user replaced with the token's alias, so the service methods below read that
                // alias.
                if (!impresionSvc.ValidarToken(token)) return Results.Unauthorized();
                InjectAliasClaim(http, impresionSvc.ExtraerAlias(token));
                var q = http.Request.Query;
                // A missing or non-numeric tipoArchivo becomes 0. For example, tipoArchivo=abc
                // gives 0.
                int tipoArchivo = q.TryGetValue("tipoArchivo", out var tipo) && int.TryParse(tipo, out var t) ? t : 0;
                // combinar is true only when the value parses as a boolean true. For example,
                // combinar=true or combinar=True gives true, while combinar=1 gives false.
                bool combinar = q.TryGetValue("combinar", out var comb) && bool.TryParse(comb, out var b2) && b2;
                // nroArchivo follows the same rule as tipoArchivo: absent or non-numeric gives 0.
                int nroArchivo = q.TryGetValue("nroArchivo", out var nro) && int.TryParse(nro, out var v) ? v : 0;
                // Every other non-empty query key becomes a filter in a case-insensitive
                // dictionary. For example, nroArchivo=2&cliente=15&zona= gives NroArchivo 2 and
                // filters { cliente: "15" }, and zona is dropped for being empty. A key repeated
                // in the query becomes its values joined with commas.
                var filtros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var qf in q)
                    if (qf.Key != "tipoArchivo" && qf.Key != "combinar" && qf.Key != "nroArchivo" && !string.IsNullOrEmpty(qf.Value))
                        filtros[qf.Key] = qf.Value.ToString();
                // Builds the same DTO that the POST exportar route receives, so both paths go
                // through the same service method.
                var r = await svc.ExportarArchivoAsync(numero, new ExportarArchivoRequestDTO
                {
                    NroArchivo = nroArchivo,
                    TipoArchivo = tipoArchivo,
                    Filtros = filtros,
                    Combinar = combinar
                });
                // Success and failure are both handled by DescargaArchivo.
                return await DescargaArchivo(http, r);
            });

            // GET /exportaciones/{numero}/excel-plano/token/{token}
            app.MapGet("exportaciones/{numero:int}/excel-plano/token/{token}", async (HttpContext http, int numero, string token, IExportacionesAdminService svc, IImpresionService impresionSvc) =>
            {
                // Same token check and user swap as the token export route.
                if (!impresionSvc.ValidarToken(token)) return Results.Unauthorized();
                InjectAliasClaim(http, impresionSvc.ExtraerAlias(token));
                var q = http.Request.Query;
                // This route reads only nroArchivo, which becomes 0 when absent or non-numeric.
                // Every other non-empty query key becomes a filter.
                int nroArchivo = q.TryGetValue("nroArchivo", out var nro) && int.TryParse(nro, out var v) ? v : 0;
                var filtros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var qf in q)
                    if (qf.Key != "nroArchivo" && !string.IsNullOrEmpty(qf.Value)) filtros[qf.Key] = qf.Value.ToString();
                // The query is turned into the VistaPreviaRequestDTO that the POST excel-plano
                // route binds from its body.
                var r = await svc.ExcelPlanoAsync(numero, new VistaPreviaRequestDTO { NroArchivo = nroArchivo, Filtros = filtros });
                return await DescargaArchivo(http, r);
            });

            // GET /exportaciones/{numero}/preview-pdf/token/{token}
            app.MapGet("exportaciones/{numero:int}/preview-pdf/token/{token}", async (HttpContext http, int numero, string token, IImpresionService impresionSvc) =>
            {
                // This handler returns nothing and writes the response itself on every path.
                // Failures go out as plain-text 400s instead of JSON.
                try
                {
                    // No query key is reserved here, so every non-empty query value is passed as a
                    // filter, case-insensitively.
                    var filtros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var qf in http.Request.Query)
                        if (!string.IsNullOrEmpty(qf.Value)) filtros[qf.Key] = qf.Value.ToString();
                    // Autoriza con el token de impresión.
                    var pdf = await impresionSvc.ImprimirReporte(numero, "pdf", filtros, token);
                    // A null or empty PDF gives 400 with a plain-text message. The Bearer
                    // preview-pdf route answers the same case with 404.
                    if (pdf == null || pdf.Length == 0) { http.Response.StatusCode = 400; await http.Response.WriteAsync("No se pudo generar el PDF del reporte."); return; }
                    http.Response.ContentType = "application/pdf";
                    http.Response.Headers.ContentDisposition = $"inline; filename=reporte_{numero}.pdf";
                    await http.Response.Body.WriteAsync(pdf);
                }
                catch (Exception ex)
                {
                    // Any exception, including one raised by the token check inside the service,
                    // becomes a 400 whose text includes the exception message.
                    http.Response.StatusCode = 400;
                    await http.Response.WriteAsync("Error al generar el PDF: " + ex.Message);
                }
            });

            // POST /exportaciones → crear esquema + metadatos (un solo round-trip).
            app.MapPost("exportaciones", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ExportacionDetalleDTO dto, IExportacionesAdminService svc) =>
            {
                // The new scheme number from the service is always returned with 200 as id.
                var nroNuevo = await svc.CrearEsquemaAsync(dto);
                return Results.Ok(new { id = nroNuevo });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/{numero} → edita campos del esquema.
            app.MapPut("exportaciones/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ExportacionDetalleDTO dto, IExportacionesAdminService svc) =>
            {
                // A false result from the service is reported as 404.
                var ok = await svc.ActualizarEsquemaAsync(numero, dto);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/{numero}/general → guarda la solapa General.
            app.MapPut("exportaciones/{numero:int}/general", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ExportacionDetalleDTO dto, IExportacionesAdminService svc) =>
            {
                // Only the General tab is saved here. A false result gives 404, as with the full
                // scheme update.
                var ok = await svc.ActualizarGeneralAsync(numero, dto);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // DELETE /exportaciones/{numero}
            app.MapDelete("exportaciones/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, IExportacionesAdminService svc) =>
            {
                // A false result from the delete gives 404.
                var ok = await svc.EliminarEsquemaAsync(numero);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/{numero}/fastre: el XML editado del diseño.
            // Body = XML crudo.
            app.MapPut("exportaciones/{numero:int}/fastre", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, HttpContext http, IExportacionesAdminService svc) =>
            {
                // The body is read as raw XML text and handed to the service. This route does not
                // call FastreXmlValidator; the validar-fastre route does that separately.
                using var reader = new StreamReader(http.Request.Body);
                var body = await reader.ReadToEndAsync();
                var ok = await svc.ActualizarFastreAsync(numero, body);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/{numero}/entradas
            app.MapPost("exportaciones/{numero:int}/entradas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] EntradaExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // The new entry id from the service is returned with 200. There is no not-found
                // branch here.
                var nuevoId = await svc.CrearEntradaAsync(numero, dto);
                return Results.Ok(new { id = nuevoId });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/{numero}/entradas
            app.MapPut("exportaciones/{numero:int}/entradas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] EntradaExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // The entry to update is identified by the body together with the scheme number. A
                // false result gives 404.
                var ok = await svc.ActualizarEntradaAsync(numero, dto);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // DELETE /exportaciones/entradas/{idEntrada}
            app.MapDelete("exportaciones/entradas/{idEntrada:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int idEntrada, IExportacionesAdminService svc) =>
            {
                // Entries are deleted by their own id, without a scheme number in the route.
                var ok = await svc.EliminarEntradaAsync(idEntrada);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/{numero}/archivos
            app.MapPost("exportaciones/{numero:int}/archivos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ArchivoExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // Like entry creation, this always answers 200 with whatever id the service
                // returns.
                var nuevoId = await svc.CrearArchivoAsync(numero, dto);
                return Results.Ok(new { id = nuevoId });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/{numero}/archivos
            app.MapPut("exportaciones/{numero:int}/archivos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, [FromBody] ArchivoExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // A false result from the file update gives 404.
                var ok = await svc.ActualizarArchivoAsync(numero, dto);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/{numero}/archivos/{idArchivo}/sql/probar
            app.MapPost("exportaciones/{numero:int}/archivos/{idArchivo:int}/sql/probar",
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int numero, int idArchivo, [FromBody] SqlReportePreviewRequestDTO req, IExportacionesAdminService svc) =>
            {
                // Tries candidate SQL against an existing file of the scheme. Unlike probar-libre,
                // it does not read an alias here, and the service result is always 200.
                var resp = await svc.ProbarSqlCandidatoAsync(numero, idArchivo, req);
                return Results.Ok(resp);
            })
            .AddEndpointFilter(SoloQuienDisena);

            // DELETE /exportaciones/archivos/{idArchivo}
            app.MapDelete("exportaciones/archivos/{idArchivo:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int idArchivo, IExportacionesAdminService svc) =>
            {
                // Files are deleted by their own id. A false result gives 404.
                var ok = await svc.EliminarArchivoAsync(idArchivo);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/archivos/{idArchivo}/salidas
            app.MapPost("exportaciones/archivos/{idArchivo:int}/salidas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int idArchivo, [FromBody] SalidaExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // Here the id is checked: zero or a negative value is reported as 404, meaning the
                // output could not be created under that file.
                var nuevoId = await svc.CrearSalidaAsync(idArchivo, dto);
                return nuevoId > 0 ? Results.Ok(new { id = nuevoId }) : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // PUT /exportaciones/archivos/{idArchivo}/salidas
            app.MapPut("exportaciones/archivos/{idArchivo:int}/salidas", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int idArchivo, [FromBody] SalidaExportacionDTO dto, IExportacionesAdminService svc) =>
            {
                // A false result from the output update gives 404.
                var ok = await svc.ActualizarSalidaAsync(idArchivo, dto);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // DELETE /exportaciones/salidas/{idSalida}
            app.MapDelete("exportaciones/salidas/{idSalida:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (int idSalida, IExportacionesAdminService svc) =>
            {
                // Outputs are deleted by their own id. A false result gives 404.
                var ok = await svc.EliminarSalidaAsync(idSalida);
                return ok ? Results.Ok() : Results.NotFound();
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/{numero}/xml — exporta el esquema como XML descargable.
            app.MapGet("exportaciones/{numero:int}/xml", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int numero, IExportacionesAdminService svc) =>
            {
                try
                {
                    // The bytes are fetched before any header is set, so an exception from the
                    // service still gives a normal JSON 400 with its message.
                    var bytes = await svc.ExportarXmlAsync(numero);
                    http.Response.ContentType = "application/xml";
                    http.Response.Headers.ContentDisposition = $"attachment; filename=Exportacion_{numero}.xml";
                    // The XML is written as an attachment named after the scheme number, and
                    // Results.Empty then leaves the response as written.
                    await http.Response.Body.WriteAsync(bytes);
                    return Results.Empty;
                }
                catch (Exception ex)
                {
                    return Results.BadRequest(new { error = ex.Message });
                }
            })
            .AddEndpointFilter(SoloQuienDisena);

            // POST /exportaciones/importar?reemplazar={numero} — multipart con el XML.
            app.MapPost("exportaciones/importar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async (HttpContext http, int? reemplazar, IExportacionesAdminService svc) =>
            {
                // HasFormContentType accepts multipart or urlencoded forms. Any other content type
                // gives 400 before the body is read.
                if (!http.Request.HasFormContentType) return Results.BadRequest(new { error = "Se espera multipart/form-data con el XML." });
                var form = await http.Request.ReadFormAsync();
                // Only the first uploaded file is used, and any other files in the form are
                // ignored.
                var file = form.Files.FirstOrDefault();
                if (file == null) return Results.BadRequest(new { error = "No se recibió archivo." });
                // The upload stream is disposed when the handler ends, after the import has read
                // it.
                using var stream = file.OpenReadStream();
                // reemplazar goes through as a nullable number, and the service decides what to do
                // with it. The imported scheme number and the service's message go back together.
                var (okImp, msgImp, nroImportado) = await svc.ImportarXmlAsync(stream, reemplazar);
                return okImp ? Results.Ok(new { nroExpor = nroImportado, message = msgImp }) : Results.BadRequest(new { error = msgImp });
            })
            .AddEndpointFilter(SoloQuienDisena);

            // GET /exportaciones/buscador/{tablafo}?campfo=&buscar=&clave=&plantilla=&padreCampo=&padreValores=&tope=
            app.MapGet("exportaciones/buscador/{tablafo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string tablafo, [FromQuery] string? campfo, [FromQuery] string? buscar, [FromQuery] string? clave,
                   [FromQuery] string? plantilla, [FromQuery] string? padreCampo, [FromQuery] string? padreValores, [FromQuery] int? tope,
                   IExportacionesAdminService svc) =>
            {
                // padreValores is split on commas, and the parts are trimmed with empty ones
                // removed. For example, " 3, 7,,9 " gives ["3","7","9"], and a blank value gives
                // null. A missing tope becomes 0.
                var opciones = await svc.BuscarOpcionesAsync(tablafo, campfo, buscar, clave, plantilla, padreCampo,
                    string.IsNullOrWhiteSpace(padreValores) ? null : padreValores.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    tope ?? 0);
                return Results.Ok(opciones);
            });

            // GET /exportaciones/opciones-combo/{tablafo}/{campfo}?limite=
            app.MapGet("exportaciones/opciones-combo/{tablafo}/{campfo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string tablafo, [FromRoute] string campfo, [FromQuery] int? limite, IExportacionesAdminService svc) =>
            {
                // campfo is a route value and is never null here. A missing limite becomes 0
                // before the service call.
                var resultado = await svc.GetOpcionesComboAsync(tablafo, campfo ?? string.Empty, limite ?? 0);
                return Results.Ok(resultado);
            });
        }
    }
}
