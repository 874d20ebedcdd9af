/*
 * Serves article catalog reads for one tenant database, which is chosen by an alias. Most public
 * methods read that alias from the current user's "Alias" claim, while the two image loaders take
 * it as an argument. Each call opens its own context from the factory and disposes it before
 * returning. The catalog listing runs in stages: it filters V_Catalogo, resolves the page's
 * codarts, reloads those rows and builds products, through EntityPaginator when it applies. It
 * then removes duplicates, caps the list to the page size and prices it through PreciosService,
 * using a forced list position from PCATALOGOFORZADO or the standard pipeline. Other methods
 * resolve a scanned code to enabled article lines, list image ids and sizes through Dapper, page
 * the ABM list behind a five-minute cache, and build the stock element query and its capped
 * export, which feeds the PDF builder.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Linq;
using System.Net.Http;
using Comunes;
using Comunes.Models.Stock;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using SabioAPI.Services.Stock;
using SabioDbContext;
using QuataTia.DTOs.Stock;
using QuataTia.DTOs.Stock.ConsultaElementos;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Catalogo;
using System.Text.Json;
using ProductoResponseDTO = Comunes.Models.Stock.StockDtos.ProductoResponseDTO;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        private readonly IConfiguration _config;
        private readonly ICacheService CacheService;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IStockService _stockService;
        private readonly IStockReglasService _stockReglasService;
        private readonly IPreciosService _preciosService;
        /// <summary>
        /// Used with the other injected services; the constructor only stores them and does no work
        /// of its own.
        /// </summary>
        private readonly IStockDisponibleSnapshotService _stockDisponibleSnapshotService;

        /// <summary>
        /// Row cap for the stock export: with 12000 matching articles, only the first 5000 by
        /// Codart are loaded and listed.
        /// </summary>
        private const int MaxFilasExportacionStock = 5000;
        // Límite conservador para no monstruosificar el In() de Firebird.
        private const int MaxCodartsPorLoteFirebird = 400;

        public ArticulosService(IConfiguration configuration,
            ICacheService cacheService,
            IHttpContextAccessor httpContextAccessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IStockService stockService,
            IStockReglasService stockReglasService,
            IPreciosService preciosService,
            IStockDisponibleSnapshotService stockDisponibleSnapshotService)
        {
            _config = configuration;
            CacheService = cacheService;
            _sabioDbContextFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
            _stockService = stockService;
            _stockReglasService = stockReglasService;
            _preciosService = preciosService;
            _stockDisponibleSnapshotService = stockDisponibleSnapshotService;
        }

        /// <summary>
        /// Returns one page of catalog products. It pages codarts first and reloads only their
        /// rows, so the heavy row query stays limited to the page. TotalCount is the number of
        /// reloaded rows for those codarts, and TotalPaginas is always 1 in the result built here.
        /// </summary>
        public async Task<ProductoResponseDTO> ObtenerCatalogoAsync(FiltroArticulosModel filtros = null,
            int nroPagina = 0,
            int nRegistros = 100,
            int nroCuenta = 0,
            bool incluirCodigosPack = false,
            string etiqueta = null)
        {
            try
            {
                // Lowercased with ToLower; the result is null when there is no HttpContext or no
                // Alias claim, and that null goes to the context factory as is.
                var alias = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                using (var _db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                // The first LinksXTipo row of type 'I' gives the image base URL. When there is
                // none, urlImg is null and is passed on to the product mapping as null.
                var linkImg = await _db.LinksXTipo.AsNoTracking().FirstOrDefaultAsync(l => l.Tipo == 'I');
                string urlImg = linkImg?.Link;

                // ── Query base sobre V_Catalogo ───────────────────────────────
                IQueryable<V_CatalogoModel> query = QueryCatalogo(_db, filtros);

                // ── Filtro por etiqueta ──
                if (!string.IsNullOrWhiteSpace(etiqueta))
                {
                    // The tag is applied by code only when filtros is null or has no Rid and none
                    // of SoloCodart, ConResultado, SoloNuevos, ConFoto or OfertaDelPeriodo set to
                    // true. Otherwise the filters are reapplied by name.
                    var etiquetaTrim = etiqueta.Trim();
                    var ningunModificadorTerminoSecundario = filtros == null
                        || (filtros.Rid == 0 && !filtros.SoloCodart.GetValueOrDefault()
                            && !filtros.ConResultado.GetValueOrDefault() && !filtros.SoloNuevos.GetValueOrDefault()
                            && !filtros.ConFoto.GetValueOrDefault() && !filtros.OfertaDelPeriodo.GetValueOrDefault());

                    if (ningunModificadorTerminoSecundario)
                    {
                        // CODIGO.EXACTO changes the caller's filtros object. Its DESCRI (article text) is
                        // cleared before paging, so later use of the same filtros sees the text
                        // filter removed.
                        if (etiquetaTrim == "CODIGO.EXACTO")
                        {
                            // Con CODIGO.EXACTO se remueve el filtro de texto de artículo
                            // antes de resolver la paginación por código.
                            if (filtros != null)
                                filtros.DESCRI = null;
                        }
                        else
                        {
                            // A tag other than CODIGO.EXACTO narrows the base query itself, so the
                            // codart paging and the second row query both see it.
                            query = AplicarFiltroEtiquetaCodigo(query, etiquetaTrim);
                        }
                    }
                    else
                    {
                        // Etiqueta combinada con otros filtros => búsqueda por código.
                        // Skipear codart + campos de código de la whitelist.
                        var emptyModel = new V_CatalogoModel();
                        // Codart and every property PreciosService.EsCampoCodigo accepts form the
                        // skip list, so ApplyFiltersByName applies filtros to the remaining
                        // V_Catalogo properties only.
                        var skipProps = typeof(V_CatalogoModel).GetProperties()
                            .Where(p => p.Name.Equals("Codart", StringComparison.OrdinalIgnoreCase)
                                     || PreciosService.EsCampoCodigo(p.Name))
                            .ToList();
                        // The empty model and the "Modelo" name go to ApplyFiltersByName together
                        // with filtros and the skip list; the returned query replaces the base
                        // query for every later step.
                        query = query.ApplyFiltersByName(emptyModel, "Modelo", filtros, skipProps);
                    }
                }

                // ── Paginación: obtener solo los codart de la página ──────
                string etiquetaParaBusqueda = string.IsNullOrWhiteSpace(etiqueta) ? null : etiqueta.Trim();
                // Resolves only the codarts of the requested page. The later Contains compares
                // each row's Codart uppercased, so a row matches only when its uppercased code is
                // in this list.
                var codarts = await ObtenerPaginadoCodartsAsync(
                    _db,
                    query,
                    filtros,
                    nroPagina,
                    nRegistros,
                    nroCuenta,
                    incluirCodigosPack,
                    etiquetaParaBusqueda);
                
                // An empty page returns before the row query, the paginator and pricing run,
                // leaving TotalCount and the paging fields at their defaults.
                if (!codarts.Any())
                    return new ProductoResponseDTO { ListaProductos = new List<Producto>() };

                // ── Segunda query: traer solo los códigos de la página ───
                var data = await query
                    .Where(x => x.Codart != null && codarts.Contains(x.Codart.ToUpper() + string.Empty))
                    .ToListAsync();
                
                // ── Construir el listado final ────────
                var productos = new List<Producto>();

                // The paginator path runs only on page 0 or 1, with filtros present, no Rid, no
                // promotion, SoloCodart not true, and a first entry in CODARTS.
                if ((nroPagina == 0 || nroPagina == 1) && filtros != null && 
                    (filtros.Rid == 0 && filtros.EsPromocion != true && 
                    (filtros.SoloCodart == false || filtros.SoloCodart == null)))
                {
                    // The first CODARTS entry, uppercased, is the paginator's search field. A null
                    // or empty CODARTS list gives null here and skips the paginator.
                    var encodart = filtros?.CODARTS?.FirstOrDefault()?.ToUpper();
                    if (encodart != null)
                    {
                        // TotalRegistros counts the whole filtered query, not just this page. With
                        // 250 matches and nRegistros 100, TotalPaginas is ceiling(2.5) = 3.
                        PaginadorData paginadorData = new PaginadorData();
                        paginadorData.tablaBase = typeof(V_CatalogoModel);
                        paginadorData.filtrosPrincipales = filtros;
                        paginadorData.queryFiltrado = query;
                        paginadorData.TotalRegistros = await query.CountAsync();
                        paginadorData.TotalPaginas = (int)Math.Ceiling((double)paginadorData.TotalRegistros / nRegistros);
                        paginadorData.PaginaActual = nroPagina;
                        paginadorData.porPagina = nRegistros;
                        paginadorData.campoBusqueda = encodart;
                        paginadorData.paginaPost = PaginaPost.Si;
                        paginadorData.filtrosSecundarios = new FiltroArticulosModel();
                        paginadorData.filtrosSecundarios.Cod1List = new List<string>();
                        paginadorData.filtrosSecundarios.Cod2List = new List<string>();
                        // The paginator keeps the filtered query, the filters and empty secondary
                        // Cod1 and Cod2 lists, and it receives the already loaded page rows along
                        // with them.
                        EntityPaginator paginador = new EntityPaginator(paginadorData);

                        // The paginator's products go into the list first, so in the duplicate
                        // removal below they win over the plain row mapping for the same CODART.
                        productos = paginador.GenerarPaginadoCatalogo(query, data, urlImg, alias, nroCuenta, filtros);
                    }
                }

                // Turns a null paginator result into an empty list, so the checks and AddRange
                // below never see null.
                if (productos?.Count == 0 || productos == null)
                {
                    productos = new List<Producto>();
                }
                if (productos?.Count == 0)
                {
                    // Paginar is called only when the paginator path produced nothing, which
                    // covers both a skipped paginator and an empty result from it.
                    Paginar(data, nroPagina, nRegistros, query);
                }

                // Every reloaded row is mapped and appended after any paginator products. GroupBy
                // then keeps the first product per CODART, in first-appearance order.
                var productosModel = data.Select(x => x.ToProductoModel(urlImg, alias, filtros, nroCuenta));
                productos.AddRange(productosModel);

                // Quitar duplicados según código
                productos = productos.GroupBy(p => p.CODART)
                                     .Select(g => g.First())
                                     .ToList();

                // Sólo lo que aplica la paginación actual (nroPagina y nRegistros)
                if (productos.Count > nRegistros)
                    productos = productos.Take(nRegistros).ToList();

                // Pricing runs after the cap, so at most nRegistros products are priced. It can
                // return an empty list when none of them gets a price, and the response then
                // carries that empty list.
                productos = await SetearPreciosConSabioDbContextAsync(_db, alias, productos, nroCuenta);

                MyLogger.logger.Information($"Resultado de la consulta de productos exitoso");

                return new ProductoResponseDTO
                {
                    ListaProductos = productos,
                    TotalCount = data.Count,
                    PaginaActual = nroPagina,
                    TotalPaginas = 1,
                };
                } // cierre del using — DbContext se libera cuando la query ya terminó
            }
            catch (Exception ex)
            {
                // Logs and rethrows; the using block has already disposed the context by this
                // point.
                MyLogger.logger.Error(ex, "Error en el método ObtenerCatalogoAsync");
                throw;
            }
        }

        /// <summary>
        /// Resuelve un código escaneable del cliente (GTIN-8/12/13/14 por prefijo o código propietario)
        /// contra V_Catalogo y devuelve las líneas de artículo habilitadas que coinciden.
        /// </summary>
        public async Task<ArticuloCatalogoMatchDTO> BuscarArticuloCatalogoPorCodigoAsync(
            string codigo,
            bool incluirCodigosPack = false)
        {
            // Returns null when the alias is missing, when no catalog line matches, or when every
            // line is dropped by the pack and state filter. Exceptions are logged and rethrown.
            try
            {
                var aliasFuente = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
                // A missing alias gives null here rather than an error response.
                if (string.IsNullOrWhiteSpace(aliasFuente))
                {
                    MyLogger.logger.Warning("BuscarArticuloCatalogoPorCodigoAsync: alias ausente en el HttpContext.");
                    return null;
                }

                var alias = aliasFuente.Trim().ToLowerInvariant();
                MyLogger.logger.Information(
                    "BuscarArticuloCatalogoPorCodigoAsync: Iniciando búsqueda por código. Alias={Alias}, Codigo={Codigo}, IncluirPack={IncluirPack}",
                    alias, codigo, incluirCodigosPack);
                using (var db = _sabioDbContextFactory.CreateDbContext(alias))
                {

                    // A null codigo throws here, inside the try, so it is logged and rethrown.
                    string codigoNormalizado = codigo.Trim().ToLowerInvariant();

                    // Detectar si se escaneó un código de barras GTIN-8/12/13/14 puro.
                    // Si es así, se matchea por tipoCodigo=0 (barras estándar).
                    // Si no, se considera un código propietario (Cod1/Cod2/Referencia/EAN del fabricante).
                    bool esGtinPuro = GtinHelper.EsGtinConValidoNumerico(codigoNormalizado) == true 
                        && codigoNormalizado.Length >= 8 
                        && codigoNormalizado.All(char.IsDigit);

                    // A code counts as a pure GTIN only when GtinHelper accepts it, it is at least
                    // 8 characters long and every character is a digit. For example, "ab12345678"
                    // takes the proprietary path.
                    var q = QueryCatalogo(db, null);
                    if (esGtinPuro)
                    {
                        // The root comes from the raw codigo, not the trimmed one. A line matches
                        // when it has barcode type 0 and either its barrasGtin contains the root
                        // or its barras contains the normalized code; an exact Codbar equal to the
                        // normalized code also matches.
                        var gtinRaiz = GtinHelper.ObtenerRaiz(codigo);
                        q = q.Where(x =>
                            (x.tipoBarra == 0 &&
                            ((x.barrasGtin != null && x.barrasGtin.ToLower().Contains(gtinRaiz.ToLower())) ||
                            x.barras.ToLower().Contains(codigoNormalizado))) || x.Codbar == codigoNormalizado);
                    }
                    else
                    {
                        // A proprietary code matches as a case-insensitive substring of Cod1,
                        // Cod2, Referencia or barrasPropietario on lines that have a Codart.
                        q = q
                            .Where(x =>
                                x.Codart != null
                                && (x.Cod1.ToLower().Contains(codigoNormalizado)
                                    || x.Cod2.ToLower().Contains(codigoNormalizado)
                                    || x.Referencia.ToLower().Contains(codigoNormalizado)
                                    || x.barrasPropietario.ToLower().Contains(codigoNormalizado)));
                    }

                    // The projected codart is CodartOmas unless that is null, empty or "SIN
                    // CODIGO", in which case Codart is used. Estado and SFotoArt become booleans
                    // from the strings "TRUE" and "N". Distinct drops lines that are equal in
                    // every projected field.
                    var lineas = await q
                        .Select(x => new
                        {
                            codart = x.CodartOmas == null || x.CodartOmas == "" || x.CodartOmas == "SIN CODIGO" ? x.Codart : x.CodartOmas,
                            esPack = x.EsPack == true,
                            estado = x.Estado == "TRUE",
                            sFotoArt = x.SFotoArt == "N",
                            x.Descri,
                            x.barrasGtin,
                            x.barrasPropietario,
                            x.barras
                        })
                        .Distinct()
                        .ToListAsync();

                    if (lineas.Count == 0)
                    {
                        MyLogger.logger.Information("BuscarArticuloCatalogoPorCodigoAsync: No se encontraron artículos en V_Catalogo para el código {Codigo}.", codigo);
                        return null;
                    }

                    // Only the GTIN path filters ModeloBarras. On the proprietary path the query
                    // stays unfiltered, so every ModeloBarras row is loaded and matched in memory
                    // below.
                    var query = db.ModeloBarras.AsNoTracking();
                    var codigoConsistido = codigoNormalizado;
                    if (esGtinPuro)
                    {
                        var gtinRaiz = GtinHelper.ObtenerRaiz(codigo);
                        query = query.Where(x => x.Tipo == 0 &&
                            (x.Gtin.ToLower().Contains(gtinRaiz.ToLower()) || x.Barras.Contains(codigoConsistido)));
                    }

                    // Despite the list's name, it holds every loaded barcode row. Its Estado is
                    // true when Habilitado is not "S", that is, when the barcode is not enabled.
                    var barrasNoHabilitadas = await query
                        .Select(x => new
                        {
                            Codart = x.CodArt,
                            IdBarra = x.Id,
                            Estado = x.Habilitado != "S"
                        })
                        .Distinct()
                        .ToListAsync();

                    // Anonymous types compare by value, so each distinct line is one key. Every
                    // line starts with an empty Quita text.
                    var quitas = lineas.ToDictionary(l => l, l => string.Empty);

                    // Replicar la lógica de casado en memoria.
                    foreach (var linea in lineas)
                    {
                        if (esGtinPuro)
                        {
                            // This is the first barcode row whose Codart equals the line's
                            // resolved codart.
                            var codartRelacionado = barrasNoHabilitadas
                                .FirstOrDefault(x => x.Codart == linea.codart);

                            // This is the first barcode row whose Codart is a valid GTIN equal to
                            // the line's barrasGtin formatted by AplicarFormatoGtin.
                            var codartBarraNoHabilitada = barrasNoHabilitadas
                                .FirstOrDefault(x => GtinHelper.EsGtinConValido(x.Codart) && x.Codart == GtinHelper.AplicarFormatoGtin(linea.barrasGtin));

                            // Si el código coincide con el código del artículo, y el código no está habilitado
                            // (pero el artículo SÍ), marcar como quita
                            if (codigoNormalizado == codartRelacionado?.Codart?.ToLower()
                                    && linea.estado
                                    && codartBarraNoHabilitada != null
                                    && codartBarraNoHabilitada.Estado)
                            {
                                // A Quita text is set only when the line's estado is true, so such
                                // lines pass the filter below and carry their Quita into the
                                // result.
                                quitas[linea] = "QUITAR!!!! " + codartBarraNoHabilitada.Codart;
                            }
                        }
                        else // Codigo propietario
                        {
                            // Si el código coincide con el código del artículo, y el código no está habilitado
                            // (pero el artículo SÍ), marcar como quita
                            var codartsPropietario = barrasNoHabilitadas
                                .Where(x => GtinHelper.EsGtinConValidoNumerico(x.Codart) == false
                                        && ((linea.barrasPropietario != null && x.Codart.ToLower().Contains(linea.barrasPropietario.ToLower()))
                                            || (linea.barras != null && x.Codart.ToLower().Contains(linea.barras.ToLower())))
                                        && linea.codart.ToLower().Contains(x.Codart.ToLower()));

                            // When several barcode rows match an active line, the last one in the
                            // list sets its Quita text.
                            foreach (var codartNoHabilitado in codartsPropietario)
                            {
                                if (linea.estado)
                                {
                                    quitas[linea] = "QUITAR!!!! " + codartNoHabilitado.Codart;
                                }
                            }


                        }
                    }

                    // Lines with a false estado are always dropped. Pack lines are dropped unless
                    // incluirCodigosPack is true, and that parameter decides nothing else.
                    var lineasFiltradas = lineas
                        .Where(x => (incluirCodigosPack == false && x.esPack == false || incluirCodigosPack == true)
                                && x.estado)
                        .ToList();

                    if (lineasFiltradas.Count == 0)
                        return null;

                    // Codart and Descri come from the first surviving line in query order. Every
                    // surviving line is listed with its Quita text, which stays empty when no
                    // disabled barcode matched it.
                    return new ArticuloCatalogoMatchDTO
                    {
                        Codigo = codigo,
                        Codart = lineasFiltradas[0].codart,
                        Descri = lineasFiltradas[0].Descri,
                        MetodoBusqueda = esGtinPuro ? "Código de barras" : "Código propietario",
                        Total = lineasFiltradas.Count,
                        Lineas = lineasFiltradas.Select(l => new ArticuloCatalogoMatchLineaDTO
                        {
                            Codart = l.codart,
                            EsPack = l.esPack,
                            Estado = l.estado,
                            SFotoArt = l.sFotoArt,
                            Quita = quitas[l]
                        }).ToList()
                    };
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "BuscarArticuloCatalogoPorCodigoAsync: error. Codigo={Codigo}", codigo);
                throw;
            } 
        }

        /// <summary>
        /// Reads one image's bytes by number for the given alias. It returns the bytes with their
        /// length, or (null, 0) when the image is missing or empty, and also on any exception,
        /// which is logged but not rethrown.
        /// </summary>
        public async Task<(byte[] ImageBytes, long Size)> LoadObtenerImagenConTamanioAsync(string alias, int nroImagen)
        {
            try
            {
                using var _db = _sabioDbContextFactory.CreateDbContext(alias);

                var imagenBytes = await _db.Imagenes
                    .AsNoTracking()
                    .Where(i => i.Numero == nroImagen)
                    .Select(i => i.Imagen)
                    .FirstOrDefaultAsync();

                if (imagenBytes != null && imagenBytes.Length > 0)
                {
                    long size = imagenBytes.Length;
                    return (imagenBytes, size);
                }

                return (null, 0);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "LoadObtenerImagenConTamanio: Error - Alias: '{alias}', NroImagen: {nroImagen}",
                    alias, nroImagen);
                return (null, 0);
            }
        }

        /// <summary>
        /// Lists image ids and byte sizes for an article without loading the image bytes. It
        /// returns an empty list when there is no alias claim or on any error.
        /// </summary>
        public async Task<List<ImagenArticuloDTO>> ObtenerImagenesPorCodArtAsync(string codart)
        {
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa del usuario en ObtenerImagenesPorCodArtAsync");
                    return new List<ImagenArticuloDTO>();
                }

                using var _db = _sabioDbContextFactory.CreateDbContext(alias);

                // Dapper runs on the context's own connection, which is opened here when closed
                // and is released when the context is disposed.
                var connection = _db.Database.GetDbConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                // IMG_ART links articles to IMAGENES. OCTET_LENGTH gives each image's size in
                // bytes, and rows come back in ORDEN order.
                var sql = @"
        SELECT 
          i.NUMERO as Id, 
          OCTET_LENGTH(i.IMAGEN) as Size 
        FROM IMAGENES i 
        INNER JOIN IMG_ART x ON i.NUMERO = x.IMAGEN 
        WHERE x.CODART = @codart 
        ORDER BY i.ORDEN";

                var resultado = await connection.QueryAsync<ImagenArticuloDTO>(sql, new { codart });

                return resultado?.ToList() ?? new List<ImagenArticuloDTO>();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener imágenes para el artículo {codart}", codart);
                return new List<ImagenArticuloDTO>();
            }
        }

        /// <summary>
        /// Public variant: the caller supplies the alias, and images are listed only for codarts
        /// present in V_Catalogo. Blank input, an unknown article or any error gives an empty list.
        /// </summary>
        public async Task<List<ImagenArticuloDTO>> ObtenerImagenesCatalogoPublicoAsync(string alias, string codart)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(codart))
                {
                    return new List<ImagenArticuloDTO>();
                }

                alias = alias.Trim().ToLowerInvariant();
                var codartTrim = codart.Trim();

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Igual que la web pública: solo el artículo debe existir en V_Catalogo.
                var codDb = await QueryCatalogo(db, null)
                    .Where(x => x.Codart != null && x.Codart.ToUpper() == codartTrim.ToUpper())
                    .Select(x => x.Codart)
                    .FirstOrDefaultAsync();

                if (string.IsNullOrEmpty(codDb))
                {
                    return new List<ImagenArticuloDTO>();
                }

                var connection = db.Database.GetDbConnection();
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                var sql = @"
        SELECT 
          i.NUMERO as Id, 
          OCTET_LENGTH(i.IMAGEN) as Size 
        FROM IMAGENES i 
        INNER JOIN IMG_ART x ON i.NUMERO = x.IMAGEN 
        WHERE x.CODART = @codart 
        ORDER BY i.ORDEN";

                var resultado = await connection.QueryAsync<ImagenArticuloDTO>(sql, new { codart = codDb });
                return resultado?.ToList() ?? new List<ImagenArticuloDTO>();
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "ObtenerImagenesCatalogoPublicoAsync: error alias={Alias} codart={Codart}", alias, codart);
                return new List<ImagenArticuloDTO>();
            }
        }

        /// <summary>
        /// Setea los precios y precios mínimos usando PreciosService,<br/>
        /// en lugar de usar IncluirPrecios().
        /// </summary>
        private async Task<List<Producto>> SetearPreciosConSabioDbContextAsync(
            SabioDbContext.SabioDbContext db,
            string alias,
            List<Producto> productos,
            int nroCuenta = 0)
        {
            // Null or empty input is returned unchanged, with no parameter read and no price call.
            if (productos == null || productos.Count == 0)
                return productos;

            // Prioridad 1: parámetro PCATALOGOFORZADO.
            var (catalogoForzado, posicionForzada) = await ObtenerPreferenciaPrecioForzadaCatalogoAsync(db, alias);
            // The forced path runs only when CATALOGO is true and POSICION is above zero. For
            // "CATALOGO=true|POSICION=10", every product is priced directly at list position 10.
            if (catalogoForzado && posicionForzada > 0)
            {
                var preciosForzados = await _preciosService.GetPrecioDirecto(alias, productos, posicionForzada);
                var foundForzado = false;

                foreach (var prod in productos)
                {
                    // Codes are compared trimmed and uppercased, so " abc1" and "ABC1" pair up.
                    var match = preciosForzados.FirstOrDefault(k =>
                        k.Codart != null && prod.CODART != null &&
                        k.Codart.Trim().ToUpperInvariant() == prod.CODART.Trim().ToUpperInvariant());

                    if (match == null) continue;

                    var precioForzado = match.Precio;
                    prod.FotoSinPrecio = false;

                    // BONI is the gap between the list price and the forced price; for example,
                    // PRELIS 100 and a forced price of 85 give BONI 15.
                    if (((decimal?)prod.PRELIS).HasValue)
                        prod.BONI = (prod.PRELIS - precioForzado);

                    foreach (var unidad in prod.Unidades)
                    {
                        unidad.Precio = precioForzado;
                        unidad.Modo = ModoPrecioEnum.Especial;
                        // This branch is reached only with catalogoForzado true, so the suffix
                        // naming the client account is always appended here.
                        unidad.Detalle  = $"PCATALOGOFORZADO precio pos. {posicionForzada}"
                            + (catalogoForzado
                                ? $" — catalogoForzado=true: posición {posicionForzada} mandó sobre ModoPrecio del cliente ({nroCuenta})"
                                : string.Empty);
                    }

                    foundForzado = true;
                }

                // Products without a forced price keep their current values. Only when no product
                // matched at all is an empty list returned.
                return foundForzado ? productos : new List<Producto>();
            }

            // Prioridad 2: pipeline estándar de precios.
            var preciosUnidades = await _preciosService.GetPrecio(db, productos, nroCuenta);
            bool found = false;

            foreach (var prod in productos)
            {
                // Gathers every price row for this product; each unit is then matched to one of
                // them by IdUnidad.
                var prodUnidades = preciosUnidades
                    .Where(k => k.Codart != null && prod.CODART != null &&
                                k.Codart.ToUpperInvariant().Trim() == prod.CODART.ToUpperInvariant().Trim())
                    .ToList();

                if (!prodUnidades.Any()) continue;

                prod.FotoSinPrecio = false;
                found = true;

                foreach (var unidad in prod.Unidades)
                {
                    var precioUnidad = prodUnidades.FirstOrDefault(k => k.IdUnidad == unidad.IdUnidad);
                    if (precioUnidad == null)
                    {
                        // A unit without a price stops this product's loop and clears found, while
                        // units already priced keep their new values. Because found is reset per
                        // matched product, the last matched product decides. For example, if A is
                        // fully priced and B lacks one unit, found ends false and the method
                        // returns an empty list.
                        found = false;
                        break;
                    }

                    unidad.Precio = precioUnidad.Precio;
                    unidad.Modo = precioUnidad.ModoPrecio;
                    unidad.Detalle = precioUnidad.Detalle;

                    if (((decimal?)prod.PRELIS).HasValue)
                    {
                        // BONI is overwritten for each unit, so the last priced unit
                        // decides it.
                        prod.BONI = (prod.PRELIS - unidad.Precio);
                    }
                }
            }

            return found ? productos : new List<Producto>();
        }

        /// <summary>
        /// Lee la configuración del parámetro PCATALOGOFORZADO para la empresa.
        /// Formato del valor del parámetro: "CATALOGO=true|POSICION=10" o "CATALOGO=false|POSICION=1"
        /// </summary>
        private async Task<(bool CatalogoForzado, int PosicionForzada)> ObtenerPreferenciaPrecioForzadaCatalogoAsync(
            SabioDbContext.SabioDbContext db,
            string alias)
        {
            try
            {
                // Takes the first category "N" row whose key, uppercased, equals PCATALOGOFORZADO.
                var parame = await db.Parames
                    .AsNoTracking()
                    .Where(p => p.Categoria == "N" && p.Clave.ToUpper() == "PCATALOGOFORZADO")
                    .Select(p => p.Valor)
                    .FirstOrDefaultAsync();

                // With no value, the forced path stays off.
                if (string.IsNullOrWhiteSpace(parame))
                    return (false, 0);

                var catalogoForzado = ParameEsTrue(parame, "CATALOGO");
                var posicionForzada = ParameEntero(parame, "POSICION", 0);

                return (catalogoForzado, posicionForzada);
            }
            catch (Exception ex)
            {
                // A read failure is logged as a warning and treated like a missing parameter.
                MyLogger.logger.Warning(ex,
                    $"No se pudo leer PCATALOGOFORZADO del NROPC para Alias: {alias}");
                return (false, 0);
            }
        }

        /// <summary>
        /// Splits on '|' and ','; the first part with exactly one '=' and a matching key, ignoring
        /// case, decides. For example, "CATALOGO=1,POSICION=3" gives true, and any other value
        /// gives false.
        /// </summary>
        private static bool ParameEsTrue(string parame, string nombreParametro)
        {
            if (string.IsNullOrWhiteSpace(parame))
                return false;

            var partes = parame.Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var parte in partes)
            {
                var kv = parte.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Equals(nombreParametro, StringComparison.OrdinalIgnoreCase))
                {
                    var valor = kv[1].Trim();
                    return valor.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                           valor.Equals("1", StringComparison.OrdinalIgnoreCase);
                }
            }
            return false;
        }

        /// <summary>
        /// Takes the first matching key whose value parses as an integer. An unparsable value moves
        /// on to the next part, so "POSICION=abc|POSICION=4" gives 4; with no parsable match the
        /// default is returned.
        /// </summary>
        private static int ParameEntero(string parame, string nombreParametro, int valorPorDefecto)
        {
            if (string.IsNullOrWhiteSpace(parame))
                return valorPorDefecto;

            var partes = parame.Split(new[] { '|', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var parte in partes)
            {
                var kv = parte.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Equals(nombreParametro, StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(kv[1].Trim(), out int valor))
                        return valor;
                }
            }
            return valorPorDefecto;
        }

        public async Task<ObtenerArticulosABMResponseDTO> ObtenerArticulosABMAsync(ArticulosABMFiltrosDTO filtros)
        {
            var response = new ObtenerArticulosABMResponseDTO();
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (filtros == null)
                    filtros = new ArticulosABMFiltrosDTO();

                // The page is at least 1, and the page size is clamped to 1..100, so 0 becomes 1
                // and 500 becomes 100.
                var pagina = Math.Max(1, filtros.Pagina);
                var pageSize = Math.Clamp(filtros.PageSize, 1, 100);
                // The key covers alias, filters, page and size, so each combination is cached for
                // five minutes and data changes show only after it expires.
                var cacheKey = BuildArticulosAbmCacheKey(alias, filtros, pagina, pageSize);
                var cachedResponse = await CacheService.GetOrCreateAsync(
                    cacheKey,
                    async () =>
                    {
                        // The context is created inside the factory delegate, so a database
                        // connection opens only on a cache miss.
                        using var db = _sabioDbContextFactory.CreateDbContext(alias);

                        var query = AplicarFiltrosArticulosAbm(
                            db.V_Catalogo
                              .AsNoTracking()
                              .AsQueryable(),
                            db,
                            filtros
                        );

                        var totalCountStd = await query.CountAsync();
                        // Zero rows give zero pages; 101 rows at size 100 give 2.
                        var totalPagesStd = totalCountStd == 0 ? 0 : (int)Math.Ceiling((double)totalCountStd / pageSize);
                        // Ordering by Codart keeps Skip and Take stable between pages; page 3 at
                        // size 20 skips 40 rows.
                        var articulosStd = await ProyectarListadoAbm(
                                query
                                    .OrderBy(x => x.Codart)
                                    .Skip((pagina - 1) * pageSize)
                                    .Take(pageSize),
                                db)
                            .ToListAsync();

                        return new ObtenerArticulosABMResponseDTO
                        {
                            Articulos = articulosStd,
                            TotalCount = totalCountStd,
                            Pagina = pagina,
                            PageSize = pageSize,
                            TotalPages = totalPagesStd
                        };
                    },
                    TimeSpan.FromMinutes(5));

                return cachedResponse;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al obtener el listado ABM de artículos.", ex);
                MyLogger.logger.Error(ex, "Error en ArticulosService.ObtenerArticulosABMAsync");
                return response;
            }
        }

        public async Task<ConsultaElementosResponseDTO> ConsultarStockElementosAsync(ConsultaElementosFiltrosDTO filtros)
        {
            var response = new ConsultaElementosResponseDTO();
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (filtros == null)
                    filtros = new ConsultaElementosFiltrosDTO();

                var pagina = Math.Max(1, filtros.Pagina);
                // The page size is clamped to 1..200 here, twice the ABM limit.
                var pageSize = Math.Clamp(filtros.PageSize, 1, 200);

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var query = AplicarFiltrosConsultaElementos(
                    db.V_Catalogo
                      .AsNoTracking()
                      .AsQueryable(),
                    filtros);

                var totalCount = await query.CountAsync();

                // 1) Página actual: solo codart ordenados
                var codartsPagina = await query
                    .OrderBy(x => x.Codart)
                    .Skip((pagina - 1) * pageSize)
                    .Take(pageSize)
                    .Select(x => x.Codart)
                    .ToListAsync();

                var totalPaginas = totalCount == 0 ? 0 : (int)Math.Ceiling((double)totalCount / pageSize);

                // 2) Datos base de la página
                var baseRows = await GetCatalogoBaseRowsAsync(db, codartsPagina);

                // 3) Stock de los artículos de la página
                var items = await ProcesarFilasConsultaElementosAsync(db, filtros, baseRows);

                // 4) Totales sobre el filtro completo, sin Skip/Take
                var totales = await obtenerTotalesStockValuac(filtros, db, query);

                // Detaches any entities the helper calls attached, before the response is filled
                // and the context is disposed.
                db.ChangeTracker.Clear();

                response.Items = items;
                response.Totales = totales;
                response.TotalCount = totalCount;
                response.Pagina = pagina;
                response.PageSize = pageSize;
                response.TotalPaginas = totalPaginas;

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al consultar el stock de elementos.", ex);
                MyLogger.logger.Error(ex, "Error en ArticulosService.ConsultarStockElementosAsync");
                return response;
            }
        }

        /// <summary>
        /// Export variant: there is no paging and at most MaxFilasExportacionStock codarts are
        /// loaded. TotalCount equals the items returned while totals cover the full filter; with
        /// 12000 matches, the items stop at 5000 and the totals still reflect 12000.
        /// </summary>
        public async Task<ConsultaElementosResponseDTO> ConsultarStockElementosParaExportarAsync(ConsultaElementosFiltrosDTO filtros)
        {
            var response = new ConsultaElementosResponseDTO();
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    response.Success = false;
                    response.Error = CreateUnauthorizedError();
                    return response;
                }

                if (filtros == null)
                    filtros = new ConsultaElementosFiltrosDTO();

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var query = AplicarFiltrosConsultaElementos(
                    db.V_Catalogo
                      .AsNoTracking()
                      .AsQueryable(),
                    filtros);

                // Página única con los codart del filtro, ordenados, hasta el tope de exportación
                var codartsPagina = await query
                    .OrderBy(x => x.Codart)
                    .Take(MaxFilasExportacionStock)
                    .Select(x => x.Codart)
                    .ToListAsync();

                var baseRows = await GetCatalogoBaseRowsAsync(db, codartsPagina);
                var items = await ProcesarFilasConsultaElementosAsync(db, filtros, baseRows);
                var totales = await obtenerTotalesStockValuac(filtros, db, query);

                db.ChangeTracker.Clear();

                response.Items = items;
                response.Totales = totales;
                response.TotalCount = items.Count;
                response.Pagina = 1;
                response.PageSize = items.Count;
                response.TotalPaginas = 1;

                return response;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Error = CreateGenericError("Error al preparar la exportación del stock de elementos.", ex);
                MyLogger.logger.Error(ex, "Error en ArticulosService.ConsultarStockElementosParaExportarAsync");
                return response;
            }
        }

        /// <summary>
        /// Returns null when the data query reports failure or on an exception, an empty array when
        /// no item matched, and the PDF bytes otherwise. A null request or null filters are
        /// replaced with defaults first.
        /// </summary>
        public async Task<byte[]> ExportarConsultaElementosPdfAsync(ConsultaElementosExportRequestDTO request)
        {
            try
            {
                request ??= new ConsultaElementosExportRequestDTO();
                request.Filtros ??= new ConsultaElementosFiltrosDTO();

                var datos = await ConsultarStockElementosParaExportarAsync(request.Filtros);
                if (!datos.Success)
                    return null;
                if (datos.Items == null || datos.Items.Count == 0)
                    return Array.Empty<byte>();

                // The subtitle is built from the same filters used for the data, and the footer is
                // read asynchronously before the builder runs.
                var subtitulo = ConstruirSubtituloExportacionConsultaElementos(request.Filtros);
                var piePagina = await ObtenerPiePaginaExportacionConsultaElementosAsync();

                return ConsultaElementosPdfBuilder.Generar(datos.Items, datos.Totales ?? new ConsultaElementosTotalesDTO(), request, subtitulo, piePagina);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en ArticulosService.ExportarConsultaElementosPdfAsync");
                return null;
            }
        }
    }
}
