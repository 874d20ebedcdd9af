/*
 * Builds one Firebird SylaVel.Entorno per request, either from login credentials or from the
 * alias, user and user type claims of an authenticated principal. Connection data comes from a
 * company config looked up by alias, and Postgres companies are rejected with an exception before
 * anything is built. The result is stored in HttpContext.Items under a fixed key so that later
 * calls in the same request reuse it. Dispose finds that cached Entorno through the accessor,
 * releases it and removes the key. When monitoring is enabled, it logs Firebird MON$ attachment
 * counts taken before and after the release.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Threading;
using Npgsql;

namespace SabioAPI.Services
{
    public class EntornoManager : IEntornoManager, IDisposable
    {
        private readonly IConfiguracionEmpresasService _configService;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// This key is shared by both builders and Dispose, and only a SylaVel.Entorno stored under
        /// it is disposed.
        /// </summary>
        private const string ENTORNO_CACHE_KEY = "__EntornoInstance__";
        private bool _disposed = false;
        /// <summary>
        /// The counter is static, so it totals Entornos built by every instance and request. Both
        /// builders increment it through Interlocked.
        /// </summary>
        private static int _entornoCreationCount = 0;
        private readonly IConnectionPoolConfiguration _connectionPool;

        /// <summary>
        /// Returns the number of Entornos built since startup or since the last ResetCreationCount.
        /// </summary>
        public static int GetCreationCount() => _entornoCreationCount;
        public static void ResetCreationCount() => _entornoCreationCount = 0;

        /// <summary>
        /// The setting is read from configuration on each access and is false when the key is
        /// missing. Only Dispose consults it.
        /// </summary>
        private bool EnablePoolMonitoring =>
            _configuration.GetValue<bool>("Settings:Monitoring:EnablePoolMonitoring", false);

        public EntornoManager(IConfiguracionEmpresasService configService, IHttpContextAccessor contextAccessor, IConfiguration configuration, IConnectionPoolConfiguration connectionPool)
        {
            _configService = configService;
            _contextAccessor = contextAccessor;
            _configuration = configuration;
            _connectionPool = connectionPool;
        }

        /// <summary>
        /// Opens a separate connection with the given string and counts the other attachments. The
        /// result text is API: total | Desktop: ~(todas minus total) | Total: todas. It returns
        /// "N/A" when no row comes back and a fixed error text on any exception, so it never
        /// throws.
        /// </summary>
        private string ObtenerEstadoPool(string connectionString)
        {
            try
            {
                using (var conn = new FbConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // todas counts every attachment except this probe. total also requires the
                        // same user and a remote process matching one of the patterns or empty.
                        // CURRENT_CONNECTION keeps the probe from counting itself.
                        cmd.CommandText = @"
                SELECT 
                    COUNT(*) as total,
                    (SELECT COUNT(*) FROM MON$ATTACHMENTS WHERE MON$ATTACHMENT_ID <> CURRENT_CONNECTION) as todas
                FROM MON$ATTACHMENTS 
                WHERE MON$ATTACHMENT_ID <> CURRENT_CONNECTION 
                AND MON$USER = @USER
                AND (MON$REMOTE_PROCESS LIKE '%dotnet%' 
                     OR MON$REMOTE_PROCESS LIKE '%SabioAPI%'
                     OR MON$REMOTE_PROCESS LIKE '%w3wp%'
                     OR MON$REMOTE_PROCESS = '')";

                        // The user filter comes from the UserID inside the same connection string,
                        // so only attachments under that login count as API.
                        var builder = new FbConnectionStringBuilder(connectionString);
                        cmd.Parameters.AddWithValue("@USER", builder.UserID);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                var apiConns = Convert.ToInt32(reader["total"]);
                                var totalConns = Convert.ToInt32(reader["todas"]);
                                // For example, todas = 10 and total = 4 give "API: 4 | Desktop: ~6
                                // | Total: 10".
                                var desktopConns = totalConns - apiConns;
                                conn.Close();
                                return $"API: {apiConns} | Desktop: ~{desktopConns} | Total: {totalConns}";
                            }
                        }
                        conn.Close();
                        return "N/A";
                    }
                }
            }
            catch (Exception)
            {
                return "Error al obtener estado";
            }
        }

        // De momento no se desarrolló lectura ni escritura contra Postgres por la API;
        // el resto del ciclo lee siempre Firebird, así que no se intenta andar a medias.
        private static void FrenarSiEsPostgres(GlobalUsings.EmpresaConfig config)
        {
            // The exception aborts the caller before any Entorno is built, cached or counted.
            if (config.EsPostgres)
            {
                throw new InvalidOperationException("Esta función todavía no está disponible para las empresas en Postgres.");
            }
        }

        // Método para obtener entorno desde JWT params (login)
        public async Task<SylaVel.Entorno?> ObtenerEntornoDesdeCredencialesAsync(string alias, string usuario, string tipoUsuario)
        {
            // If any argument is null or empty, it returns null without a config lookup, caching
            // or counting.
            if (string.IsNullOrEmpty(alias) || string.IsNullOrEmpty(usuario) || string.IsNullOrEmpty(tipoUsuario))
            {
                return null;
            }

            // La consulta sincrónica de la configuración se ejecuta en un hilo del pool.
            var config = await Task.Run(() => _configService.ObtenerConfigPorAlias(alias));
            // An unknown alias returns null. The alias is passed as received here, while
            // ObtenerEntornoAsync lowercases the claim first.
            if (config == null)
            {
                return null;
            }

            FrenarSiEsPostgres(config);

            // The engine is fixed to Firebird_3 both in the constructor and in Motor. Logueado is
            // false on this path and true in ObtenerEntornoAsync. Version is null when there is no
            // entry assembly.
            var entorno = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.Firebird_3)
            {
                EntornoUnico = true,
                Motor = Comunes.FuncionesComunes.EMotores.Firebird_3,
                ModoServer = true,
                Logueado = false,
                Server = config.Server,
                Base = config.Database,
                User = config.User,
                Pass = config.Pass,
                Port = config.Port,
                Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                ArchLog = Comunes.FuncionesComunes.LOCAL_PATH + "MELVAZA.LOG"
            };

            // Aplicar configuración de pool del appsettings.json
            _connectionPool.AplicarConfiguracionPool(entorno);

            // These are static globals shared by every request, and each build rewrites them with
            // the same values.
            Comunes.FuncionesComunes.SysInfo = "Api Server";
            Comunes.FuncionesComunes.Version = entorno.Version;
            Comunes.FuncionesComunes.StreamActivo = "MelvaZaAPI";

            // "0"-style matching compares against the numeric value of Interno as text. Types
            // "1" and "3" both map to Cliente and "2" maps to Vendedor. Any other value leaves
            // no user set on the Entorno.
            if (tipoUsuario == ((int)Comunes.FuncionesComunes.ETiposDeUsuarios.Interno).ToString())
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Interno;
                entorno.SetUser(usuario, "", true);
            }
            else if (tipoUsuario == "1" || tipoUsuario == "3")
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Cliente;
                entorno.SetCliente(usuario, "", true);
            }
            else if (tipoUsuario == "2")
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Vendedor;
                entorno.SetVendedor(usuario, "", true);
            }

            // Cachear en HttpContext
            var httpContext = _contextAccessor?.HttpContext;
            // Outside a request there is no context, so nothing is cached and Dispose will not
            // find this Entorno. It is left to whoever receives the return value.
            if (httpContext != null)
            {
                // The cache is not checked first, so this replaces whatever Entorno was already
                // stored under the key.
                httpContext.Items[ENTORNO_CACHE_KEY] = entorno;
            }

            // The count rises whether or not the Entorno was cached.
            Interlocked.Increment(ref _entornoCreationCount);

            return entorno;
        }

        // Método para obtener entorno desde HttpContext (autenticados)
        public async Task<SylaVel.Entorno?> ObtenerEntornoAsync(HttpContext httpContext)
        {
            // Cachear el entorno en HttpContext.Items para evitar crear múltiples conexiones
            if (httpContext.Items.TryGetValue(ENTORNO_CACHE_KEY, out var cachedObj) && cachedObj is SylaVel.Entorno cachedEntorno)
            {
                // A cache hit returns the same instance for the rest of the request, with no
                // config lookup and no counter change.
                return cachedEntorno;
            }

            // Extraer datos del JWT
            var aliasClaim = httpContext.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
            var usuarioClaim = httpContext.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value;
            var tipoUsuarioClaim = httpContext.User?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;

            if (string.IsNullOrEmpty(aliasClaim) || string.IsNullOrEmpty(usuarioClaim) || string.IsNullOrEmpty(tipoUsuarioClaim))
            {
                return null;
            }

            // The lookup runs synchronously here. This method has no await, so it completes before
            // returning its task.
            var config = _configService.ObtenerConfigPorAlias(aliasClaim);
            if (config == null)
            {
                return null;
            }

            FrenarSiEsPostgres(config);

            // QueTipoSoy starts as Interno. A claim value that matches no branch below leaves it
            // Interno with no user set.
            var entorno = new SylaVel.Entorno(Comunes.FuncionesComunes.EMotores.Firebird_3)
            {
                EntornoUnico = true,
                QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Interno,
                Motor = Comunes.FuncionesComunes.EMotores.Firebird_3,
                ModoServer = true,
                Logueado = true,
                Server = config.Server,
                Base = config.Database,
                User = config.User,
                Pass = config.Pass,
                Port = config.Port,
                Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                ArchLog = Comunes.FuncionesComunes.LOCAL_PATH + "MELVAZA.LOG"
            };

            // Aplicar configuración de pool del appsettings.json
            _connectionPool.AplicarConfiguracionPool(entorno);

            Comunes.FuncionesComunes.SysInfo = "Api Server";
            Comunes.FuncionesComunes.Version = entorno.Version;
            Comunes.FuncionesComunes.StreamActivo = "MelvaZaAPI";

            if (tipoUsuarioClaim == ((int)Comunes.FuncionesComunes.ETiposDeUsuarios.Interno).ToString())
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Interno;
                entorno.SetUser(usuarioClaim, "", true);
            }
            else if (tipoUsuarioClaim == "1" || tipoUsuarioClaim == "3")
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Cliente;
                entorno.SetCliente(usuarioClaim, "", true);
            }
            else if (tipoUsuarioClaim == "2")
            {
                entorno.QueTipoSoy = Comunes.FuncionesComunes.ETiposDeUsuarios.Vendedor;
                entorno.SetVendedor(usuarioClaim, "", true);
            }

            // The context is the method's own argument, so caching is unconditional here.
            httpContext.Items[ENTORNO_CACHE_KEY] = entorno;
            Interlocked.Increment(ref _entornoCreationCount);

            return entorno;
        }

        /// <summary>
        /// Runs once, guarded by _disposed. It uses the accessor's current context rather than one
        /// passed in. Errors are logged and never rethrown, and _disposed becomes true even after
        /// an error.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                try
                {
                    var httpContext = _contextAccessor?.HttpContext;
                    if (httpContext != null && httpContext.Items.TryGetValue(ENTORNO_CACHE_KEY, out var cachedObj))
                    {
                        // A non-Entorno value under the key is not disposed, but it is still
                        // removed below.
                        if (cachedObj is SylaVel.Entorno entorno)
                        {
                            try
                            {
                                if (!EnablePoolMonitoring)
                                {
                                    entorno.Dispose();
                                }
                                else
                                {
                                    string? connectionString = null;
                                    string monBeforePool = "N/A";
                                    try
                                    {
                                        // The connection string is captured before
                                        // entorno.Dispose() so that the same database can be
                                        // probed again afterward.
                                        connectionString = entorno.DB?.connection?.ConnectionString;
                                        if (!string.IsNullOrEmpty(connectionString))
                                        {
                                            monBeforePool = ObtenerEstadoPool(connectionString);
                                        }
                                    }
                                    catch { }

                                    entorno.Dispose();

                                    // If no connection string was found, both snapshots stay "N/A"
                                    // and the log line is still written.
                                    string monAfterPool = "N/A";
                                    if (!string.IsNullOrEmpty(connectionString))
                                    {
                                        try { monAfterPool = ObtenerEstadoPool(connectionString); }
                                        catch { }
                                    }

                                    // The snapshot is logged at Warning level on every monitored
                                    // dispose, whatever the counts are.
                                    Comunes.MyLogger.logger.Warning(
                                        "[PoolMonitor] Firebird MON$ (dispose Entorno) | Antes: {Antes} | Después: {Despues}",
                                        monBeforePool, monAfterPool);
                                }
                            }
                            catch (Exception ex)
                            {
                                Comunes.MyLogger.logger.Error(ex, "Error al liberar Entorno en EntornoManager.Dispose");
                            }
                        }
                        // The inner catch swallows disposal errors, so the key is removed even
                        // when Dispose failed.
                        httpContext.Items.Remove(ENTORNO_CACHE_KEY);
                    }
                }
                catch (Exception ex)
                {
                    Comunes.MyLogger.logger.Error(ex, "Error general en EntornoManager.Dispose");
                }
                _disposed = true;
            }
        }
    }
}
