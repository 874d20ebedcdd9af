/*
 * Exposes the administration HTTP API for comprobante types as ASP.NET Core minimal endpoints,
 * registered by calling Map once on the built WebApplication. Each handler resolves
 * IComprobantesAdminService from dependency injection and passes it route, query, body or form
 * values along with the request's CancellationToken. It then turns the service result into an HTTP
 * response. Every route requires a Bearer-authenticated caller in the Interno role. Reads answer
 * 404 when the service returns null, and 200 otherwise. Writes return their result object with 200
 * on Success, or as JSON with the error's own status code, falling back to 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.MinimalControllers.SabioWeb
{
    /// <summary>
    /// Holds no fields, so requests share nothing here beyond the service instance that dependency
    /// injection supplies to each handler.
    /// </summary>
    public static class ComprobantesAdminMinimalController
    {
        /// <summary>
        /// Must run before the app starts serving requests. Registration order does not decide
        /// which route matches, because ASP.NET Core routing ranks literal segments such as
        /// permisos, cae-cert, copiar, combos and lookup above the {codigo} parameter.
        /// </summary>
        public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
        {
            // A request without a search query string binds search as null and passes it through
            // unchanged, so the service decides what an unfiltered listing returns.
            app.MapGet("comprobantes-admin", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, string? search, CancellationToken ct) =>
            {
                var data = await svc.ListarAsync(search, ct);
                return Microsoft.AspNetCore.Http.Results.Ok(data);
            });

            // Permisos sobre los comprobantes.
            app.MapGet("comprobantes-admin/permisos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var dto = await svc.ObtenerPermisosAsync(ct);
                return Microsoft.AspNetCore.Http.Results.Ok(dto);
            });

            // Información del certificado CAE.
            app.MapGet("comprobantes-admin/cae-cert", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var meta = await svc.ObtenerCaeCertAsync(ct);
                // A failed result still goes back in the body so the client sees the error. When
                // meta.Error is null the status falls back to 400; when Error.StatusCode is 404,
                // the response is 404.
                return meta.Success ? Microsoft.AspNetCore.Http.Results.Ok(meta) : Microsoft.AspNetCore.Http.Results.Json(meta, statusCode: meta.Error?.StatusCode ?? 400);
            });

            // Sube el archivo PFX y su contraseña.
            app.MapPost("comprobantes-admin/cae-cert", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
             async (Microsoft.AspNetCore.Http.IFormFile archivo, [FromForm] string password,
                    [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // An upload with Length 0 is refused before the service runs, so SubirCaeCertAsync
                // is only called with a non-empty file.
                if (archivo is null || archivo.Length == 0) return Microsoft.AspNetCore.Http.Results.BadRequest("Archivo PFX requerido.");
                // await using disposes the upload stream when the handler returns, so
                // SubirCaeCertAsync must finish reading it before its task completes.
                await using var stream = archivo.OpenReadStream();
                var meta = await svc.SubirCaeCertAsync(stream, password, ct);
                // DisableAntiforgery on this endpoint stops minimal APIs from demanding an
                // antiforgery token for the IFormFile and [FromForm] binding. The caller is
                // identified by the Bearer token instead.
                return meta.Success ? Microsoft.AspNetCore.Http.Results.Ok(meta) : Microsoft.AspNetCore.Http.Results.Json(meta, statusCode: meta.Error?.StatusCode ?? 400);
            }).DisableAntiforgery();

            // {codigo} matches any single segment that no literal route claims, so GET
            // comprobantes-admin/permisos never reaches this handler.
            app.MapGet("comprobantes-admin/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var dto = await svc.ObtenerAsync(codigo, ct);
                return dto is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(dto);
            });

            // Creation goes through Res, so a rejected create still returns the service's result
            // object with its error payload.
            app.MapPost("comprobantes-admin", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ComprobanteTipoDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Res(await svc.CrearAsync(dto, ct)));

            app.MapPut("comprobantes-admin/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromBody] ComprobanteTipoDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // The comparison ignores case: route FA with body Codigo fa passes, while route FA
                // with body FB returns 400 before ModificarAsync runs. Only the DTO, not the route
                // value, reaches the service.
                if (!string.Equals(codigo, dto.Codigo, StringComparison.OrdinalIgnoreCase))
                    return Microsoft.AspNetCore.Http.Results.BadRequest("El código de ruta no coincide con el DTO.");
                return Res(await svc.ModificarAsync(dto, ct));
            });

            // Deletion is keyed by the route code alone, and its result uses the same Res mapping
            // as create and modify.
            app.MapDelete("comprobantes-admin/{codigo}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Res(await svc.EliminarAsync(codigo, ct)));

            // copiar is a literal segment, so this route does not collide with POST
            // comprobantes-admin and is not taken as a {codigo}.
            app.MapPost("comprobantes-admin/copiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ComprobanteTipoCopiarDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Res(await svc.CopiarAsync(dto, ct)));

            app.MapGet("comprobantes-admin/{codigo}/uso", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var uso = await svc.ObtenerUsoAsync(codigo, ct);
                return uso is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(uso);
            });

            // The validation outcome is always sent with 200, so the client must read the body to
            // learn whether the code passed.
            app.MapGet("comprobantes-admin/{codigo}/validar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ValidarAsync(codigo, ct)));

            // A missing max defaults to 100. For example, ?max=20 asks for 20 entries, and no max
            // asks for 100. A non-integer max fails binding with 400.
            app.MapGet("comprobantes-admin/{codigo}/historial", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromQuery] int? max, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarHistorialAsync(codigo, max ?? 100, ct)));

            app.MapGet("comprobantes-admin/{codigo}/exportar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // A null export means the code was not found and yields 404.
                var dto = await svc.ExportarAsync(codigo, ct);
                return dto is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(dto);
            });

            // sobrescribir is a non-nullable query parameter, so a request that omits it is rejected
            // with 400 during binding. A missing destino keeps the code in the file.
            app.MapPost("comprobantes-admin/importar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] ComprobanteExportDTO dto, [FromQuery] string? destino, [FromQuery] bool sobrescribir,
                   [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // When the query omits destino, the service receives null. Failures are mapped
                // like Res: Success gives 200, otherwise Error.StatusCode or 400.
                var result = await svc.ImportarAsync(dto, destino, sobrescribir, ct);
                return result.Success ? Microsoft.AspNetCore.Http.Results.Ok(result) : Microsoft.AspNetCore.Http.Results.Json(result, statusCode: result.Error?.StatusCode ?? 400);
            });

            // Combo endpoints take no input and return whatever list the service produces with
            // 200, including an empty one.
            app.MapGet("comprobantes-admin/combos/tipocom", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarTiposComAsync(ct)));

            app.MapGet("comprobantes-admin/combos/tipocuenta", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarTiposCuentaAsync(ct)));

            app.MapGet("comprobantes-admin/combos/estilos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarEstilosImpresionAsync(ct)));

            app.MapGet("comprobantes-admin/combos/comprobantes", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarComprobantesComboAsync(ct)));

            app.MapGet("comprobantes-admin/combos/unineg", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarUninegComboAsync(ct)));

            app.MapGet("comprobantes-admin/combos/imputaciones", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarImputacionesComboAsync(ct)));

            // tabla is forwarded as-is, so ListarLookupAsync alone decides which table names it
            // accepts and what an unknown name returns.
            app.MapGet("comprobantes-admin/combos/lookup/{tabla}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string tabla, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarLookupAsync(tabla, ct)));

            // Lookups de descripción del plan de cuentas y de centros de costo.
            app.MapGet("comprobantes-admin/lookup/plancuenta", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromQuery] short unineg, [FromQuery] string cuenta,
                   [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // unineg and cuenta are both required query values. A missing one, or a unineg
                // outside the short range such as 40000, fails binding with 400.
                var descri = await svc.ObtenerDescriPlanCuentaAsync(unineg, cuenta, ct);
                // An unknown account answers 200 with an empty string rather than 404, so the
                // client gets a blank description instead of an error.
                return Microsoft.AspNetCore.Http.Results.Ok(descri ?? string.Empty);
            });

            app.MapGet("comprobantes-admin/lookup/centrocosto", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromQuery] short unineg, [FromQuery] short cencos,
                   [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // Both unineg and cencos must parse as short; otherwise binding fails with 400.
                var nombre = await svc.ObtenerNombreCentroCostoAsync(unineg, cencos, ct);
                // As with the account lookup, a missing cost centre yields 200 with an empty
                // string.
                return Microsoft.AspNetCore.Http.Results.Ok(nombre ?? string.Empty);
            });

            // Omitting clave passes null to the service.
            app.MapGet("comprobantes-admin/comportamientos/buscar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromQuery] string? clave, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.BuscarPorComportamientoAsync(clave, ct)));

            // The :int constraint stops a non-numeric unineg segment from matching this route; the
            // matched value is then bound as short.
            app.MapGet("comprobantes-admin/{codigo}/autoasientos/{unineg:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromRoute] short unineg, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarAutoasientosAsync(codigo, unineg, ct)));

            app.MapPost("comprobantes-admin/autoasientos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] AutoasientoSaveDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var res = await svc.GrabarAutoasientosAsync(dto, ct);
                // Saving autoasientos maps failures to Error.StatusCode or 400, keeping the result
                // body.
                return res.Success ? Microsoft.AspNetCore.Http.Results.Ok(res) : Microsoft.AspNetCore.Http.Results.Json(res, statusCode: res.Error?.StatusCode ?? 400);
            });

            // Copiar autoasientos entre unidades de negocio.
            app.MapPost("comprobantes-admin/{codigo}/autoasientos/copiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromQuery] short origen, [FromQuery] short destino,
                   [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // origen and destino are required short query values naming the source and target
                // business units. The route code selects the comprobante whose autoasientos are
                // copied.
                var res = await svc.CopiarAutoasientoUnidadAsync(codigo, origen, destino, ct);
                return res.Success ? Microsoft.AspNetCore.Http.Results.Ok(res) : Microsoft.AspNetCore.Http.Results.Json(res, statusCode: res.Error?.StatusCode ?? 400);
            });

            app.MapGet("comprobantes-admin/{codigo}/talonarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, bool todos, CancellationToken ct) =>
                Microsoft.AspNetCore.Http.Results.Ok(await svc.ListarTalonariosAsync(codigo, todos, ct)));

            app.MapGet("comprobantes-admin/{codigo}/talonarios/{numero:int}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromRoute] short numero, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // ObtenerTalonarioAsync takes the number before the code, the reverse of the route
                // order, so the arguments must not be swapped.
                var t = await svc.ObtenerTalonarioAsync(numero, codigo, ct);
                return t is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(t);
            });

            app.MapPost("comprobantes-admin/talonarios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromBody] TalonarioSaveDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var res = await svc.GrabarTalonarioAsync(dto, ct);
                // Saving a talonario keeps the failed result as the body, with Error.StatusCode or
                // 400.
                return res.Success ? Microsoft.AspNetCore.Http.Results.Ok(res) : Microsoft.AspNetCore.Http.Results.Json(res, statusCode: res.Error?.StatusCode ?? 400);
            });

            // Deletion is keyed by number and compro from the route, unlike the reads, which sit
            // under comprobantes-admin/{codigo}.
            app.MapDelete("comprobantes-admin/talonarios/{numero:int}/{compro}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] short numero, [FromRoute] string compro, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var res = await svc.EliminarTalonarioAsync(numero, compro, ct);
                return res.Success ? Microsoft.AspNetCore.Http.Results.Ok(res) : Microsoft.AspNetCore.Http.Results.Json(res, statusCode: res.Error?.StatusCode ?? 400);
            });

            app.MapGet("comprobantes-admin/{codigo}/comportamientos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                var dto = await svc.ObtenerComportamientosAsync(codigo, ct);
                // A null result means the code has no comportamientos record, and the response is
                // 404.
                return dto is null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(dto);
            });

            app.MapPut("comprobantes-admin/{codigo}/comportamientos", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")]
            async ([FromRoute] string codigo, [FromBody] ComportamientosDTO dto, [FromServices] IComprobantesAdminService svc, CancellationToken ct) =>
            {
                // This is the same case-insensitive route-versus-body code check as the main PUT,
                // made before GrabarComportamientosAsync writes anything.
                if (!string.Equals(codigo, dto.Codigo, StringComparison.OrdinalIgnoreCase))
                    return Microsoft.AspNetCore.Http.Results.BadRequest("El código de ruta no coincide con el DTO.");
                var res = await svc.GrabarComportamientosAsync(dto, ct);
                return res.Success ? Microsoft.AspNetCore.Http.Results.Ok(res) : Microsoft.AspNetCore.Http.Results.Json(res, statusCode: res.Error?.StatusCode ?? 400);
            });
        }

        /// <summary>
        /// Shared by create, modify, delete and copy. Success yields 200 with r; otherwise r is
        /// sent as JSON with r.Error.StatusCode, or 400 when Error is null. For example,
        /// Error.StatusCode 409 gives a 409 response.
        /// </summary>
        internal static Microsoft.AspNetCore.Http.IResult Res(ComprobanteOpResultDTO r) =>
            r.Success ? Microsoft.AspNetCore.Http.Results.Ok(r) : Microsoft.AspNetCore.Http.Results.Json(r, statusCode: r.Error?.StatusCode ?? 400);
    }
}
