/*
 * Builds article data for two kinds of callers: the ABM detail views and the public catalog. The
 * ABM methods take the alias from the ambient context and fill one DTO from several per-topic
 * queries on a single short-lived database context. The public methods take the alias as a
 * parameter, page or rank the catalog, price the rows through PaginationCore and BLLCatalogo, and
 * return public DTOs. Article codes are matched through NormalizarCodigoParaComparacion, which
 * trims and upper-cases them, so database keys and price lookups line up. The public methods log
 * any exception and return an empty result.
 */
using Comunes;
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Articulos;
using System.Linq.Expressions;
using System.Security.Claims;
using SistemaSabio.BLL;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        /// <summary>Igualdad de códigos sin distinguir mayúsculas ni espacios extremos.</summary>
        private static string NormalizarCodigoParaComparacion(string? codigo) =>
            string.IsNullOrWhiteSpace(codigo) ? string.Empty : codigo.Trim().ToUpperInvariant();

        /// <summary>
        /// Drops null and blank entries, normalizes the rest and removes duplicates by ordinal
        /// comparison. For example, [" ab ", "AB", ""] gives ["AB"]. An empty result means no
        /// usable code was given, and callers test Count == 0 to skip their query.
        /// </summary>
        private static List<string> NormalizarCodigosParaComparacion(IEnumerable<string> codigos) =>
            codigos.Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(NormalizarCodigoParaComparacion)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        /// <summary>Mismo valor que <c>DiaSemanaInDescEnum</c> / <c>ObtenerDiaSemanaActual</c> en legacy <c>ArticulosData</c>.</summary>
        private static string DiaSemanaDescuento(DayOfWeek dia) =>
            dia switch
            {
                DayOfWeek.Monday => "1.Lunes",
                DayOfWeek.Tuesday => "2.Martes",
                DayOfWeek.Wednesday => "3.Miercoles",
                DayOfWeek.Thursday => "4.Jueves",
                DayOfWeek.Friday => "5.Viernes",
                DayOfWeek.Saturday => "6.Sabado",
                _ => "7.Domingo"
            };

        /// <summary>
        /// true si con estos filtros la búsqueda debe resolverse en BD en lugar de usar el caché.
        /// </summary>
        private static bool RequiereFiltradoEnDbParaCodarts(FiltroArticulosModel filtros)
        {
            // Null filters count as "no filter", so the search is not sent to the database.
            if(filtros == null)
            {
                return false;
            }

            // The checks run in order and the first match returns true. A model whose fields are
            // all empty, null or zero falls through to false.
            if(!string.IsNullOrEmpty(filtros.CODI))
            {
                return true;
            }
            if(!string.IsNullOrEmpty(filtros.DESCRI))
            {
                return true;
            }
            // SP con filtro por atributo: correr contra BD, el caché no modela esto.
            if(filtros.ATRIB_NUM is > 0 && filtros.ATRIB_OPCION is > 0)
            {
                return true;
            }

            // A null nullable field counts as 0, so only positive ids force the database. ESLIQUI,
            // SOLODES and NOVEDADES must be exactly 1, so a value of 2 does not force it.
            if((filtros.RUBR ?? 0) > 0) return true;
            if((filtros.SUBR ?? 0) > 0) return true;
            if((filtros.MARC ?? 0) > 0) return true;
            if((filtros.MODE ?? 0) > 0) return true;
            if(filtros.TPRODUC > 0) return true;
            if((filtros.ESLIQUI ?? 0) == 1) return true;
            if((filtros.SOLODES ?? 0) == 1) return true;
            if((filtros.NOVEDADES ?? 0) == 1) return true;

            // Any non-zero discount type forces the database, negative values included, while
            // TIENEIMG below must be exactly 1.
            if(filtros.TDESCUE != 0) return true;

            if(filtros.TIENEIMG == 1) return true;

            if(filtros.NOMUELIS > 0) return true;

            return false;
        }

        /// <summary>
        /// Translates the filter model into named parameters for the stored procedure. A key is
        /// added only when its filter is set, so a missing key means no filter on that column.
        /// filtros is dereferenced directly and must not be null.
        /// </summary>
        internal static Dictionary<string, object> SetearFiltros(FiltroArticulosModel filtros)
        {
            var parametros = new Dictionary<string, object>();

            // CODI is added even when it is an empty string. DESCRI further down is added only
            // when it is non-empty.
            if(filtros.CODI != null)
                parametros.Add("CODART", filtros.CODI);
            if(filtros.RUBR != null)
                parametros.Add("RUBRO", filtros.RUBR);
            if(filtros.SUBR != null)
                parametros.Add("SUBRUB", filtros.SUBR);
            if(filtros.MARC != null)
                parametros.Add("MARCA", filtros.MARC);
            if(filtros.MODE != null)
                parametros.Add("MODELO", filtros.MODE);
            if(filtros.FECH != null)
                parametros.Add("FECHA", filtros.FECH);
            // Multi-depósito: si DEPOSITOS está poblado, usar todos separados por ';'; si no, DEPOSITO único.
            if(filtros.DEPOSITOS != null && filtros.DEPOSITOS.Any())
                parametros.Add("DEPOSITO", string.Join(";", filtros.DEPOSITOS));
            else if(filtros.DEPOSITO != null)
                parametros.Add("DEPOSITO", filtros.DEPOSITO.ToString());
            if(filtros.PROV != null)
                parametros.Add("PROVEEDOR", filtros.PROV);
            if(filtros.VALU != null)
                parametros.Add("VALUAC", filtros.VALU);
            if(filtros.MONE != null)
                parametros.Add("MONVAL", filtros.MONE);

            // The price list number goes under the key "LISTA" whenever it is non-null, zero
            // included.
            if(filtros.NLIS != null)
                parametros.Add("LISTA", filtros.NLIS);

            // For these nullable flags, both null and 0 mean "not requested", so only non-zero
            // values are sent.
            if(filtros.ESLIQUI != null && filtros.ESLIQUI != 0)
                parametros.Add("ESLIQUI", filtros.ESLIQUI);

            if(filtros.SOLODES != null && filtros.SOLODES != 0)
                parametros.Add("SOLODES", filtros.SOLODES);


            if(filtros.NOVEDADES != null && filtros.NOVEDADES != 0)
                parametros.Add("NOVEDADES", filtros.NOVEDADES);

            if(filtros.DESCRI != null && filtros.DESCRI != "")
                parametros.Add("DESCRI", filtros.DESCRI);

            // These fields are not nullable, so 0 is the "unset" value. Any other value, negative
            // included, is passed as it is.
            if(filtros.CLI_DTOS != 0)
                parametros.Add("CLIDTO", filtros.CLI_DTOS);
            if(filtros.TPRODUC != 0)
                parametros.Add("TIPOPROD", filtros.TPRODUC);
            if(filtros.TDESCUE != 0)
                parametros.Add("TIPODESCUENTO", filtros.TDESCUE);
            if(filtros.SOLOAPTOWEB != 0)
                parametros.Add("APTOWEB", filtros.SOLOAPTOWEB);
            if(filtros.TIENEIMG != 0)
                parametros.Add("TIENEIMG", filtros.TIENEIMG);
            if(filtros.NUEVAIMG != 0)
                parametros.Add("NUEVAIMG", filtros.NUEVAIMG);
            if(filtros.AUBICAR != 0)
                parametros.Add("UBICAR", filtros.AUBICAR);

            // The dictionary may be empty when no filter is set.
            return parametros;
        }

        /// <inheritdoc />
        public async Task<ArticuloABMDetalleDTO> ObtenerDetalleArticuloABMAsync(string codart)
        {
            // The alias chosen for the current request picks the database. The context is disposed
            // when the method returns.
            var alias = FuncionesContext.ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // Reads at most one row and runs synchronously. When the article is missing, the
            // caller gets a DTO with only Codart set, not null.
            var a = QueryCatalogo(db, codart).Take(1).ToList().FirstOrDefault();
            if(a == null)
            {
                return new ArticuloABMDetalleDTO { Codart = codart };
            }

            // The mapped model exposes the upper-case field names read below.
            var x = a.ToModel();

            // The sub-queries share one context, and an EF Core context cannot run operations
            // concurrently. For that reason each one is awaited before the next starts, including
            // the awaits inside the initializer.
            var competidores = await MapDatoscomArticuloAbmAsync(db, codart);
            var atributosCaract = await MapAtributosCaracteristicasAbmAsync(db, codart);
            var tal = await MapTaloporAbmAsync(db, codart);

            // The two flags are true only when the stored value is exactly 1. Any other value
            // gives false.
            return new ArticuloABMDetalleDTO
            {
                Codart = x.CODART,
                Descri = x.DESCRI,
                DescriLarga = x.DESLAR,
                NomRub = x.NOMRUB,
                NomSub = x.NOMSUB,
                Proveedor = x.PROVPART,
                NomMar = x.NOMMAR,
                NomMod = x.NOMMOD,
                Ubicacion = x.UBICAC,
                Modelo = x.MODELO,
                DatosGenerales = await MapDatosGeneralesAbmAsync(db, codart),
                Precios = await MapPreciosAbmAsync(db, codart),
                StockPorDepositos = await MapStockPorDepositosAbmAsync(db, codart),
                Competidores = competidores,
                AtributosCaracteristicas = atributosCaract,
                StockConsolidadoCentral = x.STKCALC,
                StockConsolidadoVisualizacion = x.STOCK_P,
                FacturableSinStock = x.FACSINST == 1,
                MercaderiaEnTransito = x.MERCTRANS == 1,
                Familias = tal
            };
        }

        /// <inheritdoc />
        public async Task<ArticuloABMListasDTO> ObtenerListasArticuloABMAsync(string codart)
        {
            // Precios keeps only the Listas part of the price DTO that MapPreciosAbmAsync builds.
            var alias = FuncionesContext.ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var nomtas = await MapNomtasAbmAsync(db, codart);
            var precios = await MapPreciosAbmAsync(db, codart);
            return new ArticuloABMListasDTO
            {
                Nomtas = nomtas,
                Precios = precios.Listas
            };
        }

        /// <inheritdoc />
        public async Task<ArticuloABMComposicionDTO> ObtenerComposicionArticuloABMAsync(string codart)
        {
            var alias = FuncionesContext.ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var componentes = await MapCompuestoArticuloAbmAsync(db, codart);
            // The article counts as a conversion factor when any composition row names it as
            // CODCOMP, with query filters ignored. The comparison is exact equality, with no
            // trimming or case folding.
            var tieneFormula = await db.Composicion
                .AsNoTracking()
                .IgnoreQueryFilters()
                .AnyAsync(c => c.CODCOMP == codart);
            return new ArticuloABMComposicionDTO
            {
                EsFactorDeConversion = tieneFormula,
                Componentes = componentes
            };
        }

        private static async Task<List<ArticuloABMStockDepositoDTO>> MapStockPorDepositosAbmAsync(SabioDbContext.SabioDbContext db, string codart)
        {
            // A blank code returns an empty list without touching the database.
            if(string.IsNullOrWhiteSpace(codart))
            {
                return new List<ArticuloABMStockDepositoDTO>();
            }
            // The inner join keeps only stock rows whose NUMDEP matches a deposit Numero. Zero
            // quantities are dropped, negative ones are kept, and rows come back with the highest
            // deposit number first.
            var rows = await db.Stock
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(s => s.CODART == codart)
                .Join(
                    db.Depositos.AsNoTracking().IgnoreQueryFilters(),
                    s => s.NUMDEP,
                    d => d.Numero,
                    (s, d) => new
                    {
                        s.NUMDEP,
                        s.CANT,
                        d.Nombre
                    })
                .Where(x => x.CANT != 0)
                .OrderByDescending(x => x.NUMDEP)
                .ToListAsync();
            if(rows.Count == 0)
            {
                return new List<ArticuloABMStockDepositoDTO>();
            }
            // A null deposit name becomes an empty string.
            return rows
                .Select(x => new ArticuloABMStockDepositoDTO
                {
                    Numdep = x.NUMDEP,
                    Cantidad = x.CANT,
                    NombreDeposito = x.Nombre ?? string.Empty
                })
                .ToList();
        }

        private static async Task<ArticuloABMPreciosDTO> MapPreciosAbmAsync(SabioDbContext.SabioDbContext db, string codart)
        {
            // Normalizes the single code. A blank code yields an empty Listas object and no query.
            var list = NormalizarCodigosParaComparacion(new[] { codart });
            if(list.Count == 0)
            {
                return new ArticuloABMPreciosDTO
                {
                    Listas = new NomtasPreciosArticuloModel()
                };
            }
            // Builds the query but does not run it. The column is upper-cased and trimmed on the
            // database side so it matches the normalized key. Null amounts become 0, and a Moneda
            // of 0 is sent as 1.
            var baseBlk = db.V_Catalogo.AsNoTracking()
                .Where(a => list.Contains((a.Codart ?? "").ToUpper().Trim()))
                .Select(x => new SabioAPI.Services.Domain.DatosBasePrecio
                {
                    Codart = x.Codart ?? string.Empty,
                    Cosrep = x.Cosrep ?? 0,
                    Prelis = x.Prelis ?? 0m,
                    Poruti = x.Poruti ?? 0m,
                    Iva = x.Iva ?? 0m,
                    Bonifi = x.Bonifi ?? 0m,
                    Impint = x.Impint ?? 0m,
                    Moneda = x.Moneda == 0 ? (short)1 : x.Moneda
                });
            // User data is loaded before the BLL runs the price query, because the BLL needs it to
            // compute the lists.
            var userInfo = await BuildUserInfoForCatalogoHttpAsync(db);
            return await SistemaSabio.BLL.BLLCatalogo.ObtenerPreciosAbmAsync(db, baseBlk, userInfo);
        }

        private static async Task<ArticuloABMDatosGeneralesDTO> MapDatosGeneralesAbmAsync(SabioDbContext.SabioDbContext db, string codart)
        {
            if(string.IsNullOrWhiteSpace(codart))
            {
                return new ArticuloABMDatosGeneralesDTO
                {
                    AccesorioEspecifico = new List<ArticuloABMAccesorioDTO>(),
                    AccesorioGenerico = new List<ArticuloABMAccesorioDTO>()
                };
            }
            // Normalized the same way as the column in the query below, so " ab1" finds "AB1".
            var clave = codart.Trim().ToUpperInvariant();
            var art = await db.V_Catalogo
                .AsNoTracking()
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(a => (a.Codart ?? "").ToUpper().Trim() == clave);
            if(art == null)
            {
                return new ArticuloABMDatosGeneralesDTO
                {
                    AccesorioEspecifico = new List<ArticuloABMAccesorioDTO>(),
                    AccesorioGenerico = new List<ArticuloABMAccesorioDTO>()
                };
            }
            // Collects accessory links whose CODCOMP is either the article's own code or "*FAM*"
            // followed by its rubro, for example "*FAM*12" for rubro 12. Each link is joined to
            // the catalog to get the description, and Distinct removes repeated code and
            // description pairs.
            var accesorios = await db.ArticulosUtilizaEnModel
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(c => c.CODCOMP == art.Codart || c.CODCOMP == "*FAM*" + art.Rubro)
                .Join(
                    db.V_Catalogo.AsNoTracking().IgnoreQueryFilters(),
                    comp => comp.CODART,
                    prod => prod.Codart,
                    (comp, prod) => new ArticuloABMAccesorioDTO
                    {
                        Codart = prod.Codart ?? string.Empty,
                        Descri = prod.Descri ?? string.Empty
                    })
                .Distinct()
                .ToListAsync();
            var acEsp = accesorios
                .Where(a => a.Codart != NormalizarCodigoParaComparacion("*todos*"))
                .ToList();
            var acGen = accesorios
                .Where(a => a.Codart == NormalizarCodigoParaComparacion("*todos*"))
                .ToList();
            return new ArticuloABMDatosGeneralesDTO
            {
                AccesorioEspecifico = acEsp,
                AccesorioGenerico = acGen
            };
        }

        /// <inheritdoc />
        public async Task<List<ArticuloPublicoDTO>> ObtenerDestacadosPublicosAsync(string alias, int limite = 100)
        {
            try
            {
                // Uses the alias given by the caller, not the ambient one.
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Only articles with Nivel_Destacado above zero qualify. They are sorted by level,
                // highest first, with ties broken by code, and limite caps the count. Missing
                // image data becomes 0.
                var rows = await QueryCatalogo(db, null)
                    .Where(x => x.Nivel_Destacado > 0)
                    .OrderByDescending(x => x.Nivel_Destacado)
                    .ThenBy(x => x.Codart)
                    .Take(limite)
                    .Select(x => new ArticuloPublicoDTO(
                        x.Codart,
                        x.Descri,
                        x.Nommar,
                        x.Nomrub,
                        x.Numimg ?? 0,
                        x.Numimg_Size ?? 0L))
                    .ToListAsync();

                return rows;
            }
            catch(Exception ex)
            {
                // A failure is logged, and the caller gets an empty list, the same as when nothing
                // is featured.
                MyLogger.logger.Error(ex, "ObtenerDestacadosPublicosAsync: error alias={Alias}", alias);
                return new List<ArticuloPublicoDTO>();
            }
        }

        /// <inheritdoc />
        public async Task<(List<ArticuloPublicoDTO> Articulos, int TotalRegistros)> ObtenerCatalogoPublicoAsync(
            string alias,
            List<string> codarts,
            int page,
            int pageSize,
            string? queryFallback = null,
            int? marcaNumero = null)
        {
            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Requested codes are passed joined by ';'. With no codes (null when no search
                // server is configured), a free-text query or a brand is still enough to search the
                // whole catalog (null id). With none, the result is empty and the database is never
                // queried.
                string? idArt;
                // A null codarts gives a null Count, so the first test is false. Codes ["A1",
                // "B2"] become "A1;B2".
                if(codarts?.Count >= 1)
                    idArt = string.Join(";", codarts);
                else if(!string.IsNullOrWhiteSpace(queryFallback) || marcaNumero != null)
                    idArt = null;
                else
                    return (new List<ArticuloPublicoDTO>(), 0);

                // A null idArt makes the base query span the whole catalog.
                var queryBase = QueryCatalogo(db, idArt);

                if(!string.IsNullOrWhiteSpace(queryFallback))
                {
                    // Case-insensitive substring match over code, description, short code and
                    // barcode. For example, "tor" matches a description of "MOTOR".
                    var textoBuscado = queryFallback.Trim().ToUpperInvariant();
                    queryBase = queryBase.Where(x =>
                        (x.Codart ?? "").ToUpper().Contains(textoBuscado) ||
                        (x.Descri ?? "").ToUpper().Contains(textoBuscado) ||
                        (x.Codabr ?? "").ToUpper().Contains(textoBuscado) ||
                        (x.Codbar ?? "").ToUpper().Contains(textoBuscado));
                }

                if(marcaNumero != null)
                {
                    // Copied into a non-nullable local so the query compares against a plain int.
                    var marca = marcaNumero.Value;
                    queryBase = queryBase.Where(x => x.Marca == marca);
                }

                // The count runs on the filtered query before paging, so it is the total across
                // all pages. Zero results return early and skip the price lookups.
                var totalRegistros = await queryBase.CountAsync();
                if(totalRegistros == 0)
                    return (new List<ArticuloPublicoDTO>(), 0);

                // page is 1-based. Page 3 with pageSize 20 skips 40 rows.
                var skip = (page - 1) * pageSize;

                // Articles with a positive Ubicac come first, in ascending order. Those with 0 or
                // less are pushed to the end through int.MaxValue, and ties are ordered by code.
                // For example, Ubicac values 5, 0, 2 come out as 2, 5, 0.
                var base0 = await queryBase
                    .OrderBy(x => x.Ubicac > 0 ? x.Ubicac : int.MaxValue)
                    .ThenBy(x => x.Codart)
                    .Skip(skip)
                    .Take(pageSize)
                    .Select(x => new CatalogoBaseRow
                    {
                        Codart = x.Codart ?? string.Empty,
                        Descri = x.Descri,
                        Nomrub = x.Nomrub,
                        Ubicac = x.Ubicac,
                        Cosrep = x.Cosrep,
                        Prelis = x.Prelis,
                        Poruti = x.Poruti,
                        Iva = x.Iva,
                        Bonifi = x.Bonifi,
                        Impint = x.Impint,
                        Moneda = x.Moneda
                    })
                    .ToListAsync();

                // Records each code's position on the page, so the final list can be put back in
                // database order after pricing.
                var codartsOrden = base0.Select(x => x.Codart).ToList();
                var orderMap = codartsOrden.Select((c, i) => (Codart: c, Orden: i)).ToDictionary(x => x.Codart, x => x.Orden);

                // User data comes from a cache rather than a fresh query. The price code is
                // derived from the same idArt used for the base query.
                var userInfoForCatalogoHttp = await ObtenerUserInfoForCatalogoHttpCacheadoAsync();
                var idPrecioItem = await ObtenerCodigoPrecioCatalogoAsync(db, idArt);
                // Special price values are applied to the page's base rows, with null amounts sent
                // as 0.
                var bloqueConPrecioEspecial = await PaginationCore.AplicarValoresEspecialesPrecio(
                    base0.Select(x => new SabioAPI.Services.Domain.DatosBasePrecio
                    {
                        Codart = x.Codart,
                        Cosrep = x.Cosrep ?? 0,
                        Prelis = x.Prelis ?? 0,
                        Poruti = x.Poruti ?? 0,
                        Iva = x.Iva ?? 0,
                        Bonifi = x.Bonifi ?? 0,
                        Impint = x.Impint ?? 0,
                        Moneda = x.Moneda
                    }),
                    idPrecioItem,
                    userInfoForCatalogoHttp);

                // Priced rows are keyed by normalized code, so a difference in case or padding
                // between the two sources still finds the match.
                var precioLookup = bloqueConPrecioEspecial.ToDictionary(b => NormalizarCodigoParaComparacion(b.Codart));
                var articulos = base0.Select(a =>
                {
                    // Keeps the catalog's own list price, VAT and bonus, which are passed to
                    // TraerStockPublico even when a special price replaced them.
                    var e = new
                    {
                        Prelis = a.Prelis ?? decimal.Zero,
                        Iva = a.Iva ?? decimal.Zero,
                        Bonifi = a.Bonifi ?? decimal.Zero
                    };
                    var cosrep = new SabioAPI.Services.Domain.DatosBasePrecio
                    {
                        Cosrep = a.Cosrep ?? decimal.Zero,
                        Prelis = a.Prelis ?? decimal.Zero,
                        Poruti = a.Poruti ?? decimal.Zero,
                        Iva = a.Iva ?? decimal.Zero,
                        Bonifi = a.Bonifi ?? decimal.Zero,
                        Impint = a.Impint ?? decimal.Zero,
                        Moneda = a.Moneda
                    };
                    // When no special price came back for this code, the catalog's own price
                    // fields are used instead. That fallback keeps the article's Moneda and
                    // carries no code.
                    var precio = precioLookup.TryGetValue(NormalizarCodigoParaComparacion(a.Codart), out var p)
                        ? p
                        : cosrep;
                    // The currency defaults to 1 and stays 1 when there is no user info. If the
                    // user sees prices in pesos and a dollar-price variable exists, the price's
                    // own currency is used. Without that variable, the currency is 0 when
                    // TipoUsuarioValor is 1 or more, and 1 otherwise. If the user does not see
                    // prices in pesos, the price's currency is used. For example, with the flag
                    // on, no variable and TipoUsuarioValor 2, the currency is 0.
                    var moneda = (short)1;
                    if(userInfoForCatalogoHttp != null)
                    {
                        if(userInfoForCatalogoHttp.BanderaVerPreciosEnPesos)
                        {
                            if(userInfoForCatalogoHttp.ExisteVariablePreciosEnDolares)
                                moneda = precio.Moneda;
                            else
                                moneda = userInfoForCatalogoHttp.TipoUsuarioValor >= 1 ? (short)0 : (short)1;
                        }
                        else
                        {
                            moneda = precio.Moneda;
                        }
                    }
                    // Both Precio and PreivaMlse take the chosen list price, with Siva set to zero
                    // and no promotion type.
                    var base2000 = new SistemaSabio.BLL.BLLCatalogo.Base2000Dto
                    {
                        Codart = a.Codart ?? string.Empty,
                        Descri = a.Descri ?? string.Empty,
                        Nomrub = a.Nomrub ?? string.Empty,
                        Precio = precio.Prelis,
                        Cosrep = precio.Cosrep,
                        PreivaMlse = precio.Prelis,
                        Siva = decimal.Zero,
                        Bonifi = precio.Bonifi,
                        Impint = precio.Impint,
                        Poruti = precio.Poruti,
                        Iva = precio.Iva,
                        Tpromo = string.Empty,
                        Moneda = moneda
                    };
                    // The user info is passed with a null-forgiving operator, so a null cache
                    // result reaches TraerStockPublico as null.
                    var backDto = BLLCatalogo.TraerStockPublico(
                        base2000,
                        userInfoForCatalogoHttp!,
                        new GrupoPorCodigo
                        {
                            Prelis = e.Prelis,
                            Iva = e.Iva,
                            Bonifi = e.Bonifi
                        });
                    // Converts the BLL result into the public DTO. The Where below drops any null
                    // result.
                    return TraducirPrecioBackDtoAPublico(backDto, default(ArticuloPublicoDTO));
                })
                .Where(r => r != null)
                .ToList();
                // Restores the page order from the position map. Any code not found in the map
                // sorts last.
                articulos = articulos.OrderBy(a => orderMap.TryGetValue(a.CodArt, out var idx) ? idx : int.MaxValue).ToList();
                return (articulos, totalRegistros);
            }
            catch(Exception ex)
            {
                // Any failure in counting, pricing or mapping is logged, and the caller gets an
                // empty page with a total of 0.
                MyLogger.logger.Error(ex, "ObtenerCatalogoPublicoAsync: error alias={Alias}", alias);
                return (new List<ArticuloPublicoDTO>(), 0);
            }
        }

        /// <summary>
        /// Datos del usuario cacheados para armar la información de catálogo en HTTP público
        /// sin re-consultarlos en cada request.
        /// </summary>
        private class UserInfoCacheDto
        {
            public int Numint { get; set; }
            public decimal DtoXPago { get; set; }
            public int PreferenciaPrecio { get; set; }
        }

        private class PreferenciaPrecioForzadaCacheDto
        {
            public bool Fijar { get; set; }
            public int Tipo { get; set; }
        }

        /// <summary>
        /// Holds one paged catalog row. Codart is never null because the projection replaces null
        /// with an empty string, and the price fields stay nullable until pricing replaces null
        /// with 0.
        /// </summary>
        private sealed class CatalogoBaseRow
        {
            public string? Descri { get; set; }
            public string? Nomrub { get; set; }
            /// <summary>
            /// Used only for ordering the page. It is copied here so the row keeps its position
            /// value.
            /// </summary>
            public int Ubicac { get; set; }
            public decimal? Cosrep { get; set; }
            public decimal? Prelis { get; set; }
            public decimal? Poruti { get; set; }
            public decimal? Iva { get; set; }
            public decimal? Bonifi { get; set; }
            public decimal? Impint { get; set; }
            public short Moneda { get; set; }
            public string Codart { get; set; } = string.Empty;
        }
    }
}
