/*
 * Registers the internal SQL console HTTP endpoints under the consola/sql prefix. They cover
 * running and cancelling statements, listing connections, reading catalog metadata, DDL and object
 * detail, closing a session's transaction, previewing and editing table rows, and downloading BLOB
 * cells. Map builds two route groups on the same prefix: one passes each request through the
 * per-company ConsolaSql feature filter, the other has no filter, and its two catalog routes call
 * PuedeLeerCatalogo themselves. Every route requires Bearer authentication with the InternoRoot
 * role, checks and trims its parameters, and hands the real work to ISqlConsoleService,
 * ISqlCatalogService, ITableDataService or SqlBlobTempStore.
 */
using Comunes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Extensions;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Consola;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.Playground;
using System.Security.Claims;

namespace SabioAPI.MinimalControllers.Interno
{
    /// <summary>
    /// Keeps no state of its own, so each handler depends only on its injected services, the route
    /// and query values, and the caller's claims.
    /// </summary>
    public static class ConsolaSqlMinimalController
    {
        // Mensaje de rechazo cuando el alias no tiene la función ConsolaSql prendida.
        internal const string MsgNoHabilitada =
            "La Consola SQL no está habilitada para esta empresa. Pedile al administrador que la prenda para la empresa en la configuración de la API (Empresas → Funciones → Consola SQL).";

        /// <summary>
        /// Every route below repeats the same Bearer plus InternoRoot authorization block, so a
        /// change to the required scheme or role has to be made in each of them.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // FuncionesEmpresaHelper.Filtro receives the feature name ConsolaSql and the
            // MsgNoHabilitada text, and runs before every handler registered on grupo; routes on
            // grupoAlias skip it.
            var grupo = app.MapGroup("consola/sql")
                           .AddEndpointFilter(FuncionesEmpresaHelper.Filtro("ConsolaSql", MsgNoHabilitada));

            // Los endpoints de catálogo que reciben un alias validan el acceso por su cuenta con PuedeLeerCatalogo.
            var grupoAlias = app.MapGroup("consola/sql");

            // Runs the statements in the request body through the console service and returns the
            // service's response as is.
            grupo.MapPost("ejecutar", async ([FromBody] SqlExecRequestDTO body,
                                               [FromServices] ISqlConsoleService svc,
                                               CancellationToken ct) =>
            {
                try
                {
                    SqlExecResponseDTO resultado = await svc.EjecutarAsync(body, ct);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    // The exception is logged with the route as context, and its message is then
                    // copied into Error.Detail for the client.
                    MyLogger.logger.Error(ex, "consola/sql/ejecutar");
                    SqlExecResponseDTO errorResp = new()
                    {
                        Success = false,
                        Error = new()
                        {
                            ErrorTitle = "Error SQL",
                            Detail = ex.Message,
                        },
                    };
                    // Failures still come back as 200 with Success false, so the client reads
                    // errors from the same SqlExecResponseDTO shape as results, not from the
                    // status code.
                    return Results.Ok(errorResp);
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // The :guid route constraint means a malformed id never reaches this handler; the
            // route does not match at all.
            grupo.MapPost("cancelar/{executionId:guid}", ([FromRoute] Guid executionId,
                                                           [FromServices] ISqlConsoleService svc) =>
            {
                try
                {
                    // Whatever boolean Cancelar returns is passed back unchanged in the cancelado
                    // property.
                    bool ok = svc.Cancelar(executionId);
                    return Results.Ok(new { cancelado = ok });
                }
                catch (Exception ex)
                {
                    // The structured template keeps executionId as a named property in the log
                    // entry.
                    MyLogger.logger.Error(ex, "consola/sql/cancelar/{ExecutionId}", executionId);
                    // Unlike ejecutar, a failed cancel answers 400 with only a mensaje property.
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Lists the configured company connections, enriched with Playground data where an
            // alias matches.
            grupo.MapGet("conexiones", ([FromServices] IConfiguracionEmpresasService empresas,
                                         [FromServices] IPlaygroundService playground) =>
            {
                // Any exception, including one from the Playground lookup, ends in a 400 with the
                // exception message.
                try
                {
                    // Las bases del Playground traen una etiqueta, así el dropdown de conexiones de la consola las marca
                    // y el front no necesita un endpoint aparte.
                    var playgroundPorAlias = PlaygroundBases.PorAlias(playground);

                    // Each configured connection yields one DTO. For example, if alias X exists
                    // both in the configuration and among the Playground bases, its Nombre comes
                    // from the Playground entry and Playground gets that entry's label; an alias
                    // with no match keeps its configured name and Playground stays null.
                    List<SqlConexionDTO> resultado = empresas.ListarTodas().Select(c =>
                    {
                        // On a miss TryGetValue leaves pg null, which drives both the name
                        // fallback and the null Playground value below.
                        playgroundPorAlias.TryGetValue(c.Alias, out PlaygroundDemoDTO? pg);
                        // Server, database, port, user and SoloConsola are copied straight from
                        // the configuration entry; only Nombre and Playground depend on the
                        // Playground match.
                        return new SqlConexionDTO
                        {
                            Alias = c.Alias,
                            // El nombre del Playground manda; si no, el de la API.
                            Nombre = pg?.Nombre ?? c.Nombre,
                            Server = c.Server,
                            Database = c.Database,
                            Port = c.Port,
                            User = c.User,
                            SoloConsola = c.SoloConsola,
                            Playground = pg is null ? null : PlaygroundBases.Etiqueta(pg),
                        };
                    }).ToList();
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/conexiones");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Registered on the unfiltered group, so access is decided by PuedeLeerCatalogo
            // instead of the group filter. refrescar defaults to false when absent; what a refresh
            // changes is up to ObtenerCatalogoAsync.
            grupoAlias.MapGet("catalogo", async ([FromQuery] string alias,
                                                   [FromQuery] bool? refrescar,
                                                   HttpContext http,
                                                   [FromServices] IConfiguration cfg,
                                                   [FromServices] ISqlConsoleService svc,
                                                   CancellationToken ct) =>
            {
                try
                {
                    // A whitespace-only alias is rejected before the access check, which trims
                    // alias and compares it with the caller's alias.
                    if (string.IsNullOrWhiteSpace(alias))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetro alias requerido." });
                    }
                    // Defensa en profundidad ante IDOR: el catálogo expone el esquema de la base, así que solo se sirve
                    // si el caller tiene la función ConsolaSql habilitada o si el alias pedido es el suyo.
                    if (!PuedeLeerCatalogo(http, cfg, alias))
                    {
                        // A denied caller gets 400 with the same MsgNoHabilitada text the group
                        // filter is given, not a 403.
                        return Results.BadRequest(new { mensaje = MsgNoHabilitada });
                    }
                    // The service receives the trimmed alias, the same value the access check
                    // compared.
                    SqlCatalogDTO resultado = await svc.ObtenerCatalogoAsync(alias.Trim(), refrescar ?? false, ct);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/catalogo");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Same access model as catalogo, also on the unfiltered group: the caller needs the
            // function enabled or must be asking about their own alias.
            grupoAlias.MapGet("catalogo/columnas", async ([FromQuery] string alias,
                                                            [FromQuery] string objeto,
                                                            HttpContext http,
                                                            [FromServices] IConfiguration cfg,
                                                            [FromServices] ISqlConsoleService svc,
                                                            CancellationToken ct) =>
            {
                try
                {
                    // Both alias and objeto must be non-blank; the first missing one is not named
                    // separately in the message.
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(objeto))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y objeto requeridos." });
                    }
                    // Mismo IDOR que catalogo: el esquema de columnas de una base es inteligencia del sistema.
                    if (!PuedeLeerCatalogo(http, cfg, alias))
                    {
                        return Results.BadRequest(new { mensaje = MsgNoHabilitada });
                    }
                    // Both names are trimmed before the lookup, so surrounding spaces in the query
                    // string do not change the result.
                    IReadOnlyList<SqlColumnDTO> resultado = await svc.ObtenerColumnasAsync(alias.Trim(), objeto.Trim(), ct);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/catalogo/columnas");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Unlike the two catalog routes above, this one sits on the filtered group and makes
            // no PuedeLeerCatalogo check. tipo is optional and is passed on as null when absent.
            grupo.MapGet("catalogo/ddl", async ([FromQuery] string alias,
                                                 [FromQuery] string objeto,
                                                 [FromQuery] SqlObjectKind? tipo,
                                                 [FromServices] ISqlCatalogService catalogSvc,
                                                 CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(objeto))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y objeto requeridos." });
                    }
                    // The DDL string is wrapped in an object with a single texto property rather
                    // than returned as a raw string body.
                    string texto = await catalogSvc.ObtenerDdlAsync(alias.Trim(), objeto.Trim(), tipo, ct);
                    return Results.Ok(new { texto });
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/catalogo/ddl");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Same parameters and access path as catalogo/ddl, but returns the structured detail
            // of the object.
            grupo.MapGet("catalogo/detalle", async ([FromQuery] string alias,
                                                     [FromQuery] string objeto,
                                                     [FromQuery] SqlObjectKind? tipo,
                                                     [FromServices] ISqlCatalogService catalogSvc,
                                                     CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(objeto))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y objeto requeridos." });
                    }
                    SqlObjectDetailDTO? resultado = await catalogSvc.ObtenerDetalleAsync(alias.Trim(), objeto.Trim(), tipo, ct);
                    // A null detail means the service found no such object; the 404 message quotes
                    // objeto as it was received, before trimming.
                    if (resultado is null)
                    {
                        return Results.NotFound(new { mensaje = $"No se encontró el objeto {objeto}." });
                    }
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/catalogo/detalle");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Reports the transaction state of a console session; unlike the other routes it has
            // no try/catch, so an exception from EstadoTransaccion is not logged or turned into a
            // mensaje here.
            grupo.MapGet("transaccion/{sessionId:guid}", ([FromRoute] Guid sessionId,
                                                          [FromServices] ISqlConsoleService svc) =>
            {
                SqlTransactionStatusDTO estado = svc.EstadoTransaccion(sessionId);
                return Results.Ok(estado);
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Commit and rollback share CerrarTransaccionAsync and differ only in confirmar.
            grupo.MapPost("transaccion/{sessionId:guid}/commit", async ([FromRoute] Guid sessionId,
                                                                          [FromServices] ISqlConsoleService svc) =>
                await CerrarTransaccionAsync(svc, sessionId, confirmar: true))
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Same path as commit with confirmar false; any error is answered with the same 200
            // status shape.
            grupo.MapPost("transaccion/{sessionId:guid}/rollback", async ([FromRoute] Guid sessionId,
                                                                            [FromServices] ISqlConsoleService svc) =>
                await CerrarTransaccionAsync(svc, sessionId, confirmar: false))
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Returns the first rows of a table for a quick look; limit defaults to 200 when
            // absent, and any bounds on it are left to PreviewTablaAsync.
            grupo.MapGet("preview", async ([FromQuery] string alias,
                                            [FromQuery] string tabla,
                                            [FromQuery] int? limit,
                                            [FromServices] ISqlConsoleService svc,
                                            CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    SqlExecResponseDTO resultado = await svc.PreviewTablaAsync(alias.Trim(), tabla.Trim(), limit ?? 200, ct);
                    // Unlike ejecutar, a failed preview answers 400 carrying only the Error part
                    // of the response, not the whole DTO.
                    return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado.Error);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/preview");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // --- Grilla de datos de una tabla ---

            grupo.MapGet("tabla/{tabla}/schema", async ([FromRoute] string tabla,
                                                         [FromQuery] string alias,
                                                         [FromServices] ITableDataService svc,
                                                         CancellationToken ct) =>
            {
                // Returns the column schema of the table named in the route, for the connection
                // given by the alias query value.
                try
                {
                    // The route segment cannot be empty, but it can be whitespace, so tabla is
                    // checked along with alias.
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    SqlTableSchemaDTO resultado = await svc.ObtenerSchemaAsync(alias.Trim(), tabla.Trim(), ct);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/tabla/schema");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Serves one page of rows for the table grid, with optional search and sort.
            grupo.MapGet("tabla/{tabla}/datos", async ([FromRoute] string tabla,
                                                        [FromQuery] string alias,
                                                        [FromQuery] int? page,
                                                        [FromQuery] int? pageSize,
                                                        [FromQuery] string? search,
                                                        [FromQuery] string? sortColumn,
                                                        [FromQuery] bool? sortDesc,
                                                        [FromServices] ITableDataService svc,
                                                        CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    // Defaults are page 1, 50 rows per page and ascending order. For example, a
                    // request with only alias asks for the first 50 rows with search and
                    // sortColumn null; those two values are forwarded untrimmed and may be null.
                    SqlTableDataResponseDTO resultado = await svc.ObtenerDatosAsync(
                        alias.Trim(), tabla.Trim(),
                        page ?? 1, pageSize ?? 50,
                        search, sortColumn, sortDesc ?? false, ct);
                    return Results.Ok(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/tabla/datos");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Inserts a row described by the body into the table named in the route.
            grupo.MapPost("tabla/{tabla}/filas", async ([FromRoute] string tabla,
                                                         [FromQuery] string alias,
                                                         [FromBody] SqlTableRowMutationDTO body,
                                                         [FromServices] ITableDataService svc,
                                                         CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    SqlTableMutationResultDTO resultado = await svc.InsertarAsync(alias.Trim(), tabla.Trim(), body, ct);
                    // The three row mutations map results the same way: Success false returns the
                    // whole mutation result in a 400, while an exception yields only a mensaje.
                    return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/tabla/filas POST");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Updates a row with the same validation and result mapping as the insert route.
            grupo.MapPut("tabla/{tabla}/filas", async ([FromRoute] string tabla,
                                                        [FromQuery] string alias,
                                                        [FromBody] SqlTableRowMutationDTO body,
                                                        [FromServices] ITableDataService svc,
                                                        CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    SqlTableMutationResultDTO resultado = await svc.ActualizarAsync(alias.Trim(), tabla.Trim(), body, ct);
                    return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/tabla/filas PUT");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // The row to delete comes from the request body; minimal APIs bind a DELETE body here
            // because [FromBody] is explicit.
            grupo.MapDelete("tabla/{tabla}/filas", async ([FromRoute] string tabla,
                                                           [FromQuery] string alias,
                                                           [FromBody] SqlTableRowMutationDTO body,
                                                           [FromServices] ITableDataService svc,
                                                           CancellationToken ct) =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(tabla))
                    {
                        return Results.BadRequest(new { mensaje = "Parámetros alias y tabla requeridos." });
                    }
                    // Alias and table are trimmed the same way as in insert and update, so all
                    // three act on the same names.
                    SqlTableMutationResultDTO resultado = await svc.EliminarAsync(alias.Trim(), tabla.Trim(), body, ct);
                    return resultado.Success ? Results.Ok(resultado) : Results.BadRequest(resultado);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/tabla/filas DELETE");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");

            // Streams a BLOB cell value held by SqlBlobTempStore as a temporary file, located by
            // the token in the request body.
            grupo.MapPost("celda/descargar", ([FromBody] SqlCellDownloadRequestDTO body,
                                               [FromServices] SqlBlobTempStore blobs) =>
            {
                try
                {
                    // A null or blank token is rejected before the store is consulted.
                    if (string.IsNullOrWhiteSpace(body.Token))
                    {
                        return Results.BadRequest(new { mensaje = "Token requerido." });
                    }
                    // The store maps the trimmed token to a file path and returns null when the
                    // token is not known.
                    string? path = blobs.TryGetPath(body.Token.Trim());
                    // A known token whose file is already gone is treated like an unknown one:
                    // 404, asking the user to run the query again.
                    if (path is null || !System.IO.File.Exists(path))
                    {
                        return Results.NotFound(new { mensaje = "El BLOB ya no está disponible: volvé a ejecutar la consulta." });
                    }

                    (string mime, string ext) = SqlBlobTempStore.DetectarTipo(path);
                    // Se sirve el archivo con el MIME detectado y un nombre sugerido con la extensión que le corresponde.
                    System.IO.FileStream stream = new(
                        path,
                        System.IO.FileMode.Open,
                        System.IO.FileAccess.Read,
                        System.IO.FileShare.Read | System.IO.FileShare.Delete,
                        bufferSize: 4096,
                        options: System.IO.FileOptions.Asynchronous);
                    // Results.File takes ownership of the stream and disposes it once the response
                    // is written, so it is not wrapped in using. FileShare.Delete lets the file be
                    // deleted through another handle while this stream still reads it. Range
                    // processing is off, so the file is always sent whole, named blob plus the
                    // detected extension.
                    return Results.File(stream, contentType: mime, fileDownloadName: "blob" + ext, enableRangeProcessing: false);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "consola/sql/celda/descargar");
                    return Results.BadRequest(new { mensaje = ex.Message });
                }
            })
            .RequireAuthorization(new AuthorizeAttribute
            {
                AuthenticationSchemes = "Bearer",
                Roles = "InternoRoot",
            })
            .WithTags("ConsolaSql");
        }

        /// <summary>
        /// Grants catalog access when the ConsolaSql function is enabled for the caller's own
        /// alias; otherwise only when the requested alias is the caller's. For example, a caller
        /// whose alias claim is Norte, without the function, may read " norte " but not Sur.
        /// </summary>
        private static bool PuedeLeerCatalogo(HttpContext http,
                                              IConfiguration cfg,
                                              string alias)
        {
            // The caller's alias comes from the claims through GetAlias and may be null.
            string? operador = http.User.GetAlias();
            // The function check uses the caller's alias, not the requested one, so an enabled
            // caller may read the catalog of any alias.
            if (FuncionesEmpresaHelper.Habilitada(cfg, "ConsolaSql", operador))
            {
                return true;
            }
            // Both sides are trimmed and compared ignoring case; a null caller alias never equals
            // the requested one, so such a caller is denied unless Habilitada accepted it above.
            return string.Equals(operador?.Trim(), alias.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared body of the commit and rollback routes; confirmar true commits and false rolls
        /// back.
        /// </summary>
        private static async Task<IResult> CerrarTransaccionAsync(ISqlConsoleService svc,
                                                                   Guid sessionId,
                                                                   bool confirmar)
        {
            try
            {
                // On success the status returned by the service goes back unchanged with 200.
                SqlTransactionStatusDTO estado = await svc.CerrarTransaccionAsync(sessionId, confirmar);
                return Results.Ok(estado);
            }
            catch (Exception ex)
            {
                // confirmar is logged as the word commit or rollback, so the two routes can be
                // told apart in the log.
                MyLogger.logger.Error(ex, "consola/sql/transaccion {SessionId} {Accion}", sessionId, confirmar ? "commit" : "rollback");
                // On failure the answer is still 200, with Success false and Open true, so the
                // client keeps treating the transaction as open; the service is not asked for its
                // real state in this branch.
                return Results.Ok(new SqlTransactionStatusDTO
                {
                    Success = false,
                    Open = true,
                    Message = ex.Message,
                });
            }
        }

    }
}
