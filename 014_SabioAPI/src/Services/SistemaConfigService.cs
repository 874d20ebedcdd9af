using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Comunes;
using Comunes.Models.Menu;
using SabioAPI.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.SistemaConfig;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio para obtener configuración del Sistema (árbol de menús, casos de uso, parámetros).
    /// </summary>
    public partial class SistemaConfigService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, ICacheService cacheService, IPkSequenceService pkSequenceService, Microsoft.Extensions.Configuration.IConfiguration configuration) : ISistemaConfigService
    {
        private Microsoft.Extensions.Configuration.IConfiguration _configuration = configuration;
        private readonly IHttpContextAccessor _contextAccessor = httpContextAccessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory = sabioDbContextFactory;
        private readonly ICacheService _cacheService = cacheService;
        private readonly IPkSequenceService _pkSequenceService = pkSequenceService;

        // Constantes de cache
        private const string CACHE_PREFIX_ARBOL = "menu:arbol:";
        private const string CACHE_PREFIX_NODOS = "menu:nodos:";

        // Constantes de cache para configuración
        private const string CACHE_PREFIX_COMPROBANTES = "config:comprobantes:";
        private const string CACHE_PREFIX_PARAMETROS = "config:parametros:";

        // Constantes de cache para permisos
        private const string CACHE_PREFIX_PERMISOS = "permisos:usuario:";

        // Constantes de TIPIMP y TIPO de comprobante.
        private const short TipimpControladorFiscal = 1;          // 1 = ControladorFiscal
        private const short TipoComprobanteCompras = 2;            // TIPO=2 = COMPRAS

        // Constantes de cache para tablas auxiliares
        private const string CACHE_PREFIX_MONEDAS = "config:monedas:";
        private const string CACHE_PREFIX_DEPOSITOS = "config:depositos:";
        private const string CACHE_PREFIX_VENDEDORES = "config:vendedores:";
        private const string CACHE_PREFIX_LISTAS = "config:listas:";

        /// <summary>
        /// Obtiene el árbol de menús completo según la empresa del usuario
        /// </summary>
        /// <returns>Lista de ramas (padres) con sus nodos (páginas/categorías) y hijos</returns>
        public async Task<List<Rama>> GetArbolAsync()
        {
            try
            {
                var alias = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("No se pudo identificar la empresa del usuario en GetArbolAsync");
                    return [];
                }

                // Determinar si el usuario es INTERNO o EXTERNO (B2B)
                var tipoUsuarioClaim = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                // Any TipoUsuario claim other than the internal value, including a missing claim,
                // is treated as external and gets the B2B tree.
                var esInterno = tipoUsuarioClaim == ((int)Enumerados.TipoUsuarioEnum.interno).ToString();

                // 2. Intentar obtener del cache
                var cacheKey = $"{CACHE_PREFIX_ARBOL}{alias}:{(esInterno ? "interno" : "externo")}";
                var arbolCacheado = await _cacheService.GetAsync<List<Rama>>(cacheKey);
                if (arbolCacheado != null)
                {
                    return arbolCacheado;
                }

                // 3. Consultar DB con EF Core
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // A null Oculta counts as visible, because only explicit true is excluded.
                var query = db.Arbol
                    .AsNoTracking()
                    .Where(a => a.Oculta != true);

                // Filtrar por tipo de usuario
                if (!esInterno)
                {
                    // EXTERNO: solo Edicio = "B2BWeb" o Label = "/"
                    query = query.Where(a => a.Edicio == "B2BWeb" || a.Label == "/");
                }
                else
                {
                    // INTERNO: excluir B2BWeb
                    query = query.Where(a => (a.Edicio ?? "") != "B2BWeb");
                }

                var ramas = await query
                    .OrderBy(a => a.Orden)
                    .Select(a => new Rama
                    {
                        Codigo = a.Codigo,
                        Label = a.Label,
                        Padre = a.Padre,
                        Image1 = a.Image1 != null ? a.Image1.ToUpper() : null,
                        Image2 = a.Image2 != null ? a.Image2.ToUpper() : null,
                        Oculta = a.Oculta ?? false
                    })
                    .ToListAsync();

                // 4. Guardar en cache
                if (ramas.Count > 0)
                {
                    await _cacheService.SetAsync(cacheKey, ramas, CACHE_EXPIRATION_ARBOL);
                }

                return ramas;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener el árbol de menús con EF Core");
                return [];
            }
        }

        /// <summary>
        /// Obtiene el número de usuario del usuario logueado según su tipo.
        /// Para internos: el UserId es el número directamente.
        /// Para externos y proveedores: se busca el Permiso en Cuentas por Numint.
        /// Para vendedores: se busca el Permiso en Vendedores por Numero.
        /// </summary>
        private static async Task<short> ObtenerNumeroUsuarioAsync(SabioDbContext.SabioDbContext db, string? tipoUsuarioClaim, string? userIdClaim)
        {
            // 0 is the result for every unresolved case: no claim, an unparsable id, an unknown
            // user type, or no matching row (FirstOrDefaultAsync gives the default value).
            if (string.IsNullOrEmpty(userIdClaim))
                return 0;

            var esInterno = tipoUsuarioClaim == ((int)Enumerados.TipoUsuarioEnum.interno).ToString();

            if (esInterno)
            {
                // An internal id that does not fit in a short, such as 40000, fails to parse and
                // yields 0.
                return short.TryParse(userIdClaim, out var userId) ? userId : (short)0;
            }

            // Usuario EXTERNO: el UserId es el Numint de Cuentas, se selecciona Permiso.
            if (tipoUsuarioClaim == ((int)Enumerados.TipoUsuarioEnum.externo).ToString())
            {
                if (int.TryParse(userIdClaim, out var numint))
                {
                    // The external id is parsed as int because it is a Numint; only the Permiso
                    // column is read back.
                    var permisoInterno = await db.Cuentas
                        .AsNoTracking()
                        .Where(c =>
                            c.Numint == numint)
                        .Select(c => c.Permiso)
                        .FirstOrDefaultAsync();

                    return permisoInterno;
                }
            }

            // Usuario PROVEEDOR: el UserId es el Numint de Cuentas, se selecciona Permiso.
            if (tipoUsuarioClaim == ((int)Enumerados.TipoUsuarioEnum.proveedor).ToString())
            {
                if (int.TryParse(userIdClaim, out var codprov))
                {
                    var permisoProv = await db.Cuentas
                        .AsNoTracking()
                        .Where(c =>
                            c.Numint == codprov)
                        .Select(c => c.Permiso)
                        .FirstOrDefaultAsync();

                    return permisoProv;
                }
            }

            // Usuario VENDEDOR: el UserId es el número del vendedor.
            if (tipoUsuarioClaim == ((int)Enumerados.TipoUsuarioEnum.vendedor).ToString())
            {
                if (short.TryParse(userIdClaim, out var numVend))
                {
                    var permisoVend = await db.Vendedores
                        .AsNoTracking()
                        .Where(v =>
                            v.Numero == numVend)
                        .Select(v => v.Permiso)
                        .FirstOrDefaultAsync();

                    return permisoVend;
                }
            }

            return 0;
        }

        /// <summary>
        /// Calcula el permiso de un caso de uso para el usuario: 1 = permitido, 0 = sin acceso.
        /// </summary>
        private static int CalcularPermiso(
            bool esRoot,
            bool? bloque,
            string codigoCasoUso,
            Dictionary<string, bool> permisosDirectos,
            HashSet<string> permisosGrupo)
        {
            // Order matters: root wins over everything, then a block beats any grant, then a
            // direct user row (which may deny) beats group membership. Moving the group check
            // first would let a group grant override a direct denial.
            if (esRoot)
                return 1;

            // Si BLOQUE = true, el caso de uso está bloqueado.
            if (bloque == true)
                return 0;

            // Verificar si hay permiso directo (USUARIO = 1)
            if (permisosDirectos.TryGetValue(codigoCasoUso, out var tienePermisoUsuario))
                return tienePermisoUsuario ? 1 : 0;

            // Verificar si tiene permiso grupal (USUARIO = 0)
            if (permisosGrupo.Contains(codigoCasoUso))
                return 1;

            // Sin registro = sin acceso
            return 0;
        }

        /// <summary>
        /// Obtiene los comprobantes del sistema desde la base de datos del cliente
        /// </summary>
        /// <param name="alias">Alias de la empresa del cliente</param>
        /// <returns>Diccionario con Codigo como clave y ComprobantesModel como valor</returns>
        public async Task<Dictionary<string, ComprobantesModel>> GetComprobantesAsync(string? alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("Alias vacío en GetComprobantesAsync");
                    return [];
                }

                // Intentar obtener del cache
                var cacheKey = CACHE_PREFIX_COMPROBANTES + alias;
                var comprobantesCacheados = await _cacheService.GetAsync<Dictionary<string, ComprobantesModel>>(cacheKey);

                if (comprobantesCacheados != null)
                {
                    return comprobantesCacheados;
                }

                // Consultar DB
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var comprobantes = await db.Comprobantes
                    .AsNoTracking()
                    .ToListAsync();

                // Convertir a diccionario por Código
                var resultado = comprobantes
                    .ToDictionary(c => c.Codigo.Trim(), c => c, StringComparer.OrdinalIgnoreCase);

                // Guardar en cache
                if (resultado.Count > 0)
                {
                    await _cacheService.SetAsync(cacheKey, resultado, CACHE_EXPIRATION_COMPROBANTES);
                }

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener los comprobantes del sistema");
                return [];
            }
        }

        /// <summary>
        /// Aspecto de los comprobantes (Codigo/Descri/Familia/Signo/Presupuesto/Color)
        /// derivado de las columnas de Comprobantes, ordenado por Código.
        /// </summary>
        public async Task<List<ComprobanteAspectoDTO>> GetComprobantesAspectoAsync(string alias)
        {
            var comprobantes = await GetComprobantesAsync(alias);
            return comprobantes.Values
                .Select(c => new ComprobanteAspectoDTO
                {
                    Codigo = c.Codigo.Trim(),
                    Descri = (c.Descri ?? string.Empty).Trim(),
                    Familia = ComprobanteFamilias.De(c.Tabla, c.Tipo),
                    Tipo = c.Tipo,
                    Signo = (ComprobanteFamilias.De(c.Tabla, c.Tipo) == ComprobanteFamilia.NotaCredito
                                ? (c.Afestk ? "+" : "-")
                                : (c.Signo ?? string.Empty)).Trim(),
                    Presupuesto = c.Presup.GetValueOrDefault() == 1,
                    ColorFormulario = GetComporInt(c.Compor, "FCOLOR")
                })
                .OrderBy(a => a.Codigo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Obtiene los parámetros del sistema desde la base de datos del cliente
        /// </summary>
        /// <param name="alias">Alias de la empresa del cliente</param>
        /// <returns>Diccionario con Codigo como clave y ParametrosModel como valor</returns>
        public async Task<Dictionary<string, ParametrosModel>> GetParametrosAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    MyLogger.logger.Error("Alias vacío en GetParametrosAsync");
                    return [];
                }

                // Intentar obtener del cache
                var cacheKey = CACHE_PREFIX_PARAMETROS + alias;
                var parametrosCacheados = await _cacheService.GetAsync<Dictionary<string, ParametrosModel>>(cacheKey);

                if (parametrosCacheados != null)
                {
                    return parametrosCacheados;
                }

                // Consultar DB
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var parametros = await db.Parametros
                    .AsNoTracking()
                    .ToListAsync();

                // Base demo: los parámetros de CAE se reemplazan por los de prueba.
                if (SabioAPI.Services.Playground.BasesDemo.EsDemo(db))
                {
                    parametros = parametros.Where(p => !SabioAPI.Services.Playground.BasesDemo.EsParametroDeCae(p.Codigo)).ToList();
                    var empres = parametros.Select(p => p.Empres).FirstOrDefault();
                    var caeDemo = SabioAPI.Services.Playground.CaeDePrueba.Parametro(_configuration, empres);
                    // The second test entry is added only when the first one exists.
                    if (caeDemo is not null) parametros.AddRange([caeDemo, SabioAPI.Services.Playground.CaeDePrueba.Boca(empres)]);
                }

                // Convertir a diccionario por Código
                var resultado = parametros.ToDictionary(p => p.Codigo.Trim(), p => p);

                // Guardar en cache
                if (resultado.Count > 0)
                {
                    await _cacheService.SetAsync(cacheKey, resultado, CACHE_EXPIRATION_PARAMETROS);
                }

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener los parámetros del sistema");
                return [];
            }
        }

        /// <summary>
        /// Invalida el cache de comprobantes para un alias específico
        /// </summary>
        /// <param name="alias">Alias de la empresa</param>
        public Task InvalidateComprobantesCacheAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return Task.CompletedTask;

            // Comprobantes changes also tell clients to reload the menu.
            AvisarInvalidacion("comprobantes", "menu");
            var cacheKey = CACHE_PREFIX_COMPROBANTES + alias;
            return _cacheService.RemoveAsync(cacheKey);
        }

        /// <summary>
        /// Invalida el cache de parámetros para un alias específico
        /// </summary>
        /// <param name="alias">Alias de la empresa</param>
        public Task InvalidateParametrosCacheAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return Task.CompletedTask;

            AvisarInvalidacion("parametros");
            var cacheKey = CACHE_PREFIX_PARAMETROS + alias;
            return _cacheService.RemoveAsync(cacheKey);
        }

        /// <summary>
        /// Invalida el cache del árbol de menús para un alias específico
        /// </summary>
        /// <param name="alias">Alias de la empresa</param>
        public async Task InvalidateArbolCacheAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return;

            AvisarInvalidacion("menu");
            // Both variants of the tree key are removed because GetArbolAsync caches internal and
            // external trees separately.
            await _cacheService.RemoveAsync($"{CACHE_PREFIX_ARBOL}{alias.ToLower()}:interno");
            await _cacheService.RemoveAsync($"{CACHE_PREFIX_ARBOL}{alias.ToLower()}:externo");
        }

        /// <summary>
        /// Invalida el cache de Nodos del árbol para un alias específico,
        /// usando las keys registradas para ese alias.
        /// </summary>
        public async Task InvalidateNodosCacheAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return;

            AvisarInvalidacion("menu");
            // Nodos keys are only known through the in-memory index per alias. Keys written by
            // another process, or before a restart, are not in it and stay in the cache until they
            // expire.
            if (!_nodosCacheKeysByAlias.TryRemove(alias.ToLower(), out var keys))
                return;

            foreach (var key in keys)
            {
                await _cacheService.RemoveAsync(key);
            }
        }

        /// <summary>
        /// Invalida el cache de permisos para un alias específico,
        /// usando las keys registradas para ese alias.
        /// </summary>
        public async Task InvalidatePermisosCacheAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return;

            AvisarInvalidacion("permisos", "menu");
            // The _sinPantalla entry for the alias is dropped with the permissions, so it is
            // recomputed together with them.
            _sinPantalla.TryRemove(alias, out _);

            // TryRemove takes the whole bag at once. A key added by a concurrent miss after this
            // point goes into a new bag and survives this invalidation.
            if (!_permisosCacheKeysByAlias.TryRemove(alias, out var keys))
                return;

            foreach (var key in keys)
            {
                await _cacheService.RemoveAsync(key);
            }
        }

        /// <summary>
        /// Invalida todo el cache de configuración para un alias específico
        /// (comprobantes, parámetros, árbol, nodos, permisos y tablas auxiliares).
        /// </summary>
        /// <param name="alias">Alias de la empresa</param>
        public async Task InvalidarConfiguracionAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return;

            // The steps run one after another. An exception in one stops the remaining ones, while
            // header notices already added stay in place.
            await InvalidateComprobantesCacheAsync(alias);
            await InvalidateParametrosCacheAsync(alias);
            await InvalidateArbolCacheAsync(alias);
            await InvalidateNodosCacheAsync(alias);
            await InvalidatePermisosCacheAsync(alias);
            await InvalidarTablasAuxiliaresAsync(alias);
        }

        /// <summary>
        /// Invalida los caches de las tablas auxiliares:
        /// monedas, depósitos, vendedores y listas.
        /// </summary>
        public async Task InvalidarTablasAuxiliaresAsync(string alias)
        {
            if (string.IsNullOrEmpty(alias))
                return;

            AvisarInvalidacion("tablas");

            foreach (var prefijo in new[] { CACHE_PREFIX_MONEDAS, CACHE_PREFIX_DEPOSITOS,
                                            CACHE_PREFIX_VENDEDORES, CACHE_PREFIX_LISTAS })
            {
                await _cacheService.RemoveAsync(prefijo + alias);
            }
        }

        /// <summary>
        /// Agrega los dominios invalidados al header X-Sabio-Invalida de la respuesta.
        /// Varios dominios se acumulan en una sola cabecera (merge con el valor previo
        /// y sin duplicados).
        /// </summary>
        public void AvisarInvalidacion(params string[] dominios)
        {
            var response = _contextAccessor.HttpContext?.Response;
            // Headers cannot change once the response has started, so the notice is silently
            // skipped then. A null HttpContext outside a request also skips it, while the cache is
            // still cleared by the caller.
            if (response == null || response.HasStarted || dominios.Length == 0)
                return;

            var previos = QuataTia.Tools.InvalidacionDatos.Partir(response.Headers["X-Sabio-Invalida"].ToString());
            // Previous domains come first and duplicates are dropped case-insensitively, so a
            // value of "menu,Comprobantes" plus "comprobantes" and "menu" stays
            // "menu,Comprobantes". Several invalidations in one request therefore build up in a
            // single header instead of overwriting each other.
            var todos = previos.Concat(dominios).Distinct(StringComparer.OrdinalIgnoreCase);
            response.Headers["X-Sabio-Invalida"] = string.Join(",", todos);
        }

        // --- Métodos de extracción de COMPOR ---

        /// <summary>
        /// Obtiene un valor de la propiedad COMPOR dada una clave.
        /// Formato esperado: "NROCBTE=1; FECIMP=SI; NOMCTA=SISTEMA"
        /// </summary>
        internal static string GetCompor(string? compor, string codigo)
        {
            if (string.IsNullOrEmpty(compor))
                return string.Empty;

            string comporUpper = compor.ToUpperInvariant();
            string codigoUpper = codigo.ToUpperInvariant();

            // Caso 1: Formato clave=valor (ej: "NROCBTE=1", "FECIMP=SI")
            var pattern = "\\b" + Regex.Escape(codigoUpper) + "\\s*=\\s*([^;]*)";
            var match = Regex.Match(comporUpper, pattern, RegexOptions.IgnoreCase);

            // \b is placed only before the key, so searching for "IMP" does not match "FECIMP="
            // but does match "IMPX=".
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value.Trim();
            }

            // Caso 2: Código suelto (ej: "...; EXIPA1; ...")
            if (comporUpper.Contains(codigoUpper))
            {
                var checkPattern = "\\b" + Regex.Escape(codigoUpper) + "\\b";
                if (Regex.IsMatch(comporUpper, checkPattern))
                {
                    return "SI";
                }
            }

            return string.Empty;
        }

        internal static bool GetComporBool(string? compor, string codigo)
        {
            var valor = GetCompor(compor, codigo);
            return valor.Equals("SI", StringComparison.OrdinalIgnoreCase);
        }

        internal static int GetComporInt(string? compor, string codigo)
        {
            // Non-numeric or absent values give 0, so a flag found bare ("SI") also gives 0.
            return int.TryParse(GetCompor(compor, codigo), out var valor)
                ? valor
                : 0;
        }

        private static decimal GetComporDecimal(string? compor, string codigo)
        {
            // decimal.TryParse uses the current culture, so the decimal separator depends on the
            // server's culture.
            return decimal.TryParse(GetCompor(compor, codigo), out var valor)
                ? valor
                : 0m;
        }

        private static short GetComporInt16(string? compor, string codigo)
        {
            return short.TryParse(GetCompor(compor, codigo), out var valor)
                ? valor
                : (short)0;
        }

        /// <summary>
        /// Resuelve los permisos del usuario logueado en la petición en curso.
        /// Usa cache con la key {alias}:{tipoUsuarioClaim}:{userIdClaim}; en miss los
        /// calcula desde la base y registra la key para su invalidación por alias.
        /// </summary>
        private async Task<PermisosDelUsuario> PermisosDelPedidoAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return PermisosDelUsuario.Ninguno;
                }

                var tipoUsuarioClaim = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
                var userIdClaim = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "UserId")?.Value;

                // Claims are used raw in the key. A missing claim leaves an empty segment, so
                // every anonymous or incomplete identity for the alias shares one entry.
                var cacheKey = $"{CACHE_PREFIX_PERMISOS}{alias}:{tipoUsuarioClaim}:{userIdClaim}";

                var cachedPermisos = await _cacheService.GetAsync<PermisosDelUsuario>(cacheKey);
                if (cachedPermisos != null)
                {
                    return cachedPermisos;
                }

                // Consultar DB
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var numeroUsuario = await ObtenerNumeroUsuarioAsync(db, tipoUsuarioClaim, userIdClaim);
                var resultado = await CalcularPermisosAsync(db, numeroUsuario);

                // Guardar en cache e indexar la key por alias
                await _cacheService.SetAsync(cacheKey, resultado, CACHE_EXPIRATION_PERMISOS);
                // The key is registered only after SetAsync. An invalidation between both steps
                // leaves this entry cached but unindexed until it expires.
                var keys = _permisosCacheKeysByAlias.GetOrAdd(alias, _ => new ConcurrentBag<string>());
                keys.Add(cacheKey);

                return resultado;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener permisos del usuario");
                // Any failure yields no permissions at all, denying access rather than granting
                // it.
                return PermisosDelUsuario.Ninguno;
            }
        }

        /// <summary>
        /// Obtiene los permisos del usuario actual (solo el diccionario).
        /// Para el detalle completo, ver <see cref="PermisosDelPedidoAsync"/>.
        /// </summary>
        public async Task<Dictionary<string, bool>> GetPermisosUsuarioAsync(string alias)
        {
            var propios = await PermisosDelPedidoAsync(alias);
            return propios.Permisos;
        }

    }
}
