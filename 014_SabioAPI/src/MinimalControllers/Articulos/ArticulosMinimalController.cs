/*
 * Exposes the article HTTP API as minimal-API routes, and each handler delegates to the articles,
 * ABM, search or activity services resolved from DI. The ABM routes need the Interno role. The
 * catalogue routes accept Interno, Cliente and Vendedor, or Proveedor for the provider search, and
 * some public routes take a store alias from the query string. Authenticated catalogue searches go
 * ExecuteCatalogoSearchAsync → BuscarEnCatalogoAsync: ask the search service for matching article
 * codes, filter the stored catalogue by those codes, and fall back to a description match when
 * that yields nothing. The class keeps no state, and every dependency arrives as a handler
 * parameter.
 */
using Comunes;
using Comunes.Interfaces;
using Comunes.Models.Stock;
using Comunes.Models.Stock.StockDtos;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using NetStandard.Comunes.Models;
using SabioAPI.Configuration;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Search;
using SabioAPI.Services.TiendaActividad;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.DTOModels;
using Microsoft.Net.Http.Headers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;

namespace SabioAPI.MinimalControllers.Articulos
{
    /// <summary>
    /// Holds only static members; the routes exist once Map has run against the application.
    /// </summary>
    public class ArticulosMinimalController
    {
        /// <summary>
        /// Must be called while the WebApplication is being configured, before it starts serving,
        /// because each MapGet/MapPost call adds its route at that point and nothing here registers
        /// routes later.
        /// </summary>
        public static void Map(WebApplication app)
        {
            // === ENDPOINTS ABM ARTÍCULOS ===
            // listado del ABM de artículos
            app.MapGet("/articulos/abm/listado", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([AsParameters] ArticulosABMFiltrosDTO filtros, [FromServices] IArticulosService articulosService) =>
            {
                // The filters are bound from the query string through AsParameters; a failed
                // service response is answered with 400 carrying only the error object, not the
                // wrapper.
                var response = await articulosService.ObtenerArticulosABMAsync(filtros);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });
            // config para la práctica: useCase (CMVART=MVART, CCARART=CARART)
            app.MapGet("/articulos/abm/config", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromQuery] string? useCase, [FromServices] IArticulosAbmService abmService) =>
            {
                // useCase may be null and is passed on unchecked, so the service decides which
                // configuration applies when it is missing.
                var response = await abmService.ObtenerConfigAsync(useCase);
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });
            // lookups (rubros, subrubros, marcas, modelos) para la práctica de abm artículo
            app.MapGet("/articulos/abm/lookups", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromServices] IArticulosAbmService abmService) =>
            {
                // Takes no input; the same success/400 mapping as the other ABM reads applies.
                var response = await abmService.ObtenerLookupsAsync();
                return response.Success
                    ? Results.Ok(response)
                    : Results.BadRequest(response.Error);
            });
            // ficha del artículo (tabla + grilla de listas + obsolmedornes)
            app.MapGet("/articulos/abm/ficha/{codart}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] string codart, [FromServices] IArticulosAbmService abmService) =>
            {
                // Decodes a percent-encoded code before the lookup, so a value like "A%2F10"
                // reaches the service as "A/10".
                codart = Uri.UnescapeDataString(codart);
                var response = await abmService.ObtenerFichaAsync(codart);
                if (response.Success)
                    return Results.Ok(response);
                // Only an error whose StatusCode is 404 becomes Not Found; any other failure,
                // including a null Error, is answered with 400.
                return response.Error?.StatusCode == 404
                    ? Results.NotFound(response.Error)
                    : Results.BadRequest(response.Error);
            });
            // guardar el ABM de artículos
            app.MapPost("/articulos/abm/guardar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] ArticuloABMGuardarRequestDTO request, [FromServices] IArticulosAbmService abmService) =>
            {
                // Answers 200 whatever the outcome, so the client must read the success flag
                // inside the returned response.
                var response = await abmService.GuardarAsync(request);
                return Results.Ok(response);
            });
            // eliminar el ABM de artículos
            app.MapPost("/articulos/abm/eliminar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] ArticuloABMEliminarRequestDTO request, [FromServices] IArticulosAbmService abmService) =>
            {
                // Same as saving: always 200, with the result carried in the body.
                var response = await abmService.EliminarAsync(request);
                return Results.Ok(response);
            });
            // copiar un articulo nuevo y las listas de precio, de ser necesario realizara los calculos 
            app.MapPost("/articulos/abm/copiar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] ArticuloABMCopiarRequestDTO request, [FromServices] IArticulosAbmService abmService) =>
            {
                // The service does the copy and any price recalculation; this handler only wraps
                // the result in 200.
                var response = await abmService.CopiarAsync(request);
                return Results.Ok(response);
            });
            // calcular precios
            app.MapPost("/articulos/abm/calcular-precios", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] ([FromBody] ArticuloABMCalculoPreciosRequestDTO request, [FromServices] IArticulosAbmService abmService) =>
            {
                // The only ABM call here that runs synchronously, so the handler is not async.
                var response = abmService.CalcularPrecios(request);
                return Results.Ok(response);
            });
            // buscador ABM: búsqueda de artículos por código o nombre
            app.MapGet("/articulos/abm/buscar", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromQuery] string? texto, [FromServices] IArticulosAbmService abmService, int take = 30) =>
            {
                // take defaults to 30 when the query string omits it, and texto may be null; both
                // go to the service without further checks.
                var items = await abmService.BuscarArticulosAsync(texto, take);
                return Results.Ok(items);
            });
            // exportar ABM artículos
            app.MapPost("/articulos/abm/imprimir", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromBody] ArticuloABMImprimirRequestDTO request, [FromServices] IArticulosAbmService abmService) =>
            {
                // A missing body is replaced with a default request, so printing without filters
                // still works; a null file from the service is read as a permission refusal.
                var archivo = await abmService.ImprimirListadoAsync(request ?? new ArticuloABMImprimirRequestDTO());
                if (archivo == null)
                {
                    // Answers 403 with a JSON success/message pair instead of a file, so clients
                    // must check the status before treating the body as a PDF.
                    return Results.Json(
                        new { success = false, message = "No se pudo generar el listado (verifique el permiso de impresión)." },
                        statusCode: StatusCodes.Status403Forbidden);
                }
                // The download name carries the server's local time in yyyyMMdd_HHmm form, so two
                // exports in the same minute get the same name.
                return Results.File(
                    archivo,
                    contentType: "application/pdf",
                    fileDownloadName: $"Articulos_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
            });
            // Detalle del artículo para el ABM
            app.MapGet("/articulos/abm/detalle/{codart}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] string codart, [FromServices] IArticulosService articulosService) =>
            {
                // Decodes the route value the same way as the ficha route before it reaches the
                // query.
                codart = Uri.UnescapeDataString(codart);
                try
                {
                    // A null article gives 404; the catch filter below handles only exceptions
                    // that FirebirdEstructuraHelper classifies as a schema mismatch, and every
                    // other exception propagates.
                    var articulo = await articulosService.ObtenerDetalleArticuloABMAsync(codart);
                    return articulo != null ? Results.Ok(articulo) : Results.NotFound();
                }
                catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
                {
                    // Logs the mismatch as a warning with the code, then answers 503 with the
                    // fixed ESTRUCTURA_BASE_DATOS code so the client can tell a schema problem
                    // from a missing article.
                    MyLogger.logger.Warning(ex, "ABM detalle artículo: desajuste de estructura en Firebird. codart={Codart}", codart);
                    return Results.Json(
                        new ArticuloABMEstructuraBaseErrorDTO
                        {
                            Codigo = "ESTRUCTURA_BASE_DATOS",
                            Mensaje = "La estructura de la base de datos no coincide con la versión del ERP. Actualice la base de datos (scripts de migración o versión de MelvaZa)."
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });
            // Listas de precio del artículo para el ABM
            app.MapGet("/articulos/abm/{codart}/listas-precio", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] string codart, [FromServices] IArticulosService articulosService) =>
            {
                // Decodes the code and applies the same 404 and schema-mismatch handling as the
                // detail route.
                codart = Uri.UnescapeDataString(codart);
                try
                {
                    // A null list gives 404; an empty, non-null list is still answered with 200.
                    var listas = await articulosService.ObtenerListasArticuloABMAsync(codart);
                    return listas != null ? Results.Ok(listas) : Results.NotFound();
                }
                catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
                {
                    // Same warning-and-503 path as the detail route, with its own log text to tell
                    // the two apart.
                    MyLogger.logger.Warning(ex, "ABM listas precio artículo: desajuste de estructura en Firebird. codart={Codart}", codart);
                    return Results.Json(
                        new ArticuloABMEstructuraBaseErrorDTO
                        {
                            Codigo = "ESTRUCTURA_BASE_DATOS",
                            Mensaje = "La estructura de la base de datos no coincide con la versión del ERP. Actualice la base de datos (scripts de migración o versión de MelvaZa)."
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });
            // Composición del artículo para el ABM
            app.MapGet("/articulos/abm/{codart}/composicion", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno")] async ([FromRoute] string codart, [FromServices] IArticulosService articulosService) =>
            {
                // Decodes the code and mirrors the detail route's error handling for the
                // composition lookup.
                codart = Uri.UnescapeDataString(codart);
                try
                {
                    var composicion = await articulosService.ObtenerComposicionArticuloABMAsync(codart);
                    return composicion != null ? Results.Ok(composicion) : Results.NotFound();
                }
                catch (Exception ex) when (FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
                {
                    // Schema-mismatch exceptions become 503 here too; other exceptions are not
                    // caught.
                    MyLogger.logger.Warning(ex, "ABM composición artículo: desajuste de estructura en Firebird. codart={Codart}", codart);
                    return Results.Json(
                        new ArticuloABMEstructuraBaseErrorDTO
                        {
                            Codigo = "ESTRUCTURA_BASE_DATOS",
                            Mensaje = "La estructura de la base de datos no coincide con la versión del ERP. Actualice la base de datos (scripts de migración o versión de MelvaZa)."
                        },
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }
            });

            // Get catalogo
            app.MapPost("/elementos/get/{nPagina}/{nRegistros}/{nroCuenta}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([FromRoute] int nPagina, [FromRoute] int nRegistros, [FromRoute] int nroCuenta, [FromBody] FiltroCatalogoRequest filtros, [FromServices] IArticulosService articulosService) =>
            {
                // The route account number is passed as the client account, the pack-codes flag is
                // always false, and the tag comes from the body; a null result gives 404.
                var response = await articulosService.ObtenerCatalogoAsync(filtros, nPagina, nRegistros, nroCuenta, false, filtros.ETIQUETA);
                return response != null
                    ? Results.Ok(response)
                    : Results.NotFound();
            });

            // Catálogo con búsqueda semántica: Typesense primero, fallback a SP (cliente)
            app.MapPost("/catalogo/search", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async (
                [FromBody] CatalogoSearchRequest request,
                [FromServices] ICatalogoSearchService searchService,
                [FromServices] IArticulosService articulosService,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                HttpContext httpContext) =>
                await ExecuteCatalogoSearchAsync(request, searchService, articulosService, httpContext, configuration,
                    registrarUsoProveedor: false));

            // Búsqueda de catálogo del proveedor
            app.MapPost("/catalogo/search/proveedor", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Proveedor")] async (
                [FromBody] CatalogoSearchRequest request,
                [FromServices] ICatalogoSearchService searchService,
                [FromServices] IArticulosService articulosService,
                [FromServices] Microsoft.Extensions.Configuration.IConfiguration configuration,
                HttpContext httpContext) =>
                await ExecuteCatalogoSearchAsync(request, searchService, articulosService, httpContext, configuration,
                    registrarUsoProveedor: true));
            // Endpoints públicos: catálogo de destacados, lectura
            app.MapGet("public/catalogo/destacados", async (
                [FromQuery] string? alias,
                [FromServices] IArticulosService articulosService,
                int limite = 100) =>
            {
                // Has no Authorize attribute, so the alias in the query string is what selects the
                // store, and it is required.
                if (string.IsNullOrWhiteSpace(alias))
                    return Results.BadRequest("El parámetro 'alias' es requerido.");
                // The alias is trimmed and lowercased, and limite is clamped: 500 becomes 150 and
                // 0 becomes 1.
                var destacados = await articulosService.ObtenerDestacadosPublicosAsync(alias.Trim().ToLowerInvariant(), Math.Clamp(limite, 1, 150));
                return Results.Ok(destacados);
            });

            // Catálogo público con búsqueda. El body acepta query (texto libre) y/o marcaId.
            app.MapPost("public/catalogo/search", async (
                [FromQuery] string? alias,
                [FromBody] PublicCatalogoSearchRequest request,
                [FromServices] ICatalogoSearchService searchService,
                [FromServices] IArticulosService articulosService) =>
            {
                // Public search with no Authorize attribute; alias and body are checked before any
                // search work starts.
                if (string.IsNullOrWhiteSpace(alias))
                    return Results.BadRequest("El parámetro 'alias' es requerido.");
                if (request == null)
                    return Results.BadRequest("El body es requerido.");

                // Text counts only after trimming and from two characters on: "  a " gives "a",
                // which with no MarcaId is rejected with 400.
                var q = (request.Query ?? string.Empty).Trim();
                var hasText = q.Length >= 2;
                // The pattern is false for a null MarcaId as well as for zero or negative values.
                var hasMarca = request.MarcaId is > 0;
                if (!hasText && !hasMarca)
                    return Results.BadRequest("Indique 'query' (al menos 2 caracteres) o 'marcaId' (> 0).");

                // Page is raised to at least 1 and pageSize kept within 1–150, for example
                // PageSize 0 becomes 1.
                var aliasClean = alias.Trim().ToLowerInvariant();
                var page = Math.Max(1, request.Page);
                var pageSize = Math.Clamp(request.PageSize, 1, 150);

                // With only a brand, "*" asks the search service for every document, leaving the
                // brand filter to narrow the set.
                var searchQuery = hasText ? q : "*";
                var marcaNum = hasMarca ? request.MarcaId!.Value : (int?)null;
                // Brand numbers that don't fit a short are not sent to the search service: MarcaId
                // 40000 gives marcTs null, but marcaNum 40000 still reaches the catalogue query.
                var marcTs = marcaNum is > 0 and <= short.MaxValue ? (short)marcaNum.Value : (short?)null;
                // Availability is checked per alias, so one store can use the search service while
                // another uses the stored-procedure path.
                var useTs = await searchService.EstaDisponibleAsync(aliasClean);

                if (useTs)
                {
                    // topK is fixed at 500 here, unlike the authenticated search, which reads it
                    // from configuration.
                    var codArticulos = await searchService.BuscarAsync(aliasClean, searchQuery, topK: 500, marc: marcTs);
                    // An empty code list returns an empty page at once; this route does not retry
                    // by description the way BuscarEnCatalogoAsync does.
                    if (codArticulos.Count == 0)
                        return Results.Ok(new { data = Array.Empty<object>(), count = 0 });
                    // The catalogue query pages over the codes the search service returned, and
                    // the brand number is applied there as well.
                    var (items, count) = await articulosService.ObtenerCatalogoPublicoAsync(
                        aliasClean, codArticulos, page, pageSize, marcaNumero: marcaNum);
                    return Results.Ok(new { data = items, count });
                }
                else
                {
                    // Without the search service, the free text (only when it passed the length
                    // check) and the brand go straight to the catalogue query.
                    var (items, count) = await articulosService.ObtenerCatalogoPublicoAsync(
                        aliasClean, null, page, pageSize,
                        queryFallback: hasText ? q : null,
                        marcaNumero: marcaNum);
                    return Results.Ok(new { data = items, count });
                }
            }); 
            
            // Obtener imágenes por codart (público; alias desde query)
            app.MapGet("public/catalogo/imagenes", async (
                [FromQuery] string? alias,
                [FromQuery] string? codart,
                [FromServices] IArticulosService articulosService) =>
            {
                // Both parameters are required; codart is only trimmed, not percent-decoded as on
                // the authenticated routes.
                if (string.IsNullOrWhiteSpace(alias))
                    return Results.BadRequest("El parámetro 'alias' es requerido.");
                if (string.IsNullOrWhiteSpace(codart))
                    return Results.BadRequest("El parámetro 'codart' es requerido.");

                // The result is answered with 200 whether or not any images were found.
                var imagenes = await articulosService.ObtenerImagenesCatalogoPublicoAsync(
                    alias.Trim().ToLowerInvariant(),
                    codart.Trim());
                return Results.Ok(imagenes);
            });
            // imagenes
            app.MapGet("imagenes/codart/{codart}", [Authorize(AuthenticationSchemes = "Bearer", Roles = "Interno,Cliente,Vendedor")] async ([FromRoute] string codart, [FromServices] IArticulosService articulosService) =>
            {
                // Any exception from decoding or the lookup falls to the catch below and becomes a
                // 500 problem response.
                try
                {
                    // Decodificar el código del artículo (por si viene codificado desde el frontend)
                    codart = Uri.UnescapeDataString(codart);

                    // Unlike the public image route, a null or empty list here becomes 404 with a
                    // message naming the code.
                    var imagenes = await articulosService.ObtenerImagenesPorCodArtAsync(codart);

                    if (imagenes != null && imagenes.Count > 0)
                    {
                        return Results.Ok(imagenes);
                    }
                    else
                    {
                        return Results.NotFound(new { message = $"No se encontraron imágenes para el artículo {codart}" });
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged with the code, while the client receives only a
                    // generic message.
                    MyLogger.logger.Error(ex, "Error al obtener imágenes para el artículo {codart}", codart);
                    return Results.Problem("Error interno del servidor");
                }
            });
        }

        // Búsqueda en Typesense (si está disponible) y consulta del catálogo con los códigos obtenidos
        public static async Task<Comunes.Models.Stock.StockDtos.ProductoResponseDTO> BuscarEnCatalogoAsync(
            string alias,
            CatalogoSearchRequest request,
            ICatalogoSearchService searchService,
            IArticulosService articulosService,
            Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            // topK comes from configuration and caps how many codes the search service returns
            // before the catalogue query pages over them.
            var topK = TypesenseCatalogSearchOptions.GetCatalogSearchTopK(configuration);
            var page = Math.Max(1, request.Page);
            // Pages here are capped at 100, below the public route's 150; page 0 or negative
            // becomes 1.
            var pageSize = Math.Clamp(request.PageSize, 1, 100);
            // An explicit Depositos list wins; otherwise a single Deposito is wrapped, so Deposito
            // 3 with no list gives [3], and with neither the filter is null.
            var depositosSearch = request.Depositos ?? (request.Deposito.HasValue ? new List<short> { request.Deposito.Value } : null);

            // Nullable numeric filters that the catalogue query needs as values default to 0 here
            // (product type, discount type, stock flag).
            var filtros = new FiltroArticulosModel
            {
                DEPOSITO = request.Deposito,
                DEPOSITOS = depositosSearch,
                VALU = request.Valu,
                MONE = request.Mone,
                NLIS = request.Nlis,
                CLI_DTOS = request.CliDtos,
                RUBR = request.Rubr,
                SUBR = request.Subr,
                MARC = request.Marc,
                MODE = request.Modelo,
                TPRODUC = request.TipoProd ?? 0,
                ESLIQUI = request.Esliqui,
                TDESCUE = request.TDescue ?? 0,
                V_MSTK = request.VMstk ?? 0,
                ATRIB_NUM = request.AtribNumero,
                ATRIB_OPCION = request.AtribOpcion,
                INCLUIR_NOWEB = request.IncluirNoWeb,
                ES_COMPRAS = request.EsCompras
            };

            // término de búsqueda como fallback
            var descriFallback = request.Query.Replace(" ", "+").Trim('+');
            // Vendedores/internos pueden incluir artículos web = 'N'
            if (request.IncluirNoWeb || request.IncluirCodigosPack)
            {
                // Searches that include non-web articles or pack codes skip the search service and
                // match by description. The fallback term has its spaces replaced and edge plus
                // signs trimmed, so "  filtro aceite " becomes "filtro+aceite".
                filtros.DESCRI = descriFallback;
                var catalogoNoWeb = await articulosService.ObtenerCatalogoAsync(filtros, page, pageSize, request.CliDtos, request.IncluirCodigosPack, request.Etiqueta);
                // A null catalogue on this branch is replaced with an empty response, unlike the
                // final return below.
                return catalogoNoWeb ?? new Comunes.Models.Stock.StockDtos.ProductoResponseDTO { TotalCount = 0 };
            }

            // Availability is checked per alias before any search request is made.
            var useTypesense = await searchService.EstaDisponibleAsync(alias);
            List<string> codArticulos;

            if (useTypesense)
            {
                // The structured filters go to the search service as well as into filtros, so both
                // sides narrow the result the same way.
                codArticulos = await searchService.BuscarAsync(
                    alias,
                    request.Query,
                    topK,
                    request.Rubr,
                    request.Subr,
                    request.Marc,
                    request.Modelo,
                    request.TipoProd,
                    request.Esliqui);

                // Matching codes restrict the catalogue query to those articles; no codes means
                // the description term is used instead.
                if (codArticulos.Count > 0)
                {
                    filtros.CODARTS = codArticulos;
                }
                else
                {
                    // With no codes from the search service, the catalogue falls back to the
                    // description match.
                    filtros.DESCRI = descriFallback;
                }
            }
            else
            {
                // fallback si typesense no está disponible
                filtros.DESCRI = descriFallback;
            }

            // Runs with whichever filter was chosen: the code list or the description.
            var catalogo = await articulosService.ObtenerCatalogoAsync(filtros, page, pageSize, request.CliDtos, request.IncluirCodigosPack, request.Etiqueta);

            // si los códigos de Typesense no devuelven nada, reintentar por descripción
            if (catalogo == null || catalogo.TotalCount == 0)
            {
                // The retry runs only when the first query used codes and there is a non-empty
                // term; when the description was already used there is nothing left to try.
                if (filtros.CODARTS != null && filtros.CODARTS.Count > 0 && !string.IsNullOrEmpty(descriFallback))
                {
                    // The code list is cleared so the retry filters by description only.
                    filtros.CODARTS = null;
                    filtros.DESCRI = descriFallback;
                    catalogo = await articulosService.ObtenerCatalogoAsync(filtros, page, pageSize, request.CliDtos, request.IncluirCodigosPack, request.Etiqueta);
                }
            }

            // destacar coincidencia exacta de código
            var listaProductos = catalogo?.ListaProductos;
            // Marking runs only on a non-empty product list, so a null or empty result skips it.
            if (listaProductos is { Count: > 0 })
                CoincidenciaExactaCatalogo.Marcar(request.Query, listaProductos);

            // May return null when the catalogue query returns null; ExecuteCatalogoSearchAsync
            // turns that into an empty response.
            return catalogo;
        }

        /// <summary>
        /// Ejecuta búsqueda de catálogo y registra actividad de tienda (usuario / proveedor).
        /// </summary>
        private static async Task<IResult> ExecuteCatalogoSearchAsync(
            CatalogoSearchRequest request,
            ICatalogoSearchService searchService,
            IArticulosService articulosService,
            HttpContext httpContext,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            bool registrarUsoProveedor)
        {
            // A null, empty or whitespace query is rejected before the claims are read.
            if (string.IsNullOrWhiteSpace(request.Query))
                return Results.BadRequest("Query no puede estar vacía");

            // The store alias comes from the token's "Alias" claim, lowercased; without it the
            // request is refused with 401.
            string? dominioCliente = httpContext.User.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // The role check that follows rebuilds the record with IncluirNoWeb false for any
            // caller who is neither Interno nor Vendedor, so a Cliente asking for non-web articles
            // is silently restricted.
            if (string.IsNullOrEmpty(dominioCliente))
                return Results.Unauthorized();

            // Solo vendedores/internos pueden incluir artículos web = 'N'
            if (!httpContext.User.IsInRole("Interno") && !httpContext.User.IsInRole("Vendedor"))
                request = request with { IncluirNoWeb = false };

            // Computed here only for logging and for the activity check; BuscarEnCatalogoAsync
            // works out its own page from the request.
            var page = Math.Max(1, request.Page);
            if (registrarUsoProveedor)
            {
                // Provider usage is logged at warning level with the query length, not the text,
                // along with the clamped page size and the configured topK.
                MyLogger.logger.Warning(
                    "[CatalogoSearchProveedor] uso alias={Alias} queryLen={QueryLen} page={Page} pageSize={PageSize} topK={TopK}",
                    dominioCliente,
                    request.Query.Length,
                    page,
                    Math.Clamp(request.PageSize, 1, 100),
                    TypesenseCatalogSearchOptions.GetCatalogSearchTopK(configuration));
            }

            // The alias from the token is what selects the store for both the search service and
            // the catalogue.
            ProductoResponseDTO? resultado = await BuscarEnCatalogoAsync(
                dominioCliente, request, searchService, articulosService, configuration);

            // Activity is recorded only for non-provider searches on the first page, with a raw
            // PageSize over 5 and neither non-web articles nor pack codes, so paging through
            // results or small lookups are not logged as searches.
            if (!registrarUsoProveedor
                && page == 1
                && request.PageSize > 5
                && !request.IncluirNoWeb
                && !request.IncluirCodigosPack)
            {
                // Resolved from the request's services only when a record is about to be written.
                var registro = httpContext.RequestServices.GetRequiredService<ITiendaActividadRegistro>();
                // An account of 0 or less is recorded as null; the result count falls back to 0
                // when the search returned null.
                registro.Registrar(httpContext, new TiendaEventoNuevo(
                    Tipo: "BUSQUEDA",
                    Cuenta: request.CliDtos > 0 ? request.CliDtos : null,
                    Codart: null,
                    Importe: null,
                    Cantidad: null,
                    Texto: request.Query.Trim(),
                    Resultado: resultado?.TotalCount ?? 0,
                    Datos: FiltrosDeLaBusqueda(request)));
            }

            // A null result is still answered with 200 and an empty response whose TotalCount is
            // 0.
            return Results.Ok(resultado ?? new ProductoResponseDTO { TotalCount = 0 });
        }

        // Filtros aplicados en la búsqueda, serializados para el registro de actividad
        private static string? FiltrosDeLaBusqueda(CatalogoSearchRequest r)
        {
            // Only filters that were actually applied are kept: Rubr 4 with Esliqui 1 gives
            // {"rubro":4,"liquidacion":true}, and a search with no filters returns null instead of
            // an empty JSON object.
            var d = new Dictionary<string, object?>();
            if (r.Rubr is > 0) d["rubro"] = r.Rubr;
            if (r.Subr is > 0) d["subrubro"] = r.Subr;
            if (r.Marc is > 0) d["marca"] = r.Marc;
            if (r.Modelo is > 0) d["modelo"] = r.Modelo;
            if (r.TDescue is > 0) d["oferta"] = r.TDescue;
            // Liquidation and stock are stored as true flags rather than their numeric values.
            if (r.Esliqui is > 0) d["liquidacion"] = true;
            if (r.VMstk is > 0) d["conStock"] = true;
            if (!string.IsNullOrWhiteSpace(r.Etiqueta)) d["etiqueta"] = r.Etiqueta.Trim();
            // Keys keep the insertion order of the checks above, so the same filters always
            // produce the same JSON text.
            return d.Count > 0 ? JsonSerializer.Serialize(d) : null;
        }
    }
}
