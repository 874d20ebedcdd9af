using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Los permisos de IA que maneja el administrador de la empresa. Son los oficios:
///  hasta acá llega la IA — usar a Selrovik, consultar comprobantes, cargar facturas,
///  conciliar, informes — no el código ni la base.
///
///  Los dos cuadros hacen filas a los usuarios y a los grupos y columnas a los
///  oficios, y graban con las reglas de la matriz de permisos que ya hay. Cada
///  oficio es un caso de uso que la empresa tiene en *usecase*: así la IA no puede
///  más de lo que el usuario ya puede.
/// </summary>
public sealed class IaEmpresaPermisosService : ServiceErrorBase
{
    private readonly ISabioDbContextFactory _bases;
    private readonly ISistemaConfigService _sistema;
    private readonly IGestionUsuariosService _seguridad;
    private readonly MiembrosTienda _tienda;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuracion;

    public IaEmpresaPermisosService(
        ISabioDbContextFactory bases,
        ISistemaConfigService sistema,
        IGestionUsuariosService seguridad,
        MiembrosTienda tienda,
        Microsoft.Extensions.Configuration.IConfiguration configuracion)
    {
        _bases = bases;
        _sistema = sistema;
        _seguridad = seguridad;
        _tienda = tienda;
        _configuracion = configuracion;
    }

    /// <summary>
    /// Los oficios con los que se dan permisos de IA: el caso de uso y lo que
    ///  la IA sabe hacer con él.
    /// </summary>
    private static readonly Oficio[] Oficios =
    {
        new("agent.usar", "Usar Selrovik", "", "El chat, el mail y WhatsApp. Sin esto no usa ninguno de los demás."),
        new("agent.comprobantes", "Comprobantes", "Consultar", "Consultar comprobantes y su circuito."),
        new("agent.cuentas", "Clientes y proveedores", "Consultar", "El maestro de cuentas y sus contactos."),
        new("agent.ctacte", "Cuenta corriente", "Consultar", "Saldos y movimientos de las cuentas."),
        new("agent.vendedores", "Vendedores", "Consultar", "El maestro de vendedores."),
        new("agent.datos.costos", "Costos y rentabilidad", "Consultar", "Costos, márgenes y rentabilidad."),
        new("agent.doc.leer", "Ayuda del sistema", "Consultar", "La documentación del ERP para explicar cómo se usa."),
        new("agent.agenda", "Agenda", "Hacer", "Ver y manejar la agenda."),
        new("agent.conciliacion.bancaria", "Conciliación bancaria", "Hacer", "Conciliar el extracto del banco."),
        new("agent.carga.facturas", "Carga de facturas", "Hacer", "Cargar facturas de compra."),
        new("agent.reportes", "Informes", "Hacer", "Armar informes."),
        new("agent.importaciones", "Listas de precios", "Hacer", "Curar e importar listas de precios."),
        new("agent.crm.soporte", "Respuestas del CRM", "Hacer", "Analizar un ticket y sugerir la respuesta."),
        new("agent.sql.libre", "Consultas SQL", "Técnico", "Consultas SQL de sólo lectura sobre la base."),
        new("agent.consola.sql", "Consola SQL", "Técnico", "Armar y revisar SQL en la consola."),
        new("agent.logs", "Logs", "Técnico", "Buscar quién hizo qué en el sistema."),
        new("agent.codigo.leer", "Código del sistema", "Técnico", "Leer el código del ERP para razonar (nunca lo muestra)."),
    };

    /// <summary>
    /// Lo único que se le puede dar o quitar a una plantilla de la tienda:
    ///  usar Selrovik, la ayuda y el código.
    /// </summary>
    internal static readonly string[] CapacidadesDelExterno = { "agent.usar", "agent.doc.leer", "agent.codigo.leer" };

    /// <summary>
    /// Cada oficio por su código de caso de uso, escrito como lo escribe el sistema,
    ///  sin distinguir mayúsculas de minúsculas.
    /// </summary>
    private static readonly Dictionary<string, (Oficio oficio, RalbeTiaCapabilityCodes.CodigoCapacidad cap)> PorCodigo =
        Oficios.ToDictionary(o => RalbeTiaCapabilityCodes.Resolver(o.Capacidad).Codigo,
                             o => (o, RalbeTiaCapabilityCodes.Resolver(o.Capacidad)), StringComparer.OrdinalIgnoreCase);

    private sealed record Oficio(string Capacidad, string Nombre, string Seccion, string Ayuda);

    /// <summary>
    /// Lo que la empresa hoy tiene grabado: los permisos propios de cada usuario,
    /// los de cada grupo, quién pertenece a cada grupo y los casos de uso bloqueados.
    /// </summary>
    internal sealed class Fuentes
    {
        public required Dictionary<short, Dictionary<string, bool>> Directos { get; init; }
        public required Dictionary<short, HashSet<string>> DeGrupo { get; init; }
        public required List<(short usuario, short grupo)> Miembros { get; init; }
        public required HashSet<string> Bloqueados { get; init; }

        /// <summary>A qué grupos pertenece el usuario.</summary>
        public List<short> GruposDe(short usuario) =>
            Miembros.Where(m => m.usuario == usuario).Select(m => m.grupo).ToList();

        /// <summary>
        /// El estado de cada caso de uso para un usuario: el supervisor todo;
        /// bloqueado, fuera; después el permiso propio, que puede quitar lo que
        /// hereda del grupo; si no tiene propio, lo del grupo.
        /// </summary>
        public Dictionary<string, string> EstadosDe(short usuario, bool root, IEnumerable<string> codigos)
        {
            // A user in several groups inherits the union of their use cases; a group with no rows
            // for the requested codes adds nothing.
            var porGrupo = GruposDe(usuario)
                .SelectMany(g => DeGrupo.GetValueOrDefault(g) ?? new HashSet<string>())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var propios = Directos.GetValueOrDefault(usuario) ?? new Dictionary<string, bool>();
            return codigos.ToDictionary(c => c, c => EstadoDeUsuario(root, Bloqueados.Contains(c), propios, porGrupo, c));
        }
    }

    /// <summary>
    /// Los dos cuadros de permisos de IA de la empresa: usuarios y grupos por oficio.
    /// </summary>
    public async Task<IaPermisosDTO> LeerAsync(string alias, CancellationToken ct)
    {
        try
        {
            await AsegurarCasosDeUsoAsync(alias);
            var codigos = PorCodigo.Keys.ToList();
            await using var db = _bases.CreateDbContext(alias);

            // Only users with Habili false or null are listed; a true value keeps the user out of
            // both tables and out of each group's member count. Number 0 and negatives are skipped
            // here, so store templates never appear as rows.
            var usuarios = (await db.Usuarios.AsNoTracking()
                    .Where(u => u.Numero > 0)
                    .Select(u => new { u.Numero, u.Login, u.Nombre, u.Habili, u.Esroot })
                    .ToListAsync(ct))
                .Where(u => !u.Habili.GetValueOrDefault())
                .ToList();
            var grupos = await db.Grupos.AsNoTracking()
                .Where(g => g.Numero > 0)
                .Select(g => new { g.Numero, g.Nombre })
                .ToListAsync(ct);
            var fuentes = await FuentesAsync(db, codigos, ct);
            var nombreGrupo = grupos.ToDictionary(g => g.Numero, g => (g.Nombre ?? string.Empty).Trim());

            var dto = new IaPermisosDTO { Success = true, Oficios = Columnas(alias) };

            foreach (var u in usuarios)
            {
                var root = u.Esroot.GetValueOrDefault();
                dto.Usuarios.Add(new IaPermisosFilaDTO
                {
                    Numero = u.Numero,
                    Nombre = string.IsNullOrWhiteSpace(u.Nombre) ? (u.Login ?? string.Empty).Trim() : u.Nombre.Trim(),
                    Detalle = (u.Login ?? string.Empty).Trim(),
                    EsSupervisor = root,
                    Grupos = fuentes.GruposDe(u.Numero)
                        .Select(g => nombreGrupo.GetValueOrDefault(g) ?? string.Empty)
                        .Where(n => n.Length > 0)
                        .Order()
                        .ToList(),
                    Estado = fuentes.EstadosDe(u.Numero, root, codigos),
                });
            }

            foreach (var g in grupos)
            {
                var tiene = fuentes.DeGrupo.GetValueOrDefault(g.Numero) ?? new HashSet<string>();
                // Only members still listed as users count, so disabled users and templates do not
                // add to a group's total; 1 gives "1 usuario", 0 gives "0 usuarios".
                var cantidad = fuentes.Miembros.Count(m => m.grupo == g.Numero && usuarios.Any(u => u.Numero == m.usuario));
                dto.Grupos.Add(new IaPermisosFilaDTO
                {
                    Numero = g.Numero,
                    Nombre = nombreGrupo[g.Numero],
                    Detalle = cantidad == 1 ? "1 usuario" : $"{cantidad} usuarios",
                    Estado = codigos.ToDictionary(c => c, c => tiene.Contains(c) ? "propio" : "no"),
                });
            }

            // Supervisors go first, then by name ignoring case under the current culture.
            dto.Usuarios = dto.Usuarios
                .OrderByDescending(f => f.EsSupervisor)
                .ThenBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            dto.Grupos = dto.Grupos
                .OrderBy(f => f.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return dto;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Error(ex, "IA de la empresa: no se pudieron leer los permisos de {Alias}", alias);
            return new IaPermisosDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudieron leer los permisos de IA.", ex, 500)
            };
        }
    }

    /// <summary>
    /// Graba los cambios de los cuadros, primero los grupos y después los usuarios,
    ///  y devuelve los cuadros como quedaron.
    /// </summary>
    public async Task<IaPermisosDTO> GrabarAsync(string alias, IaPermisosCambioDTO cambio, CancellationToken ct)
    {
        var usuarios = cambio.Usuarios ?? new List<IaPermisoCambioDTO>();
        var grupos = cambio.Grupos ?? new List<IaPermisoCambioDTO>();
        // An empty request writes nothing and just returns the current tables.
        if (usuarios.Count + grupos.Count == 0)
            return await LeerAsync(alias, ct);

        var disponibles = Columnas(alias)
            .Where(o => o.Disponible)
            .Select(o => o.Codigo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in usuarios.Concat(grupos))
        {
            // Any code outside the fixed list rejects the whole change before anything is written,
            // so one bad line cancels the other lines too.
            if (!PorCodigo.ContainsKey(c.Codigo ?? string.Empty))
                return Fallo($"«{c.Codigo}» no es un permiso de IA: los demás se cambian en Gestión de usuarios › Seguridad.");
            // Only granting an unavailable capability is refused; taking it away is still allowed,
            // so an old grant can be cleared after the company loses the function.
            if (!disponibles.Contains(c.Codigo) && c.Habili)
                return Fallo($"La empresa no tiene «{PorCodigo[c.Codigo].oficio.Nombre}»: no se puede dar.");
        }

        var tienda = await _tienda.LeerAsync(alias, ct);
        var plantillas = tienda.Plantillas;
        var delExterno = CapacidadesDelExterno
            .Select(c => RalbeTiaCapabilityCodes.Resolver(c).Codigo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only lines with number zero or below that the store lists as templates are checked;
        // those may only touch the three codes in CapacidadesDelExterno, resolved the same way as
        // the keys of PorCodigo.
        var aPlantilla = usuarios.FirstOrDefault(u =>
            u.Numero <= 0 && plantillas.Contains(u.Numero) && !delExterno.Contains(u.Codigo ?? string.Empty));
        if (aPlantilla is not null)
            return Fallo($"A una plantilla de la tienda sólo se le da usar Selrovik, la ayuda y el código: «{PorCodigo[aPlantilla.Codigo].oficio.Nombre}» no.");

        // All checks run against a context that is disposed before any write, so a refusal leaves
        // the database untouched.
        await using (var db = _bases.CreateDbContext(alias))
        {
            var numeros = usuarios.Select(u => u.Numero).Distinct().ToList();
            // Numbers above zero are real users; zero or below only count when the store lists
            // them as templates, so any other number at or below zero is reported as missing even
            // if the row exists.
            var existen = (await db.Usuarios.AsNoTracking()
                    .Where(u => numeros.Contains(u.Numero))
                    .Select(u => new { u.Numero, u.Esroot })
                    .ToListAsync(ct))
                .Where(u => u.Numero > 0 || plantillas.Contains(u.Numero))
                .ToList();
            var faltan = numeros.Where(n => existen.All(e => e.Numero != n)).ToList();
            if (faltan.Count > 0)
                return Fallo($"El usuario {faltan[0]} no existe.");

            // A supervisor anywhere in the request stops the whole save, even if the other users
            // are ordinary.
            var supervisor = existen.FirstOrDefault(e => e.Esroot.GetValueOrDefault());
            if (supervisor is not null)
                return Fallo($"El usuario {supervisor.Numero} es supervisor: tiene todos los permisos y no se le cambian.");

            var nGrupos = grupos.Select(g => g.Numero).Distinct().ToList();
            var gruposQueHay = await db.Grupos.AsNoTracking()
                .Where(g => nGrupos.Contains(g.Numero) && g.Numero > 0)
                .Select(g => g.Numero)
                .ToListAsync(ct);
            var noHay = nGrupos.Where(n => !gruposQueHay.Contains(n)).ToList();
            if (noHay.Count > 0)
                return Fallo($"El grupo {noHay[0]} no existe.");
        }

        try
        {
            // The use cases are ensured again before writing, since the permission matrix saves
            // against use case codes the company may not have yet.
            await AsegurarCasosDeUsoAsync(alias);
            // Groups are saved before users so the final read already reflects both; changes are
            // grouped by number so each user or group gets one matrix with all its lines. There is
            // no shared transaction: a failure partway leaves the groups already saved.
            foreach (var g in grupos.GroupBy(x => x.Numero))
                await _seguridad.GrabarPermisosGrupoAsync(alias, Matriz(g.Key, g), ct);
            foreach (var u in usuarios.GroupBy(x => x.Numero))
                await _seguridad.GrabarPermisosUsuarioAsync(alias, Matriz(u.Key, u), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Error(ex, "IA de la empresa: no se pudieron grabar los permisos de {Alias}", alias);
            return new IaPermisosDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudieron grabar los permisos de IA.", ex, 500)
            };
        }

        // The tables are read again after saving, so the answer shows the stored result, including
        // inherited and blocked states.
        return await LeerAsync(alias, ct);
    }

    /// <summary>
    /// Lee de la base los permisos propios, los de grupo, los miembros de cada
    ///  grupo y los casos de uso bloqueados, sólo de los códigos pedidos.
    /// </summary>
    internal static async Task<Fuentes> FuentesAsync(SabioDbContext.SabioDbContext db, List<string> codigos, CancellationToken ct)
    {
        // Codes are trimmed and matched ignoring case, because stored codes may carry padding or
        // another case than the resolved ones.
        var directos = (await db.Perusuarios.AsNoTracking()
                .Where(p => codigos.Contains(p.Casous))
                .Select(p => new { p.Usuari, p.Casous, p.Habili })
                .ToListAsync(ct))
            .GroupBy(p => p.Usuari)
            .ToDictionary(g => g.Key,
                          g => g.ToDictionary(p => p.Casous.Trim(), p => p.Habili, StringComparer.OrdinalIgnoreCase));

        var deGrupo = (await db.Pergrupo.AsNoTracking()
                .Where(p => codigos.Contains(p.Casous))
                .Select(p => new { p.Grupo, p.Casous })
                .ToListAsync(ct))
            .GroupBy(p => p.Grupo)
            .ToDictionary(g => g.Key,
                          g => g.Select(p => p.Casous.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase));

        // Every membership is loaded without a filter; GruposDe then scans this list once per
        // user.
        var miembros = (await db.Usuxgru.AsNoTracking()
                .Select(x => new { x.Usuari, x.Grupo })
                .ToListAsync(ct))
            .Select(x => (usuario: x.Usuari, grupo: x.Grupo))
            .ToList();

        // Only use cases with Bloque exactly true count as blocked; null counts as not blocked.
        var bloqueados = (await db.Usecase.AsNoTracking()
                .Where(u => codigos.Contains(u.Codigo) && u.Bloque == true)
                .Select(u => u.Codigo)
                .ToListAsync(ct))
            .Select(c => c.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return new Fuentes
        {
            Directos = directos,
            DeGrupo = deGrupo,
            Miembros = miembros,
            Bloqueados = bloqueados,
        };
    }

    private static string EstadoDeUsuario(bool root, bool bloqueado,
        Dictionary<string, bool> propios, HashSet<string> porGrupo, string codigo)
    {
        // Root is checked before the block, so a supervisor shows "supervisor" even on a blocked
        // use case; a blocked one shows "bloqueado" whatever own or group rows say.
        if (root) return "supervisor";
        if (bloqueado) return "bloqueado";
        // An own row wins over the groups: an own false over an inherited grant reads as
        // "quitado", an own false with nothing inherited reads as "no", so removing a grant never
        // shows as still coming from the group.
        if (propios.TryGetValue(codigo, out var habili))
            return habili ? "propio" : porGrupo.Contains(codigo) ? "quitado" : "no";
        return porGrupo.Contains(codigo) ? "grupo" : "no";
    }

    /// <summary>
    /// La matriz de Seguridad con los cambios de un usuario o de un grupo.
    /// </summary>
    private static GrabarPermisosMatrizDTO Matriz(short numero, IEnumerable<IaPermisoCambioDTO> cambios) =>
        new()
        {
            Numero = numero,
            Items = cambios.Select(c => new PermisoMatrizLineaDTO { Codigo = c.Codigo, Habili = c.Habili }).ToList()
        };

    private static IaPermisosDTO Fallo(string mensaje) =>
        new() { Success = false, Error = CreateParameterError(mensaje) };

    /// <summary>Los oficios que la empresa también da, como activos, con el motivo si no.</summary>
    private List<IaOficioDTO> Columnas(string alias) =>
            Oficios.Select(o =>
            {
                // Si la función no está en la empresa, el permiso no tiene qué habilitar.
                var cap = RalbeTiaCapabilityCodes.Resolver(o.Capacidad);
                // Only the agenda and the SQL console depend on a per-company function; every
                // other capability is always available.
                var motivo = o.Capacidad switch
                {
                    "agent.agenda" when !SabioAPI.Services.Agenda.AgendaService.Habilitada(_configuracion, alias)
                        => "La empresa no tiene la Agenda.",
                    "agent.consola.sql" when
                        !FuncionesEmpresaHelper.Habilitada(_configuracion, "ConsolaSql", alias)
                        => "La empresa no tiene la Consola SQL.",
                    _ => null,
                };

                return new IaOficioDTO
                {
                    Codigo = cap.Codigo,
                    Nombre = o.Nombre,
                    Seccion = o.Seccion,
                    Ayuda = o.Ayuda,
                    Disponible = motivo is null,
                    Motivo = motivo,
                };
            })
            .ToList();

    /// <summary>
    /// Asegura los casos de uso de los oficios: una empresa reciente todavía no
    ///  los tiene.
    /// </summary>
    internal async Task AsegurarCasosDeUsoAsync(string alias)
    {
        // Runs once per capability on every read and every save.
        foreach (var (_, cap) in PorCodigo.Values)
            await _sistema.EnsureApiPermisoUsecaseExistsAsync(alias, cap.Codigo, cap.Descripcion);
    }

}
