/*
 * Exposes HTTP endpoints that turn print requests into PDF, Excel or image downloads by handing
 * route, query or body values to IImpresionService or IImpresionSesionService and writing the
 * returned bytes to the response. The "/impresion1" routes call the synchronous Old service
 * methods. The "/impresion" routes await their async counterparts. Both families authenticate only
 * by the token in the path. The "/generartoken" route issues those tokens to Bearer users. The
 * "/impresion/sesion" routes rely on Bearer roles instead, and share ResultadoArchivo to map
 * service errors to status codes. An empty byte array from any comprobante or reporte route
 * becomes a 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;
using QuataTia.DTOs.Impresion;
using System.Security.Claims;
using System.Text.Json;


namespace SabioAPI.MinimalControllers
{
    public class ImpresionMinimalController
    {
        public static void Map(WebApplication app)
        {
            // Prints one voucher through the synchronous service. esContable is true only for the
            // value 1, so 0 or 2 both mean false. For example,
            // /impresion1/comprobante/15/esContable/1/token/abc streams Comprobante_1_15.pdf
            // inline.
            app.MapGet("/impresion1/comprobante/{idComprobante}/esContable/{esContable}/token/{token}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] int idComprobante,
                       [FromRoute] short esContable,
                       [FromServices] IImpresionService impresionService) =>
                {
                    var pdfBytes = impresionService.ImprimirComprobanteOld(idComprobante, esContable==1, token);
                    if (pdfBytes.Length > 0)
                    {
                        http.Response.ContentType = "application/pdf";
                        http.Response.Headers.ContentDisposition = $"inline; filename=Comprobante_{esContable}_{idComprobante}.pdf";
                        await http.Response.Body.WriteAsync(pdfBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });
            // Same as the route above, plus an optional idtal segment that is passed as 0 when
            // absent. Note the file name puts idComprobante before esContable, the reverse of the
            // route above.
            app.MapGet("/impresion1/comprobante/{idComprobante}/esContable/{esContable}/token/{token}/idtal/{idtal?}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] int idComprobante,
                       [FromRoute] short? idtal,
                       [FromRoute] short esContable,
                       [FromServices] IImpresionService impresionService) =>
                {
                    // The service signals failure by returning no bytes; that case falls through
                    // to the 400 below.
                    var pdfBytes = impresionService.ImprimirComprobanteOld(idComprobante, esContable==1, token, idtal ?? (short)0);
                    if (pdfBytes.Length > 0)
                    {
                        var fileName = $"Comprobante_{idComprobante}_{esContable}.pdf";
                        http.Response.ContentType = "application/pdf";
                        // RFC5987: define filename y filename* (UTF-8)
                        http.Response.Headers.ContentDisposition =
                            $"inline; filename=\"{fileName}\"; filename*=UTF-8''{Uri.EscapeDataString(fileName)}";
                        await http.Response.Body.WriteAsync(pdfBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });


            // Issues the print token used by the token-in-path routes. The account comes from the
            // caller's own scope and may be overridden by the cuenta query value only when the
            // caller has no own account.
            app.MapGet("/generartoken",    
                [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")]
                async (
                    IImpresionService impresionService,
                    IAlcanceCuentaService alcanceCuenta,
                    int? cuenta) =>
                {
                    // A null own account is treated as 0, which is what lets the query override
                    // apply. For example, a user whose own account is 500 and who sends cuenta=700
                    // still gets a token for 500.
                    var cuentaToken = alcanceCuenta.CuentaPropia() ?? 0;
                    if (cuentaToken == 0 && cuenta.HasValue && cuenta.Value > 0)
                    {
                        // Returns 404 rather than 403 when the requested account is outside the
                        // caller's scope.
                        if (!await alcanceCuenta.PuedeVerCuentaAsync(cuenta.Value))
                            return Results.NotFound(null);
                        cuentaToken = cuenta.Value;
                    }

                    // The logged-in seller, or 0, is embedded alongside the account. An empty
                    // token from the service is reported as 401.
                    var token = impresionService.GenerarToken(cuentaToken, alcanceCuenta.VendedorLogueado() ?? 0);
                    return !string.IsNullOrEmpty(token) ? Results.Ok(token) : Results.Unauthorized();
                });

            // Old single-parameter report: the name1/value1 pair from the path becomes the only
            // report parameter, with value1 bound as an int.
            app.MapGet("/impresion1/reporte/{nroReporte}/formato/{formato}/name1/{name1}/value1/{value1}/token/{token}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] string formato,
                       [FromRoute] int nroReporte,
                       [FromRoute] string name1,
                       [FromRoute] int value1,
                       [FromServices] IImpresionService impresionService) =>
                {
                    if (string.IsNullOrEmpty(name1))
                        name1 = "name1";
                    var parametros = new Dictionary<string, Object>() {
                        {name1,value1},
                    };
                    var pdfBytes = impresionService.ImprimirReporteOld(nroReporte, formato, parametros, token);
                    if (pdfBytes.Length > 0)
                    {
                        // The "excel" check is case-insensitive via ToLower. Excel is sent as an
                        // attachment; every other format is served as an inline PDF.
                        if (formato.ToLower() == "excel")
                        {
                            http.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                            http.Response.Headers.ContentDisposition = $"attachment; filename=Reporte_{nroReporte}_{name1}_{value1}.xlsx";
                        }
                        else
                        {
                            http.Response.ContentType = "application/pdf";
                            http.Response.Headers.ContentDisposition = $"inline; filename=Reporte_{nroReporte}_{name1}_{value1}.pdf";
                        }
                        await http.Response.Body.WriteAsync(pdfBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });

            // Async version of the voucher route. File names carry the Comprobante2 prefix, so
            // they can be told apart from the /impresion1 output.
            app.MapGet("/impresion/comprobante/{idComprobante}/esContable/{esContable}/token/{token}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] int idComprobante,
                       [FromRoute] short esContable,
                       [FromServices] IImpresionService impresionService) =>
                {
                    var pdfBytes = await impresionService.ImprimirComprobante(idComprobante, esContable == 1, token);
                    byte[] miBytes;
                    miBytes = pdfBytes;
                    if (miBytes.Length > 0)
                    {
                        http.Response.ContentType = "application/pdf";
                        http.Response.Headers.ContentDisposition = $"inline; filename=Comprobante2_{esContable}_{idComprobante}.pdf";
                        await http.Response.Body.WriteAsync(miBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });
            // Async version of the optional idtal route. It keeps the same id-then-esContable file
            // name order.
            app.MapGet("/impresion/comprobante/{idComprobante}/esContable/{esContable}/token/{token}/idtal/{idtal?}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] int idComprobante,
                       [FromRoute] short? idtal,
                       [FromRoute] short esContable,
                       [FromServices] IImpresionService impresionService) =>
                {
                    var pdfBytes = await impresionService.ImprimirComprobante(idComprobante, esContable == 1, token, idtal ?? (short)0);
                    byte[] miBytes;
                    miBytes = pdfBytes;
                    if (miBytes.Length > 0)
                    {
                        http.Response.ContentType = "application/pdf";
                        http.Response.Headers.ContentDisposition = $"inline; filename=Comprobante2_{idComprobante}_{esContable}.pdf";
                        await http.Response.Body.WriteAsync(miBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });
            // Report with arbitrary filters taken from the query string. The optional
            // nombreArchivo query entry sets the download name instead of being a filter.
            app.MapGet("/impresion/reporte/{nroReporte}/formato/{formato}/token/{token}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] string formato,
                       [FromRoute] int nroReporte,
                       [FromServices] IImpresionService impresionService) =>
                {
                    var filtros = LeerFiltrosQuery(http);
                    // Must run before ImprimirReporte because it removes nombreArchivo from
                    // filtros, so the name is never sent to the service as a report filter. For
                    // example, ?sucursal=3&nombreArchivo=Ventas/Marzo leaves filtros as {sucursal:
                    // 3} and yields the name VentasMarzo.
                    string nombreArchivo = SacarNombreArchivo(filtros);
                    var pdfBytes = await impresionService.ImprimirReporte(nroReporte, formato, filtros, token);
                    byte[] miBytes;

                    miBytes = pdfBytes;
                    if (miBytes.Length > 0)
                    {
                        // Falls back to a generic name when no usable nombreArchivo was supplied.
                        string baseName = nombreArchivo ?? $"Reporte2_{nroReporte}_todas";

                        bool esExcel = formato.Equals("excel", StringComparison.OrdinalIgnoreCase);
                        // Building the header through ContentDispositionHeaderValue lets
                        // SetHttpFileName quote the name and add an encoded filename* for
                        // non-ASCII characters. This matters here because the name comes from user
                        // input.
                        var cd = new Microsoft.Net.Http.Headers.ContentDispositionHeaderValue(esExcel ? "attachment" : "inline");
                        cd.SetHttpFileName(baseName + (esExcel ? ".xlsx" : ".pdf"));
                        http.Response.Headers.ContentDisposition = cd.ToString();

                        http.Response.ContentType = esExcel
                            ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                            : "application/pdf";

                        await http.Response.Body.WriteAsync(miBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });
            // Async version of the single-parameter report route, with Reporte2 file names.
            app.MapGet("/impresion/reporte/{nroReporte}/formato/{formato}/name1/{name1}/value1/{value1}/token/{token}",
                async (HttpContext http,
                       [FromRoute] string token,
                       [FromRoute] string formato,
                       [FromRoute] int nroReporte,
                       [FromRoute] string name1,
                       [FromRoute] int value1,
                       [FromServices] IImpresionService impresionService) =>
                {
                    var name = string.IsNullOrEmpty(name1) ? "name1" : name1;
                    var parametros = new Dictionary<string, Object>() { { name, value1 } };
                    var pdfBytes = await impresionService.ImprimirReporte(nroReporte, formato, parametros, token);
                    var miBytes = pdfBytes;

                    if (miBytes.Length > 0)
                    {
                        if (formato.Equals("excel", StringComparison.OrdinalIgnoreCase))
                        {
                            http.Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                            http.Response.Headers.ContentDisposition = $"attachment; filename=Reporte2_{nroReporte}_{name}_{value1}.xlsx";
                        }
                        else
                        {
                            http.Response.ContentType = "application/pdf";
                            http.Response.Headers.ContentDisposition = $"inline; filename=Reporte2_{nroReporte}_{name}_{value1}.pdf";
                        }
                        await http.Response.Body.WriteAsync(miBytes);
                    }
                    else
                    {
                        http.Response.StatusCode = 400;
                    }
                });

            // --- Sesión de Impresión: lista de reportes/tableros ----
            app.MapGet("/impresion/sesion/tableros",
                [Authorize(
                    AuthenticationSchemes = "Bearer",
                    Roles = "Interno")]
                async (IImpresionSesionService sesion) =>
                {
                    // Lists dashboards for internal users only. A 401 from the service maps to
                    // Unauthorized, any other error returns its error body as 400, and success
                    // returns the whole response object.
                    var resp = await sesion.ListarTablerosAsync();
                    if (!resp.Success)
                    {
                        return resp.Error?.StatusCode == 401
                            ? Results.Unauthorized()
                            : Results.BadRequest(resp.Error);
                    }

                    return Results.Ok(resp);
                });

            // --- Sesión de Impresión: imprimir por número
            app.MapGet("/impresion/sesion/reporte/{nroReporte}",
                [Authorize(
                    AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (HttpContext http,
                       [FromRoute] int nroReporte,
                       [FromServices] IImpresionSesionService sesion,
                       [FromQuery] string formato = "pdf",
                       [FromQuery] bool sinCache = false) =>
                {
                    // GET variant with no filters: formato and sinCache come from the query,
                    // defaulting to pdf and a cached result.
                    var (bytes, desdeCache, error) = await sesion.ImprimirReporteSesionAsync(
                        nroReporte, formato, new Dictionary<string, object?>(), sinCache);
                    return ResultadoArchivo(http, nroReporte, formato, bytes, desdeCache, error);
                });

            // --- Sesión de Impresión: POST con filtros --
            app.MapPost("/impresion/sesion/reporte/{nroReporte}",
                [Authorize(
                    AuthenticationSchemes = "Bearer",
                    Roles = "Interno,Cliente,Vendedor")]
                async (HttpContext http,
                       [FromRoute] int nroReporte,
                       [FromBody] ImpresionSesionRequestDTO? body,
                       [FromServices] IImpresionSesionService sesion) =>
                {
                    // A missing body is replaced by a default DTO, so the DTO's own defaults for
                    // Formato, Filtros and SinCache apply.
                    body ??= new ImpresionSesionRequestDTO();
                    var (bytes, desdeCache, error) = await sesion.ImprimirReporteSesionAsync(
                        nroReporte, body.Formato, body.Filtros, body.SinCache);
                    return ResultadoArchivo(http, nroReporte, body.Formato, bytes, desdeCache, error);
                });
        }

        /// <summary>
        /// Builds report filters from every query entry, with keys matched case-insensitively.
        /// Values that parse as integers are stored as int and everything else as string. For
        /// example, ?Sucursal=3&amp;zona=Norte&amp;vacio= gives {Sucursal: 3, zona: "Norte"}.
        /// </summary>
        private static Dictionary<string, object?> LeerFiltrosQuery(HttpContext http)
        {
            var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in http.Request.Query)
            {
                // Keys are trimmed; a blank key is skipped, since it can't name a filter.
                var k = p.Key?.Trim() ?? "";
                if (k == "")
                    continue;
                // A key repeated in the query yields its values joined by commas, such as "1,2".
                // That text fails the int parse below and is kept as a string.
                var s = p.Value.ToString();
                if (string.IsNullOrWhiteSpace(s))
                    continue;
                // Invariant culture and NumberStyles.Integer accept a leading sign and surrounding
                // whitespace, so " -5" becomes -5 regardless of server locale.
                if (int.TryParse(
                        s,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var i))
                    d[k] = i;
                else
                    d[k] = s;
            }

            return d;
        }

        /// <summary>
        /// Quita <c>nombreArchivo</c> de los parámetros del query CR y lo deja listo para el nombre del PDF/XLS (sin caracteres prohibidos en nombre de archivo).
        /// </summary>
        private static string? SacarNombreArchivo(Dictionary<string, object?> parametros)
        {
            // The lookup uses the dictionary's comparer; with filters from LeerFiltrosQuery,
            // NombreArchivo or NOMBREARCHIVO also match and are removed.
            if (!parametros.Remove("nombreArchivo", out var o))
                return null;
            var s = (o?.ToString() ?? "");
            // Drops control characters and characters that are invalid in file names, then trims.
            // For example, "Ventas/Marzo?" becomes "VentasMarzo".
            var sanitized = new string(s.Where(c => !char.IsControl(c) && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray()).Trim();
            // Caps the name at 120 characters and trims again, in case the cut leaves trailing
            // spaces.
            if (sanitized.Length > 120)
                sanitized = sanitized[..120].Trim();
            // A name that was entirely invalid characters becomes null, so the caller uses its
            // default name.
            return sanitized.Length > 0 ? sanitized : null;
        }

        /// <summary>
        /// Turns a session print result into an HTTP result. Any error wins over the bytes. A 401
        /// or 404 error keeps its status, and every other error becomes a 400 carrying the error
        /// object.
        /// </summary>
        private static IResult ResultadoArchivo(HttpContext http, int nroReporte, string formato, byte[] bytes, bool desdeCache,
            QuataTia.DTOs.DTOModels.ErrorModelDTO? error)
        {
            if (error != null)
            {
                if (error.StatusCode == 401)
                    return Results.Unauthorized();
                if (error.StatusCode == 404)
                    return Results.NotFound(error);
                return Results.BadRequest(error);
            }

            // Reports whether the bytes came from the service cache. The header is set on the live
            // response before the returned IResult writes the file, so it goes out with it.
            http.Response.Headers["X-Sabio-Cache"] = desdeCache ? "HIT" : "MISS";

            // A null formato is treated as pdf, and the value is trimmed and lowercased, so " XLSX
            // " selects Excel.
            var f = (formato ?? "pdf").Trim().ToLowerInvariant();
            if (f is "excel" or "xlsx")
                return Results.File(
                    bytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"Reporte_{nroReporte}.xlsx");
            // png, jpg and jpeg are all served with the image/png type and a .png name.
            if (f is "png" or "jpg" or "jpeg")
                return Results.File(
                    bytes,
                    "image/png",
                    $"Reporte_{nroReporte}.png");

            // Any unrecognized format falls through to a PDF download.
            return Results.File(
                bytes,
                "application/pdf",
                $"Reporte_{nroReporte}.pdf");
        }
    }
}
