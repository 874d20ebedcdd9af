using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services
{
    /// <summary>
    /// Implementación del servicio de configuración del sistema
    /// </summary>
    public partial class SistemaConfigService : ISistemaConfigService
    {
        /// <summary>
        /// Obtiene todos los permisos del usuario por alias explícito (equivalente a GetPermisosPorAlias de Delphi).
        /// </summary>
        public async Task<Dictionary<string, bool>> GetPermisosDeUsuarioAsync(string alias, short numeroUsuario)
        {
            // An empty alias or a non-positive user number gives an empty map, without opening a
            // database.
            if (string.IsNullOrEmpty(alias) || numeroUsuario <= 0)
            {
                return new Dictionary<string, bool>();
            }

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            var propios = await CalcularPermisosAsync(db, numeroUsuario);
            return propios.Permisos;
        }

        /// <summary>
        /// Verifica si un usuario específico tiene un permiso (equivalente a fun_sys_checkuserpermis de Delphi)
        /// </summary>
        public async Task<bool> TienePermisoDeUsuarioAsync(string alias, short numeroUsuario, string codigoCasoUso)
        {
            // Invalid input denies rather than throws.
            if (string.IsNullOrEmpty(alias) || numeroUsuario <= 0 || string.IsNullOrWhiteSpace(codigoCasoUso))
            {
                return false;
            }

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            var propios = await CalcularPermisosAsync(db, numeroUsuario);
            return propios.Puede(codigoCasoUso);
        }

        /// <summary>
        /// Obtiene los permisos de varios usuarios en UNA ida a BD.
        /// Reemplaza al patrón N+1 de llamar a GetPermisosDeUsuarioAsync por cada id (p. ej. listar usuarios con su cantActividades).
        /// </summary>
        public async Task<Dictionary<short, Dictionary<string, bool>>> GetPermisosDeUsuariosAsync(string alias, IReadOnlyCollection<string> codigos)
        {
            var resultado = new Dictionary<short, Dictionary<string, bool>>();

            // An empty request returns an empty map without touching the database.
            if (string.IsNullOrEmpty(alias) || codigos == null || codigos.Count == 0)
            {
                return resultado;
            }

            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Todos los use cases (un solo SELECT).
            var usecases = await db.Usecase.AsNoTracking().ToListAsync();

            var usuarios = await db.Usuarios.AsNoTracking().ToListAsync();
            var directos = await db.Perusuarios.AsNoTracking().ToListAsync();
            var usuxgru = await db.Usuxgru.AsNoTracking().ToListAsync();
            var pergrupo = await db.Pergrupo.AsNoTracking().ToListAsync();

            foreach (var u in usuarios)
            {
                // Each user's entry covers the requested catalogue codes and combines the root
                // flag, the block flag and the user's direct and group grants.
                var permisosDirectos = directos.Where(pu => pu.Usuari == u.Numero).ToDictionary(pu => pu.Casous, pu => pu.Habili);
                var grupos = usuxgru.Where(ug => ug.Usuari == u.Numero).Select(ug => ug.Grupo).ToList();
                var permisosGrupo = pergrupo.Where(pg => grupos.Contains(pg.Grupo)).Select(pg => pg.Casous).ToHashSet();
                resultado[u.Numero] = usecases.Where(uc => codigos.Contains(uc.Codigo)).ToDictionary(uc => uc.Codigo, uc => CalcularPermiso(u.Esroot ?? false, uc.Bloque, uc.Codigo, permisosDirectos, permisosGrupo) == 1);
            }

            return resultado;
        }

        /// <summary>
        /// Calcula los permisos de un usuario teniendo en cuenta sus grupos y el
        /// flag Esroot. Los grupos combinan con OR; los grupos prevalecen sobre el permiso formal.
        /// </summary>
        private static async Task<PermisosDelUsuario> CalcularPermisosAsync(SabioDbContext.SabioDbContext db, short numeroUsuario)
        {
            // A user number of zero or less, or one with no row, short-circuits to non-root.
            bool esRoot = numeroUsuario > 0
                && await db.Usuarios
                    .AsNoTracking()
                    .Where(u => u.Numero == numeroUsuario)
                    .Select(u => u.Esroot ?? false)
                    .FirstOrDefaultAsync();

            var usecases = await db.Usecase.AsNoTracking().ToListAsync();

            var permisosDirectos = new Dictionary<string, bool>();
            var permisosGrupo = new HashSet<string>();
            // Root users skip the direct and group queries, because their result does not depend
            // on them.
            if (!esRoot)
            {
                // ToDictionaryAsync throws on a duplicate Casous key for the same user.
                permisosDirectos = await db.Perusuarios
                    .AsNoTracking()
                    .Where(pu => pu.Usuari == numeroUsuario)
                    .ToDictionaryAsync(pu => pu.Casous, pu => pu.Habili);

                var grupos = await db.Usuxgru
                    .AsNoTracking()
                    .Where(ug => ug.Usuari == numeroUsuario)
                    .Select(ug => ug.Grupo)
                    .ToListAsync();

                // The group query is skipped when the user belongs to no group, avoiding an empty
                // IN list.
                if (grupos.Count > 0)
                {
                    var permisosGrupoLista = await db.Pergrupo
                        .AsNoTracking()
                        .Where(pg => grupos.Contains(pg.Grupo))
                        .Select(pg => pg.Casous)
                        .ToListAsync();
                    permisosGrupo = permisosGrupoLista.ToHashSet();
                }
            }

            // Every catalogue code gets an entry, so codes missing from the map are not use cases,
            // not just denied ones.
            var resultado = usecases.ToDictionary(
                u => u.Codigo,
                u => CalcularPermiso(esRoot, u.Bloque, u.Codigo, permisosDirectos, permisosGrupo) == 1);

            return new PermisosDelUsuario(resultado, esRoot);
        }

        /// <summary>
        /// Obtiene el estado de permisos de varios casos de uso
        /// </summary>
        public async Task<Dictionary<string, bool>> CheckPermisosAsync(string alias, params IEnumerable<string> codigos)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                }

                // Codes are trimmed, normalised to the ten-character use-case form, and
                // deduplicated without regard to case, so " caj100 " and "CAJ100" become one key.
                var codigosList = (codigos ?? [])
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => ApiUseCaseAuthorization.NormalizeCodigoUseCase10(c.Trim()))
                    .Where(c => c.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (codigosList.Count == 0)
                {
                    return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                }

                var propios = await PermisosDelPedidoAsync(alias);
                // Ensuring the permissions can add rows, so the cached map is loaded again only
                // when it reports a change, and later lookups see the new codes.
                if (await AutorizarPantallasDeAbmAsync(propios, alias, codigosList))
                {
                    propios = await PermisosDelPedidoAsync(alias);
                }

                var resultado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                // ROOT habilita todos los casos de uso; el resto pasa por la resolución normal.
                if (propios.EsRoot)
                {
                    foreach (var c in codigosList)
                    {
                        resultado[c] = true;
                    }

                    return resultado;
                }

                // Clave recortada, sin distinguir mayúsculas (OrdinalIgnoreCase).
                var permisos = propios.Permisos;
                foreach (var c in codigosList)
                {
                    bool habilitado = false;
                    // This is a linear scan because stored keys may carry padding or differ in
                    // case; the first key that matches once trimmed decides, and a code with no
                    // matching key stays false.
                    foreach (var kv in permisos)
                    {
                        if (string.Equals(kv.Key.Trim(), c, StringComparison.OrdinalIgnoreCase))
                        {
                            habilitado = kv.Value;
                            break;
                        }
                    }

                    resultado[c] = habilitado;
                }

                return resultado;
            }
            catch (Exception ex)
            {
                // Any failure yields an empty map, so callers see every code as not granted.
                MyLogger.logger.Error(ex, "Error en CheckPermisosAsync");
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Verifica si el usuario actual tiene un permiso específico (habilitado + puede operar)
        /// </summary>
        public async Task<bool> TienePermisoAsync(string alias, string codigoCasoUso)
        {
            var propios = await PermisosDelPedidoAsync(alias);
            // A null code is passed as an empty string so the ensure step always gets a non-null
            // entry.
            if (await AutorizarPantallasDeAbmAsync(propios, alias, new[]
            {
                codigoCasoUso ?? string.Empty,
            }))
            {
                propios = await PermisosDelPedidoAsync(alias);
            }

            if (propios.Puede(codigoCasoUso))
            {
                return true;
            }

            // A denied code can still be granted through the cash/delivery-note scale fallback.
            if (await NoConDesdeBalanzaAsync(alias, codigoCasoUso, propios.Permisos))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Delphi: CAJ100NOCON (caja) / CAJ200NOCON (remito) habilitan a un usuario que NO está en UVMAESTRO
        /// para operar con la pantalla del sucursal de balanza (casos CAJ100/CAJ200 sin codigo de balanza).
        /// El catálogo estándar solo trae las variantes suffixed (CAJ100-00001…); en ese caso también
        /// consultamos el caso CAJ100NOCON.
        /// </summary>
        private async Task<bool> NoConDesdeBalanzaAsync(string alias, string codigoCasoUso, Dictionary<string, bool> permisos)
        {
            const string prefijoCaja = "CAJ100-";
            const string prefijoRemito = "CAJ200-";

            // Suffixed → base: CAJ100-00001 → CAJ100NOCON.
            // Base → resolver la balanza visible para ESTE usuario (su UVMAESTRO o la 1) y
            // convocar al permiso de esa balanza: si el usuario la tiene, el caso es ella; si no
            // (ni esa ni la 1) y tiene CAJ100NOCON, el caso es el NOCON. Sin caso → no se habilita.
            string? soloNocon = null;
            string? balanza = null;
            // Only the bare base codes take the NOCON route, and only when the user's map has an
            // entry for the NOCON code, whatever its flag; suffixed codes skip this block with
            // balanza left null.
            if (codigoCasoUso is "CAJ100" or "CAJ200")
            {
                var viaNocon = codigoCasoUso + "NOCON";
                if (permisos.TryGetValue(viaNocon, out _))
                {
                    soloNocon = viaNocon;
                    // The scale number is read from the SUCBALSERV key inside the CAJAMD parameter
                    // string; a missing parameter is treated as empty text.
                    balanza = ValorParame(await _sabioDbContextFactory.ObtenerParaMeAsync(alias, "CAJAMD", fabrica: true) ?? "", "SUCBALSERV");
                    // No configured scale means the NOCON route cannot name a scale, so access is
                    // denied.
                    if (balanza.Length == 0)
                    {
                        return false;
                    }
                }
            }

            // On the NOCON route the prefix test runs against the base code followed by "-", so
            // "CAJ100" and "CAJ200" resolve to their suffixed family prefix.
            var unviaCaso = soloNocon != null ? codigoCasoUso + "-" : codigoCasoUso;
            var prefijo = unviaCaso.StartsWith(prefijoCaja, StringComparison.OrdinalIgnoreCase)
                ? prefijoCaja
                : unviaCaso.StartsWith(prefijoRemito, StringComparison.OrdinalIgnoreCase)
                    ? prefijoRemito
                    : null;
            // Codes outside the two cash families never gain access through this fallback.
            if (prefijo == null)
            {
                return false;
            }

            string unviaCodigo;
            if (balanza != null)
            {
                // El caso base convoca al permiso suffixed de la balanza visible para este
                // usuario (prefijo + balanza), sea del NOCON o de su propio UVMAESTRO.
                unviaCodigo = prefijo + balanza.PadLeft(5, '0');
                if (!permisos.TryGetValue(unviaCodigo, out bool habilitadoSuf))
                {
                    return false;
                }

                // Access needs an enabled suffixed entry for the resolved scale.
                return habilitadoSuf;
            }

            // La balanza convocada es la ÚLTIMA en ORDEN (no la de casos de uso Caju NOCON).
            var numeros = new List<short>();
            foreach (var kv in permisos)
            {
                if (!kv.Key.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only keys whose tail after the prefix parses as a short between 1 and 89 count
                // as scale numbers; "CAJ100-00003" yields 3, while "CAJ100-00090" or a non-numeric
                // tail is skipped.
                if (!short.TryParse(kv.Key.AsSpan(prefijo.Length), out var n) || n <= 0 || n >= 90)
                {
                    continue;
                }

                numeros.Add(n);
            }

            if (numeros.Count == 0)
            {
                return false;
            }

            // Sorting ascending makes numeros[^1] the highest scale number, so with keys for
            // scales 1 and 3 the chosen code is the one for 3.
            numeros.Sort();

            // The highest number is padded to five digits, so 3 becomes "CAJ100-00003" under the
            // cash prefix.
            unviaCodigo = prefijo + numeros[^1].ToString("00000");
            // When the requested code is the highest scale's code itself, its stored flag decides.
            if (string.Equals(unviaCodigo, unviaCaso, StringComparison.OrdinalIgnoreCase))
            {
                return permisos.TryGetValue(unviaCodigo, out bool habilitadoMax) && habilitadoMax;
            }

            // A lower-numbered scale code defers to a full permission check of the highest scale's
            // code, so it is enabled whenever that code is.
            return await TienePermisoAsync(alias, unviaCodigo);
        }

        private static string ValorParame(string parame, string clave)
        {
            foreach (var par in (parame ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // A pair with no '=' or with '=' first has no key and is skipped; idx <= 0 covers
                // both cases.
                var idx = par.IndexOf('=');
                if (idx <= 0 || !string.Equals(par[..idx].Trim(), clave, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first matching key wins; the value is trimmed and its single quotes are
                // stripped, so "SUCBALSERV='7'" yields "7".
                return par[(idx + 1)..].Trim().Replace("'", "");
            }

            // Callers read an empty result as "not configured".
            return "";
        }

        /// <summary>
        /// Dos casos de uso comparables en una sola consulta: habilitado si uno cualquiera lo está
        /// (caja/remito compartiendo la misma pantalla bajo la variante suffixed del MD).
        /// </summary>
        public async Task<bool> TienePermisoAsync(string alias, string codigoGenerico, string codigoComprobante)
        {
            var propios = await PermisosDelPedidoAsync(alias);

            // A generic code ending in "COM" has those three letters replaced by the voucher code;
            // any other generic code gets the voucher code appended. With "FACCOM" and "A", the
            // second code is "FACA".
            var codigoComprobanteCaso = !codigoGenerico.EndsWith("COM", StringComparison.OrdinalIgnoreCase)
                ? codigoGenerico + codigoComprobante
                : codigoGenerico[..^3]+ codigoComprobante ;

            // Either code alone is enough to grant access.
            return propios.Puede(codigoGenerico) || propios.Puede(codigoComprobanteCaso);
        }

        /// <summary>
        /// Verifica si el usuario actual es supervisor (usuario con Esroot = true)
        /// </summary>
        public async Task<bool> EsUsuarioSupervisorAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return false;
                }

                // Obtener la información del usuario desde los claims
                var tipoUsuario = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;

                var usuarioNumeroClaim = _contextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "UserId")?.Value;

                // Verificar en la base de datos
                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var numeroUsuario = await ObtenerNumeroUsuarioAsync(db, tipoUsuario, usuarioNumeroClaim);

                    // Without a resolvable user from the claims, the caller is not a supervisor.
                    if (numeroUsuario <= 0)
                    {
                        return false;
                    }

                    var usuario = await db.Usuarios
                        .AsNoTracking()
                        .Where(u => u.Numero == numeroUsuario)
                        .Select(u => (bool?)u.Esroot)
                        .FirstOrDefaultAsync();

                    // A missing user row or a null Esroot both count as not supervisor.
                    return usuario ?? false;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en EsUsuarioSupervisorAsync");
                return false;
            }
        }

        /// <summary>
        /// Verifica si el usuario tiene acceso a una caja específica
        /// </summary>
        public async Task<bool> TienePermisoCajaAsync(string alias, short numeroCaja)
        {
            try
            {
                if (string.IsNullOrEmpty(alias) || numeroCaja <= 0)
                {
                    return false;
                }

                // Verificar si es supervisor (tiene acceso a todo)
                var esSupervisor = await EsUsuarioSupervisorAsync(alias);
                // Supervisors pass for every cash register without a per-register use case.
                if (esSupervisor)
                {
                    return true;
                }

                // Verificar si tiene el caso de uso específico para la caja: CAJA_ + número de caja de 5 dígitos.
                var codigoCasoUso = $"CAJA_{numeroCaja:00000}";
                // This path also runs the ensure step and the scale fallback of the single-code
                // check.
                return await TienePermisoAsync(alias, codigoCasoUso);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error en TienePermisoCajaAsync");
                return false;
            }
        }

        /// <summary>
        /// Asegura la existencia en MAESTRO de las pantallas (casos de uso) de esta API. A diferencia de
        /// una API .NET separada, ésta se sirve desde un alias ya provisionado, así que se invoca en la
        /// PRIMERA llamada de cada alias (desde ApiUseCaseAuthorization), no en la inicialización: el
        /// (alias) que viene en las requests lo fija el servidor de forma segura. Luego el estado queda
        /// cacheado y no se revisa más.
        /// </summary>
        public async Task AsegurarPantallasDeLaApiAsync(string alias)
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
            await AsegurarPantallasDeLaApiAsync(db, alias);
        }

        /// <summary>
        /// Si la CUENTA del alias no trajo todas las pantallas de la API: corre el script en un temporal,
        /// copia las faltantes a la cuenta y lo revierte. Opera sobre el db ya abierto por el caller.
        /// </summary>
        private async Task AsegurarPantallasDeLaApiAsync(SabioDbContext.SabioDbContext db, string alias)
        {
            try
            {
                // Modelo de datos actualizado (UAUD01MD y siguientes) antes de tocar sus tablas.
                await db.EnsureUavDashboardIconSchemaAsync();

                // These registrations run on every call, before the completeness check, so a newly
                // added API screen is inserted even on an alias whose account is already complete.
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "PedidosL", "API: Exportar actividad de pedidos a Excel");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "UsuariosL", "API: Exportar lista de usuarios e instituciones a Excel");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "OflicioL", "API: Exportar papeles de trabajo y reclasificaciones a Excel");

                // Pantalla del wizard "nuevo papel de trabajo" — bajo USECASE_RECONM (Conciliación por saldos).
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "ComaSElem", "API: Nuevo papel de trabajo - buscar padrón a copiar");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "BuscarComa", "API: Nuevo papel de trabajo - buscar cuentas a incluir");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "ComaS", "API: Nuevo papel de trabajo - buscar padrón y resultado");

                // Ciclo de cierre asistido — bajo USECASE_CIERREA (Procesos de cierre anual).
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "CaProceso", "API: Ciclo de cierre asistido (listar, crear e iniciar)");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "CaPasos", "API: Pasos de un ciclo de cierre asistido");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "CaPasoms", "API: Pasos y estado de un ciclo de cierre asistido");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "OflicioNA", "API: Borradores del ciclo y reclasificaciones a Excel");

                // Ambiente del cierre asistido (base paralela y decorrido).
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "CaAmbiente", "API: Crear y decorrer el ambiente del cierre asistido");
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "CaAmbienteE", "API: Estado del ambiente del cierre asistido");

                // Borrador del asiento — bajo USECASE_OFICIO (Papeles de trabajo - OFICIO).
                await PermisosHelper.EnsureApiPermisoLDExportAsync(db, "Oficio", "API: Modificar papel de trabajo (prepara y guarda el asiento)");

                // A complete account skips cloning the scratch database, which is the expensive
                // step.
                if (await PermisosHelper.CuentaMinimaCompletaAsync(db))
                {
                    return;
                }

                // The scratch clone is disposed as soon as the missing screens are copied.
                using (SabioDbContext.SabioDbContext scratch = await PermisosHelper.CrearTemporalClonadoAsync(
                    db,
                    buildProvider: (_, provider) => provider,
                    ct: CancellationToken.None))
                {
                    await SembrarPantallasDeApiAsync(alias, scratch);
                    await PermisosHelper.ReplicarPantallasFaltantesDesdeScratchAsync(db, scratch, ApplicationConstants.PrefijosPantallasLDExport, alias);
                }

                // The node cache is cleared only after screens were copied, so menus show the new
                // entries.
                await InvalidateNodosCacheAsync(alias);
            }
            catch (Exception ex)
            {
                // Best-effort: una falla en el aseguramiento no debe bloquear el request; se reintenta la próxima vez.
                MyLogger.logger.Warning(ex, "AsegurarPantallasDeLaApiAsync: fallo asegurando los casos de uso de la API en Maestro (alias {Alias})", alias);
            }
        }

        /// <summary>
        /// Asegura un caso de uso en USECASE, colgado de una rama del ARBOL. Idempotente: si no existe, lo crea.
        /// </summary>
        public Task EnsureApiPermisoUsecaseExistsAsync(string alias, string codigo, string descripcion)
        {
            return AltaDePermisoAsync(alias, codigo, descripcion, null);
        }

        private async Task AltaDePermisoAsync(string alias, string codigo, string descripcion, string? rama)
        {
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(codigo))
            {
                return;
            }

            var cod = codigo.Trim();
            // Codes are cut to 10 characters, so two long codes that share their first ten
            // characters map to one use case.
            if (cod.Length > 10)
            {
                cod = cod[..10];
            }

            try
            {
                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Idempotente: si ya existe (por código), no hacer nada.
                    var yaExiste = await db.Usecase
                        .AsNoTracking()
                        .AnyAsync(u => u.Codigo == cod);

                    // An existing code is left untouched, and its description and branch are not
                    // updated.
                    if (yaExiste)
                    {
                        return;
                    }

                    // Resolver la rama del arbol:
                    // 1) Si el caller pasó una rama explícita, respetarla (p.ej. "USECASE", "USECASE_OFICIO").
                    // 2) Si no, tomar la mayor rama de un caso de uso que no sea nodo ni empiece con "#".
                    // 3) Si tampoco existe uno, usar el primer nodo Arbol.
                    string? ramaResolved;
                    if (!string.IsNullOrWhiteSpace(rama))
                    {
                        ramaResolved = rama.Trim();
                    }
                    else
                    {
                        // The branch is the greatest Rama in ordinal order, among use cases that
                        // are not nodes and whose code is not null and does not start with "#".
                        ramaResolved = await db.Usecase
                            .AsNoTracking()
                            .Where(u => (u.Esnodo ?? false) == false && u.Codigo != null && !u.Codigo.StartsWith("#"))
                            .OrderByDescending(u => u.Rama)
                            .Select(u => u.Rama)
                            .FirstOrDefaultAsync();
                    }

                    if (string.IsNullOrEmpty(ramaResolved))
                    {
                        ramaResolved = await db.Arbol
                            .AsNoTracking()
                            .OrderBy(a => a.Orden)
                            .Select(a => a.Codigo)
                            .FirstOrDefaultAsync();
                    }

                    // With no branch available the insert is skipped, leaving only a warning.
                    if (string.IsNullOrEmpty(ramaResolved))
                    {
                        MyLogger.logger.Warning(
                            "EnsureApiPermisoUsecaseExistsAsync: sin rama ARBOL/USECASE para insertar {Codigo} en alias {Alias}",
                            cod,
                            alias);
                        return;
                    }

                    var desc = string.IsNullOrWhiteSpace(descripcion)
                        ? "Permiso API " + cod
                        : descripcion.Trim();
                    // The description is cut to 40 characters and also used as the label.
                    if (desc.Length > 40)
                    {
                        desc = desc[..40];
                    }

                    var nuevo = new UsecaseModel
                    {
                        Codigo = cod,
                        Descri = desc,
                        Label = desc,
                        Bloque = false,
                        Rama = ramaResolved,
                        Esnodo = false,
                        Nodo = cod,
                        Oculta = true
                    };

                    db.Usecase.Add(nuevo);
                    await db.SaveChangesAsync();

                    // Invalida el cache del arbol completo para que el nuevo nodo aparezca en el menu.
                    await InvalidateNodosCacheAsync(alias);
                    await InvalidatePermisosCacheAsync(alias);
                }
            }
            catch (DbUpdateException ex)
            {
                // Race condition / índice único: otro request insertó primero. No es fatal.
                MyLogger.logger.Warning(
                    ex,
                    "EnsureApiPermisoUsecaseExistsAsync: posible duplicado al insertar {Codigo}",
                    cod);
                // A duplicate insert still clears the caches, because the other request's row
                // exists now.
                await InvalidateNodosCacheAsync(alias);
                await InvalidatePermisosCacheAsync(alias);
            }
            catch (Exception ex)
            {
                // Other failures are logged and swallowed, so callers never see an exception from
                // this method.
                MyLogger.logger.Error(ex, "EnsureApiPermisoUsecaseExistsAsync: error al insertar USECASE {Codigo}", cod);
            }
        }

        /// <summary>
        /// Obtiene el catálogo de monedas para el Front
        /// </summary>
        public async Task<List<MonedasModel>> GetMonedasAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return new List<MonedasModel>();
                }

                var cacheKey = CACHE_PREFIX_MONEDAS + alias;
                var cached = await _cacheService.GetAsync<List<MonedasModel>>(cacheKey);
                if (cached != null)
                {
                    return cached;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var result = await db.Monedas
                        .AsNoTracking()
                        .OrderBy(m => m.Numero)
                        .ToListAsync();

                    // Empty results are not cached, so a catalogue filled later shows up on the
                    // next call.
                    if (result.Count > 0)
                    {
                        await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TABLAS_AUX);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // Errors return an empty list, the same as an empty catalogue.
                MyLogger.logger.Error(ex, "Error al obtener monedas");
                return new List<MonedasModel>();
            }
        }

        /// <summary>
        /// Obtiene el catálogo de depósitos para el Front
        /// </summary>
        public async Task<List<DepositosModel>> GetDepositosAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return new List<DepositosModel>();
                }

                var cacheKey = CACHE_PREFIX_DEPOSITOS + alias;
                var cached = await _cacheService.GetAsync<List<DepositosModel>>(cacheKey);
                if (cached != null)
                {
                    return cached;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var result = await db.Depositos
                        .AsNoTracking()
                        .OrderBy(d => d.Numero)
                        .ToListAsync();

                    // Empty results are not cached, so a catalogue filled later shows up on the
                    // next call.
                    if (result.Count > 0)
                    {
                        await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TABLAS_AUX);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener depósitos");
                return new List<DepositosModel>();
            }
        }

        /// <summary>
        /// Obtiene el catálogo de vendedores para el Front
        /// </summary>
        public async Task<List<VendedoresModel>> GetVendedoresAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return new List<VendedoresModel>();
                }

                var cacheKey = CACHE_PREFIX_VENDEDORES + alias;
                var cached = await _cacheService.GetAsync<List<VendedoresModel>>(cacheKey);
                if (cached != null)
                {
                    return cached;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    // Salespeople are ordered by name; the other catalogues are ordered by number.
                    var result = await db.Vendedores
                        .AsNoTracking()
                        .OrderBy(v => v.Nombre)
                        .ToListAsync();

                    // Empty results are not cached, so a catalogue filled later shows up on the
                    // next call.
                    if (result.Count > 0)
                    {
                        await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TABLAS_AUX);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener vendedores");
                return new List<VendedoresModel>();
            }
        }

        /// <summary>
        /// Obtiene el catálogo de listas de precios para el Front
        /// </summary>
        public async Task<List<ListapreciosModel>> GetListasPreciosAsync(string alias)
        {
            try
            {
                if (string.IsNullOrEmpty(alias))
                {
                    return new List<ListapreciosModel>();
                }

                var cacheKey = CACHE_PREFIX_LISTAS + alias;
                var cached = await _cacheService.GetAsync<List<ListapreciosModel>>(cacheKey);
                if (cached != null)
                {
                    return cached;
                }

                using (SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias))
                {
                    var result = await db.Listaprecios
                        .AsNoTracking()
                        .OrderBy(l => l.Numero)
                        .ToListAsync();

                    // Empty results are not cached, so a catalogue filled later shows up on the
                    // next call.
                    if (result.Count > 0)
                    {
                        await _cacheService.SetAsync(cacheKey, result, CACHE_EXPIRATION_TABLAS_AUX);
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener listas de precios");
                return new List<ListapreciosModel>();
            }
        }
    }
}
