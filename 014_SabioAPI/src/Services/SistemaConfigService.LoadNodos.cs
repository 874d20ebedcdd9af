/*
 * Builds the list of menu nodes that the current user of a company may see, with the company taken
 * from the lowercased "Alias" claim. A distributed cache entry, keyed by alias, user type, user
 * and channel, is checked first. On a miss, a per-company DbContext is opened and the API screens
 * and MercadoLibre menu entries are ensured. Use cases, vouchers, user permissions and group
 * exclusions are then loaded, and every node is filtered and built in memory. A non-empty result
 * is cached and its key is recorded per alias so that invalidation can find it. Failures are
 * logged and yield an empty list.
 */
using Comunes.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Configuration;
using SabioDbContext;
using System.Security.Claims;
using System.Text.Json;

namespace SabioAPI.Services;

public partial class SistemaConfigService : ISistemaConfigService
{
    /// <summary>
    /// paraEscritorio selects the desktop channel. It turns off web hiding and changes the
    /// cache-key suffix from "web" to "esc".
    /// </summary>
    public async Task<List<Comunes.Models.Menu.Nodo>> LoadNodosAsync(bool paraEscritorio = false)
    {
        try
        {
            var aliasEmpresa = _contextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

            // Without a company alias no per-company database can be chosen, so an empty menu is
            // returned and nothing is cached.
            if (string.IsNullOrEmpty(aliasEmpresa))
            {
                Comunes.MyLogger.logger.Error("No se pudo identificar la empresa del usuario en LoadNodosAsync");
                return new List<Comunes.Models.Menu.Nodo>();
            }

            // Tipo que envía el cliente en el JWT. "0" = cuenta root declarada por el cliente.
            var tipoUsuarioClaim = _contextAccessor.HttpContext?.User?.Claims?
                .FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
            // Only the exact string "0" marks a root client, so a missing claim gives false.
            bool esRootCliente = tipoUsuarioClaim == "0";

            // Clave de cache: alias + tipo + usuario + canal. Root y no-root NO comparten entrada.
            var claveUsuarioCache = _contextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // For alias "x", type "0", user "15" on web, the key is the prefix followed by
            // "x:0:15:web". A missing claim leaves its segment empty.
            string cacheKey = $"{CACHE_PREFIX_NODOS}{aliasEmpresa}:{tipoUsuarioClaim}:{claveUsuarioCache}:{(paraEscritorio ? "esc" : "web")}";

            // Intentar obtener de cache distribuido
            var nodosEnCache = await _cacheService.GetAsync<List<Comunes.Models.Menu.Nodo>>(cacheKey);
            // A cache hit returns before any database work, so the ensure steps below run only on
            // cache misses.
            if (nodosEnCache != null)
                return nodosEnCache;

            // Usar Entity Framework para todo el proceso
            using (var sabioDb = _sabioDbContextFactory.CreateDbContext(aliasEmpresa))
            {
                // The ensure steps run before Usecase is queried, so entries they add are already
                // part of this load.
                await AsegurarPantallasDeLaApiAsync(sabioDb, aliasEmpresa);
                bool propago = await SabioAPI.Services.MercadoLibre.MercadoLibreMenu
                    .AsegurarAsync(sabioDb, aliasEmpresa);
                // When MercadoLibre entries were propagated, every cached node and permission
                // entry of the alias is dropped. The result built here is cached again afterwards.
                if (propago)
                {
                    await InvalidateNodosCacheAsync(aliasEmpresa);
                    await InvalidatePermisosCacheAsync(aliasEmpresa);
                }

                var numeroUsuario = await ObtenerNumeroUsuarioAsync(sabioDb, tipoUsuarioClaim, claveUsuarioCache);

                // If no user row matches numeroUsuario, FirstOrDefaultAsync yields false and the
                // user is treated as non-root.
                bool esRoot = await sabioDb.Usuarios
                    .AsNoTracking()
                    .Where(u => u.Numero == numeroUsuario)
                    .Select(u => u.Esroot ?? false)
                    .FirstOrDefaultAsync();

                // Obtener usecases con join optimizado
                var usecasesConJoin = await sabioDb.Usecase
                    .AsNoTracking()
                    .Join(sabioDb.Arbol.AsNoTracking(),
                        usecase => usecase.Rama,
                        arbol => arbol.Codigo,
                        (usecase, arbol) => new { usecase, arbol })
                    .Where(h__TransparentIdentifier0 => (h__TransparentIdentifier0.usecase.Esnodo ?? false) == true)
                    .Select(h__TransparentIdentifier0 => new { usecase = h__TransparentIdentifier0.usecase, arbol = h__TransparentIdentifier0.arbol, esComprobante = h__TransparentIdentifier0.usecase.Codigo.StartsWith("COMPRO-") || h__TransparentIdentifier0.usecase.Codigo.StartsWith("CNOCON-") || h__TransparentIdentifier0.usecase.Codigo.StartsWith("COMTES-") })
                    .ToListAsync();

                // B2BWeb = form B2B; COMPRO-xxx = form de comprobante.
                bool tieneB2bWeb = usecasesConJoin.Any(x => x.arbol.Edicio == "B2BWeb");
                // The last three characters of each voucher-type code form the Comprobantes code,
                // for example "COMPRO-FAC" gives "FAC".
                var codigosComprobante = usecasesConJoin
                    .Where(x => x.esComprobante && x.usecase.Codigo.Length >= 3)
                    .Select(x => x.usecase.Codigo.Substring(x.usecase.Codigo.Length - 3))
                    .Distinct()
                    .ToList();

                // All voucher rows are read, and matching against the codes in use happens in
                // memory.
                var comprobantes = await sabioDb.Comprobantes
                    .AsNoTracking()
                    .ToListAsync();

                HashSet<string> codigosSet = new HashSet<string>(
                    codigosComprobante.Select(c => c.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                // ToDictionary throws if two matching rows trim to the same code ignoring case.
                // The catch below then returns an empty menu.
                var lookup = comprobantes
                    .Where(c => codigosSet.Contains(c.Codigo?.Trim()))
                    .ToDictionary(
                        c => c.Codigo.Trim(),
                        c => c,
                        StringComparer.OrdinalIgnoreCase);

                // For root users both collections stay empty and are passed to CalcularPermiso as
                // they are.
                var tienePermisosPorUsuario = new Dictionary<string, bool>();
                var casosExcluidos = new HashSet<string>();

                if (!esRoot)
                {
                    // Permisos individuales del usuario
                    tienePermisosPorUsuario = await sabioDb.Perusuarios
                        .AsNoTracking()
                        .Where(pu => pu.Usuari == numeroUsuario)
                        .ToDictionaryAsync(pu => pu.Casous, pu => pu.Habili);

                    // Obtener grupos del usuario
                    var gruposUsuario = await sabioDb.Usuxgru
                        .AsNoTracking()
                        .Where(ug => ug.Usuari == numeroUsuario)
                        .Select(ug => ug.Grupo)
                        .ToListAsync();

                    // The group query is skipped when the user belongs to no group.
                    if (gruposUsuario.Count > 0)
                    {
                        // Cargar excluidos de los grupos del usuario
                        var excluidos = await sabioDb.Pergrupo
                            .AsNoTracking()
                            .Where(pg => gruposUsuario.Contains(pg.Grupo))
                            .Select(pg => pg.Casous)
                            .ToListAsync();

                        // Use-case codes excluded by any of the user's groups are gathered here.
                        casosExcluidos.UnionWith(excluidos);
                    }
                }

                // Construir todos los nodos en memoria
                var todosLosNodos = new List<Comunes.Models.Menu.Nodo>();

                // The checks below run in order, and each continue drops the current node from the
                // menu.
                foreach (var item in usecasesConJoin)
                {
                    var usecase = item.usecase;
                    var arbol = item.arbol;

                    // Ocultar en WEB nodos marcados como ocultos para web, salvo las aperturas de comprobante.
                    // NO se aplica en escritorio. Ver UseCaseVisibilidadWeb.
                    bool ocultoEnWeb = !paraEscritorio && UseCaseVisibilidadWeb.OcultaEnWeb(usecase.Weburl);
                    // Voucher-opening nodes survive the web-hidden check here. They are kept but
                    // marked hidden further down.
                    if (ocultoEnWeb && !UseCaseVisibilidadWeb.EsAperturaDeComprobante(usecase.Codigo))
                        continue;

                    var pantalla = PantallasDeLaApi.Buscar(usecase.Codigo);
                    // Screens that need a B2B store are dropped when no tree entry has edition
                    // "B2BWeb".
                    if (pantalla is { ConTiendaB2B: true } && !tieneB2bWeb)
                        continue;

                    var propia = PantallasDeLaApi.Buscar(usecase.Codigo);
                    // Screens registered in PantallasDeLaApi are kept only for the companies they
                    // belong to.
                    if (propia != null && !PantallasDeLaApi.EsDe(propia, aliasEmpresa))
                        continue;

                    // Edición IBIS: solo entran los formularios admitidos por PantallasIbis.
                    if (Edicion.EsIbis && !PantallasIbis.Entra(usecase.Codigo, usecase.Formul))
                        continue;

                    // Only permission value 1 passes the filter further down.
                    int permiso = CalcularPermiso(esRoot, usecase.Bloque, usecase.Codigo, tienePermisosPorUsuario, casosExcluidos);
                    // Ocultas en web + custom SABIO* visibles en web; los portales de comprobante
                    // también entran, pero marcados como ocultos.
                    bool ocultaEnWeb = usecase.Oculta == true || ocultoEnWeb;
                    // A custom "SABIO" menu entry counts only when the web-hidden check did not
                    // apply. A set Oculta flag alone does not stop it.
                    bool esCustomSabio = !ocultoEnWeb && usecase.Webmnu != null && usecase.Webmnu.StartsWith("SABIO");
                    bool sabioOcultoPorPortal = ocultaEnWeb && UseCaseVisibilidadWeb.EsAperturaDeComprobante(usecase.Codigo);
                    // A node is dropped if its permission is not 1, or if it is hidden and neither
                    // custom SABIO nor a voucher portal. A client that did not declare root also
                    // only sees nodes whose tree edition is "B2BWeb".
                    if (permiso != 1 || (ocultaEnWeb && !esCustomSabio && !sabioOcultoPorPortal) || (!esRootCliente && arbol.Edicio != "B2BWeb"))
                        continue;

                    string? tipCom = null;
                    int presup = 0;
                    string? signo = null;
                    string? descri = usecase.Descri;
                    // Voucher fields are filled only when the three-letter suffix is found in the
                    // lookup; otherwise they stay null or 0.
                    if (item.esComprobante && usecase.Codigo.Length >= 3)
                    {
                        var codComp = usecase.Codigo.Substring(usecase.Codigo.Length - 3);
                        if (lookup.TryGetValue(codComp, out var comp))
                        {
                            tipCom = comp.Tipo.ToString();
                            // A null Presup becomes 0.
                            presup = comp.Presup ?? 0;
                            // Pantallas "sin control" (FRMNOCON): ignorar Comprobantes.Signo y derivar
                            // el signo de Afestk (+/-).
                            signo = (usecase.Formul?.ToUpper() == "FRMNOCON")
                                ? (comp.Afestk ? "+" : "-")
                                : comp.Signo;
                            // Si el Descri del Usecase falta o repite el label, se usa el del comprobante.
                            if (string.IsNullOrWhiteSpace(descri)
                                || string.Equals(descri.Trim(), usecase.Label?.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                // With Descri "Factura" and Label "factura ", the two match after
                                // trimming and ignoring case, so the voucher description is used
                                // unless it is blank.
                                descri = string.IsNullOrWhiteSpace(comp.Descri) ? descri : comp.Descri.Trim();
                            }
                        }
                    }

                    // Codigo is trimmed and null becomes empty. Oculta is true for voucher
                    // portals, false for custom SABIO entries, and otherwise follows ocultaEnWeb.
                    todosLosNodos.Add(new Comunes.Models.Menu.Nodo
                    {
                        Codigo = (usecase.Codigo ?? string.Empty).Trim(),
                        Descri = descri,
                        CodRam = usecase.Rama,
                        Label = usecase.Label,
                        EsNodo = usecase.Esnodo ?? false,
                        Formul = usecase.Formul?.Trim(),
                        Parame = usecase.Parame,
                        Image1 = usecase.Image1?.ToUpper(),
                        Image2 = usecase.Image2?.ToUpper(),
                        Oculta = sabioOcultoPorPortal || (ocultaEnWeb && esCustomSabio ? false : ocultaEnWeb), // portal COMPRO-* oculto aun siendo sabio; custom visible
                        Permis = permiso,
                        TipCom = tipCom,
                        Presup = presup,
                        Signo = signo,
                        Edicio = arbol.Edicio, // Necesario para distinguir B2BWeb vs B2B en el cliente
                        Config = usecase.Config
                    });
                }

                // Guardar solo si hay nodos (evita cachear resultados vacíos)
                if (todosLosNodos.Count > 0)
                {
                    // Empty results are not stored, so the next call queries the database again.
                    await _cacheService.SetAsync(cacheKey, todosLosNodos, CACHE_EXPIRATION_NODOS);

                    // The key is recorded under the alias so that invalidating the alias can
                    // remove it. The bag may hold the same key more than once.
                    var cacheKeys = _nodosCacheKeysByAlias.GetOrAdd(aliasEmpresa, _ => new System.Collections.Concurrent.ConcurrentBag<string>());
                    cacheKeys.Add(cacheKey);
                }

                return todosLosNodos;
            }
        }
        catch (Exception ex)
        {
            // Any exception gives the same empty list as a user with no visible nodes, so callers
            // cannot tell the two apart.
            Comunes.MyLogger.logger.Error(ex, "Error al cargar los nodos del menú con EF Core");
            return new List<Comunes.Models.Menu.Nodo>();
        }
    }
}
