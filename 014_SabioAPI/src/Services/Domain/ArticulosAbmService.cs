/*
 * Builds, in one call, the catalogs the article maintenance screen needs. It resolves the company
 * alias, opens a database context for that alias, and reads each auxiliary table into option lists
 * on one response DTO. Most tables map to a number and name pair, while subrubros, modelos and
 * price lists also carry a parent number in Padre. IVA rates come from system parameters instead
 * of a table. Failures are reported on the response through the ServiceErrorBase helpers instead
 * of being thrown, and exceptions are logged before returning.
 */
using Comunes;
using static Comunes.MyLogger;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using RalbeTia.Sdk;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Data;
using System.Linq.Expressions;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio del ABM de artículos.
    ///
    /// Entrega a la UI las tablas auxiliares (rubros, marcas, etc.) necesarias
    /// para pintar el ABM.
    /// </summary>
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>
        /// Creates a database context bound to a company alias. Each call to ObtenerLookupsAsync
        /// opens its own context and disposes it before returning.
        /// </summary>
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Supplies the system parameters for an alias, keyed by name. Here it is read only for the
        /// PORIVA entries.
        /// </summary>
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly IUseCaseEventLogService _logService;
        private readonly ICacheService _cache;
        private readonly IArticulosService _articulosService;
        private readonly IVersionesService _versiones;

        private const string UseCasePorDefecto = "ABMARTICU";
        private const string PermisoPrecios = "PRECIOARTI";
        private const string FormularioArticulos = "FRMARTICULOS";

        // CUENTAS.TIPO que identifica a los proveedores.
        private const short TipoCuentaProveedor = 2;

        // Largo máximo del código de artículo.
        private const int LargoMaximoCodigo = 20;

        // TIPO de un atributo que se captura en combo.
        private const int TipoAtributoCombo = 110;
        // TIPO de un atributo Texto libre.
        private const int TipoAtributoTexto = 10;
        // Tope de sugerencias devueltas por atributo.
        private const int TopeSugerenciasPorAtributo = 500;
        // Largo máximo de una opción de atributo.
        private const int LargoOpcionAtributo = 250;
        // Largo máximo del valor de un atributo (ATRIBUTOS_ARTICULOS.VALOR).
        private const int LargoValorAtributo = 4096;
        // Alcance de una definición de ATRIBUTOS (PAQUETE, OBJETO, TIPOOBJETO) que lista la hoja de
        // atributos: ningún archivo da estos números; se tomaron los primeros libres (a revisar).
        private const short ObjetoAtributoPaquete = 1;
        private const short ObjetoAtributoArticulo = 1;
        private const short ObjetoAtributoExpo = 2;
        private const short TipoAtributoArticulo = 1;
        private const short TipoAtributoSustituto = 2;

        /// <summary>
        /// Only stores the injected services. Nothing is checked here, so a null dependency shows
        /// up only when a method uses it.
        /// </summary>
        public ArticulosAbmService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService,
            IUseCaseEventLogService useCaseEventLogService,
            ICacheService cacheService,
            IArticulosService articulosService,
            IVersionesService versiones)
        {
            _dbFactory = sabioDbContextFactory;
            _contextAccessor = httpContextAccessor;
            _sistemaConfig = sistemaConfigService;
            _logService = useCaseEventLogService;
            _cache = cacheService;
            _articulosService = articulosService;
            _versiones = versiones;
        }

        /// <summary>
        /// Carga las tablas auxiliares del ABM (catálogos de consulta) en una sola llamada.
        /// </summary>
        public async Task<ArticuloABMLookupsDTO> ObtenerLookupsAsync()
        {
            // The response is created before the alias check, so every exit path, errors included,
            // returns this object and never null.
            ArticuloABMLookupsDTO response = new ArticuloABMLookupsDTO();

            // The alias picks which company database the context below connects to.
            string? alias = TryGetAlias();
            // A null alias and an empty alias both stop here with an unauthorized error, before
            // any database context is opened.
            if (string.IsNullOrEmpty(alias))
            {
                response.Success = false;
                response.Error = ServiceErrorBase.CreateUnauthorizedError(
                    "No se pudo identificar la empresa.");
                return response;
            }

            // Everything from opening the context to reading parameters sits in one try, so a
            // failure in any single query falls to the one catch below.
            try
            {
                // The context is disposed when the block ends, whether by return or by exception.
                // The queries are awaited one after another because one EF Core context does not
                // support concurrent operations.
                using (SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias))
                {
                    // AsNoTracking is used on every query because the rows are only projected and
                    // never saved, so the context keeps no change-tracking state. A null name
                    // becomes an empty string in the projection.
                    response.Ubicaciones = await db.Ubicaciones_Art
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    response.Rubros = await db.Rubros_Art
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    // Cada subrubro lleva su rubro en Padre.
                    response.Subrubros = await db.Subrubros_Art
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? "",
                            Padre = (int)x.Rubro
                        })
                        .ToListAsync();

                    response.Marcas = await db.Marca
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    // Cada modelo lleva su marca en Padre.
                    response.Modelos = await db.Modelo
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? "",
                            Padre = x.Marca
                        })
                        .ToListAsync();

                    // Conjunto de modelos con al menos una fila en ARTICULOS_APLICACIONES.
                    response.ModelosConAplicacion = await db.Articulos_Aplicaciones
                        .AsNoTracking()
                        .Select(x => x.Modelo)
                        .Distinct()
                        .ToListAsync();

                    // Perfiles, Unidades and Tipo_Producto follow the same number and name shape,
                    // sorted by name.
                    response.Perfiles = await db.Perfiles
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    response.Unidades = await db.Unidades
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    response.TiposProducto = await db.Tipo_Producto
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    // Presentaciones, Tipomov, Monedas and Categorias copy Nombre as it is,
                    // without the empty-string fallback used by the tables above.
                    response.Presentaciones = await db.Presentaciones
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre
                        })
                        .ToListAsync();

                    response.TiposContables = await db.Tipomov
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre
                        })
                        .ToListAsync();

                    // Currencies are sorted by Numero rather than by name, so the list follows the
                    // currency numbering.
                    response.Monedas = await db.Monedas
                        .AsNoTracking()
                        .OrderBy(x => x.Numero)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre
                        })
                        .ToListAsync();
                    // Price lists take their display text from Descri, with null becoming an empty
                    // string. They put Catego, cast to int, in Padre and are sorted by Numero.
                    response.ListasPrecio = await db.Listaprecios
                        .AsNoTracking()
                        .OrderBy(x => x.Numero)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Descri ?? "",
                            Padre = (int)x.Catego
                        })
                        .ToListAsync();
                    response.Categorias = await db.Categorias
                        .AsNoTracking()
                        .OrderBy(x => x.Nombre)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre
                        })
                        .ToListAsync();
                    // Processes are also sorted by number, not by name.
                    response.Procesos = await db.Procesos_Art
                        .AsNoTracking()
                        .OrderBy(x => x.Numero)
                        .Select(x => new ArticuloABMOpcionDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? ""
                        })
                        .ToListAsync();

                    // Family types use their own DTO with two extra flags. Sindes and Bidire are
                    // compared with true, so a null value maps to false just as false does.
                    response.TiposFamilia = await db.Familias_Tipo
                        .AsNoTracking()
                        .OrderBy(x => x.Numero)
                        .Select(x => new ArticuloABMTipoFamiliaDTO
                        {
                            Numero = x.Numero,
                            Nombre = x.Nombre ?? "",
                            SinDestino = x.Sindes == true,
                            Bidireccional = x.Bidire == true
                        })
                        .ToListAsync();

                    // Proveedores: cuentas con TIPO de proveedor.
                    response.Proveedores = await db.Cuentas
                        .AsNoTracking()
                        .Where(c => c.Tipo == TipoCuentaProveedor)
                        .OrderBy(c => c.Nombre)
                        .Select(c => new ArticuloABMOpcionDTO
                        {
                            Numero = c.Numint,
                            Nombre = c.Nombre
                        })
                        .ToListAsync();

                    // Alícuotas de IVA: parámetros del sistema PORIVA* con valor numérico.
                    Dictionary<string, ParametrosModel> parametros = await _sistemaConfig.GetParametrosAsync(alias);
                    // This filter runs in memory over the parameter dictionary. A key must start
                    // with PORIVA in any letter case, and Numer1 must have a value, which is what
                    // makes the Numer1! dereference below hold. Sorting by key and then applying
                    // Distinct keeps the first occurrence of each rate in key order. For example,
                    // PORIVA1=21, PORIVA2=10.5 and PORIVA3=21 yield 21, 10.5.
                    response.AlicuotasIva = parametros
                        .Where(kv => kv.Key.StartsWith("PORIVA", StringComparison.OrdinalIgnoreCase)
                                     && kv.Value.Numer1.HasValue)
                        .OrderBy(kv => kv.Key)
                        .Select(kv => kv.Value.Numer1!.Value)
                        .Distinct()
                        .ToList();

                    // Returns from inside the using block, so the context is disposed only after
                    // the response is fully built.
                    return response;
                }
            }
            catch (Exception ex)
            {
                // logger comes from the static import of MyLogger. The exception is logged with
                // the method name as the message.
                logger.Error(ex, "ArticulosAbmService.ObtenerLookupsAsync");

                // Lists assigned before the failure stay on the response. Success is false, and
                // Error is built from the generic message and the caught exception.
                response.Success = false;
                response.Error = ServiceErrorBase.CreateGenericError(
                    "No se pudieron cargar las tablas auxiliares del ABM de artículos.", ex);
                return response;
            }
        }
    }
}
