/*
 * Works out what the current request's user may do in the Planner for a company alias, and throws
 * UnauthorizedAccessException when a required right is missing. Every public method first gets a
 * Yo snapshot from YoAsync, which combines the UserId claim, the supervisor flag, named
 * permissions, access to a CRM chat screen and the per-company switch. The snapshot is computed
 * once per service instance and then reused. Edit rights compare a task's responsable and usuario
 * with the user's own values, and plan leadership comes from the Lideres list read through
 * CrmPlannerConfigStore. AsignarLiderAsync rewrites that list and then publishes a live event.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using System.Collections.Concurrent;

namespace SabioAPI.Services.CRM
{
    public class CrmPlannerAccesoService : ServiceErrorBase, ICrmPlannerAccesoService
    {
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly IHttpContextAccessor _http;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly CrmPlannerEnVivo _enVivo;
        private readonly IConfiguration _configuration;

        /// Una corrida por alias.
        private static readonly ConcurrentDictionary<string, bool> PermisosCreados = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Permission codes checked through ISistemaConfigService; the first two are also
        /// registered as use cases the first time CalcularYoAsync runs for an alias.
        /// </summary>
        internal const string PermisoUsar = "PLANUSAR";
        internal const string PermisoDirigir = "PLANDIRIGE";
        private const string PermisoAlta = "ALTAMOVREL";
        private const string PermisoModificacion = "MODIMOVREL";

        /// El formulario del CRM chat: quien tiene permiso a esa pantalla usa el Planner.
        private const string PantallaCrm = "CrmChat";

        /// Las operaciones del Planner se habilitan por empresa. La API lo respeta en el mismo punto donde
        /// mira los permisos del usuario: si la operación está apagada, el acceso es inexistente.
        public static bool Habilitado(IConfiguration configuration, string? alias)
            => configuration.GetValue<bool>("Settings:Planner:Enabled", true)
            && FuncionesEmpresaHelper.Habilitada(configuration, "Planner", alias);

        public CrmPlannerAccesoService(
            ISabioDbContextFactory dbFactory,
            IHttpContextAccessor http,
            ISistemaConfigService sistemaConfig,
            CrmPlannerEnVivo enVivo,
            IConfiguration configuration)
        {
            _dbFactory = dbFactory;
            _http = http;
            _sistemaConfig = sistemaConfig;
            _enVivo = enVivo;
            _configuration = configuration;
        }

        /// <summary>
        /// Crear, Modificar and the recording flags are ANDed with Usar, but TopeGrabacion and
        /// AltoGrabacion are filled in regardless of the user's rights. Dirigir needs no such AND
        /// because DirigeTodo is already false when the company has the Planner off.
        /// </summary>
        public async Task<CrmPlannerPermisosDTO> PermisosAsync(string? alias, CancellationToken ct = default)
        {
            var yo = await YoAsync(alias, ct);

            return new CrmPlannerPermisosDTO
            {
                Usar = yo.Usar,
                Dirigir = yo.DirigeTodo,
                Crear = yo.Usar && yo.Crear,
                Modificar = yo.Usar && yo.Modificar,
                Usuario = yo.Usuario,
                Responsable = yo.Responsable,
                Grabaciones = yo.Usar && CrmPlannerGrabacionesService.Habilitadas(_configuration, alias),
                TopeGrabacion = CrmPlannerGrabacionesService.Tope(_configuration),
                AltoGrabacion = CrmPlannerGrabacionesService.AltoMaximo(_configuration),
                Transcribir = yo.Usar && CrmPlannerGrabacionesService.Transcribe(_configuration, alias),
                Analizar = yo.Usar && CrmPlannerGrabacionesService.Analiza(_configuration, alias),
            };
        }

        public async Task ExigirUsarAsync(string? alias, CancellationToken ct = default)
        {
            // Checked before loading Yo so a disabled company gets its own message, even though
            // Yo.Usar would also be false in that case.
            if (!Habilitado(_configuration, alias))
            {
                throw new UnauthorizedAccessException(
                    "El Planner no está habilitado en esta empresa. Se prende en la configuración de la API (Agenda, Planner y envíos).");
            }

            var yo = await YoAsync(alias, ct);

            if (!yo.Usar)
            {
                throw new UnauthorizedAccessException(
                    "No tenés el Planner habilitado. Pedile a un supervisor el permiso «Planner: usar los planes».");
            }
        }

        public async Task ExigirDirigirTodoAsync(string? alias, string accion, CancellationToken ct = default)
        {
            // DirigeTodo already includes the company switch, so this single check also rejects
            // everyone when the Planner is off.
            var yo = await YoAsync(alias, ct);

            if (!yo.DirigeTodo)
            {
                throw new UnauthorizedAccessException(
                    $"Para {accion} hace falta ser supervisor o tener el permiso «Planner: dirigir los planes».");
            }
        }

        public async Task<bool> DirigeAsync(string? alias, int cuenta, int tipo, CancellationToken ct = default)
        {
            var yo = await YoAsync(alias, ct);

            // True for a user with Usar who either directs every plan or is recorded as the leader
            // for this exact cuenta and tipo pair.
            return yo.Usar && (yo.DirigeTodo || EsLider(alias, yo, cuenta, tipo));
        }

        public async Task ExigirEditarAsync(string? alias, int numero, CancellationToken ct = default)
        {
            var yo = await YoAsync(alias, ct);

            // Usar being false means either the company switch is off or the user lacks access, so
            // ExigirUsarAsync always throws here and picks the matching message.
            if (!yo.Usar)
            {
                await ExigirUsarAsync(alias, ct);
            }

            if (!yo.Modificar)
            {
                throw new UnauthorizedAccessException("No tenés permiso para modificar tareas (MODIMOVREL).");
            }

            await using var db = _dbFactory.CreateDbContext(alias);
            // The fields are cast to nullable in the projection, and the ?? 0 fallbacks below turn
            // missing values into 0, which never matches because EsSuya and EsLider require
            // positive user values.
            var t = await db.Mov_Relaciones.AsNoTracking()
                .Where(m => m.Numero == numero)
                .Select(m => new { Cuenta = (int?)m.Cuenta, Tipo = (short?)m.Tiprel, Responsable = (short?)m.Respon, Usuario = (short?)m.Usuari })
                .FirstOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException($"La tarea #{numero} no existe.");

            // Access is granted to the task's owner or its loader, then to anyone who directs all
            // plans, then to the plan's leader. Lider is read again only to name that leader in
            // the message.
            if (!EsSuya(yo, t.Responsable ?? 0, t.Usuario ?? 0) && !yo.DirigeTodo && !EsLider(alias, yo, t.Cuenta ?? 0, t.Tipo ?? 0))
            {
                var lider = Lider(alias, t.Cuenta ?? 0, t.Tipo ?? 0);

                throw new UnauthorizedAccessException(
                    lider == null
                        ? "Esta tarea es de otro: la cambia su responsable, quien la cargó o quien dirige el plan."
                        : $"Esta tarea es de otro: la cambia su responsable, quien la cargó o {lider.Nombre}, que dirige el plan.");
            }
        }

        /// Si el responsable es el del usuario: por su código o por el nombre normalizado de la respondedora.
        public async Task<bool> EsMiResponsableAsync(string? alias, int responsable, CancellationToken ct = default)
        {
            var yo = await YoAsync(alias, ct);

            // A code outside 1..short.MaxValue cannot be looked up, because the query casts it to
            // short. An empty Clave leaves nothing to compare names against.
            if (responsable <= 0 || responsable > short.MaxValue || yo.Clave.Length == 0)
            {
                return false;
            }

            // Fast path: the code found for the user in CalcularYoAsync. Otherwise a different
            // code whose name normalizes to the same key also counts.
            if (responsable == yo.Responsable)
            {
                return true;
            }

            await using var db = _dbFactory.CreateDbContext(alias);
            var nombre = await db.Responsables_Relaciones.AsNoTracking()
                .Where(r => r.Numero == (short)responsable)
                .Select(r => r.Nombre)
                .FirstOrDefaultAsync(ct);

            return CrmComercialService.ClaveNombre(nombre) == yo.Clave;
        }

        public async Task MarcarEditablesAsync(string? alias, IEnumerable<CrmOportunidadDTO> tareas, CancellationToken ct = default)
        {
            var yo = await YoAsync(alias, ct);

            foreach (var t in tareas)
            {
                // Sets Editable on every task and never throws. EsLider reads the config once for
                // each task it reaches, and the || short-circuits that read when DirigeTodo or
                // ownership already decide the result.
                t.Editable = yo.Usar && yo.Modificar && (yo.DirigeTodo || EsSuya(yo, t.Responsable, t.Usuario) || EsLider(alias, yo, t.Cuenta, t.Tipo));
            }
        }

        public async Task<CrmPlannerConfigDTO> AsignarLiderAsync(string? alias, CrmPlannerAsignarLiderDTO pedido, CancellationToken ct = default)
        {
            await ExigirDirigirTodoAsync(alias, "elegir el líder de un plan", ct);

            // Both are checked even when removing a leader, since the pair identifies which entry
            // to drop.
            if (pedido.Cuenta <= 0 || pedido.Tipo <= 0)
            {
                throw new InvalidOperationException("Elegí el cliente y el tipo del plan.");
            }

            var nombre = string.Empty;

            // A Usuario of 0 or less means the pair's leader is removed, with no new one added.
            if (pedido.Usuario > 0)
            {
                if (pedido.Usuario > short.MaxValue)
                {
                    throw new InvalidOperationException("Ese usuario no existe.");
                }

                var numero = (short)pedido.Usuario;

                await using var db = _dbFactory.CreateDbContext(alias);
                // A row with Habili equal to true is not accepted, while a null Habili passes.
                var n = await db.Usuarios.AsNoTracking()
                    .Where(u => u.Numero == numero && u.Habili != true)
                    .Select(u => u.Nombre)
                    .FirstOrDefaultAsync(ct);

                // A missing row throws. A blank name is replaced below, so for example user 7 is
                // stored as "Usuario 7".
                nombre = n?.Trim() ?? throw new InvalidOperationException("Ese usuario no existe o está deshabilitado.");

                if (nombre.Length == 0)
                {
                    nombre = $"Usuario {numero}";
                }
            }

            // El cambio se aplica sobre la config fresca, no con un GET→SET de todo el JSON.
            var resultado = await CrmPlannerConfigStore.CambiarAsync(_dbFactory, alias, c =>
            {
                // Removing before adding keeps at most one leader per cuenta and tipo pair.
                c.Lideres.RemoveAll(l => l.Cuenta == pedido.Cuenta && l.Tipo == pedido.Tipo);

                if (pedido.Usuario > 0)
                {
                    c.Lideres.Add(new CrmPlannerLiderDTO { Cuenta = pedido.Cuenta, Tipo = pedido.Tipo, Usuario = pedido.Usuario, Nombre = nombre });
                }
            }, ct);

            // Les avisa a los que tienen el Planner abierto: el plan cambió de manos.
            var yo = await YoAsync(alias, ct);
            // The event carries Numero 0 rather than a task number. The author is taken from the
            // cached Yo snapshot.
            _enVivo.Publicar(alias, new CrmPlannerEventoDTO { Numero = 0, Autor = yo.Nombre, Usuario = yo.Usuario });

            return resultado;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so either a responsable match or a usuario match is
        /// enough. A zero on the user's side never matches.
        /// </summary>
        private static bool EsSuya(Yo yo, int responsable, int usuario)
            => yo.Responsable > 0 && responsable == yo.Responsable
            || yo.Usuario > 0 && usuario == yo.Usuario;

        /// El líder del plan, por usuario.
        private bool EsLider(string? alias, Yo yo, int cuenta, int tipo)
            => yo.Usuario > 0 && Lider(alias, cuenta, tipo)?.Usuario == yo.Usuario;

        /// <summary>
        /// The config is read on every call, and the first entry for the pair wins.
        /// </summary>
        private CrmPlannerLiderDTO? Lider(string? alias, int cuenta, int tipo)
            => CrmPlannerConfigStore.Leer(_dbFactory, alias).Lideres.FirstOrDefault(l => l.Cuenta == cuenta && l.Tipo == tipo);

        /// <summary>
        /// Cached per instance: the alias and token of the first call decide the result for every
        /// later call on this instance.
        /// </summary>
        private Task<Yo>? _yo;

        private Task<Yo> YoAsync(string? alias, CancellationToken ct)
            => _yo ??= CalcularYoAsync(alias, ct);

        private async Task<Yo> CalcularYoAsync(string? alias, CancellationToken ct)
        {
            // TryAdd succeeds only the first time a trimmed alias is seen in the process, compared
            // case-insensitively. Only on that call are the two Ensure calls run.
            if (PermisosCreados.TryAdd(alias!.Trim(), true))
            {
                await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoUsar, "Planner: usar los planes");
                await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, PermisoDirigir, "Planner: dirigir los planes y elegir líderes");
            }

            // A missing, non-numeric or out-of-range claim becomes 0; for example "40000" exceeds
            // short.MaxValue and gives 0.
            var usuario = int.TryParse(_http.HttpContext?.User.FindFirst("UserId")?.Value, out var id) && id > 0 && id <= short.MaxValue ? id : 0;

            var supervisor = await _sistemaConfig.EsUsuarioSupervisorAsync(alias);

            await using var db = _dbFactory.CreateDbContext(alias);

            // With no user id there is no lookup, so the name is null and Nombre falls back to
            // "Alguien".
            var nombreDb = usuario == 0
                ? null
                : await db.Usuarios.AsNoTracking().Where(u => u.Numero == (short)usuario).Select(u => u.Nombre).FirstOrDefaultAsync(ct);

            var nombre = nombreDb?.Trim();
            var clave = CrmComercialService.ClaveNombre(nombre);

            // Por la clave normalizada del nombre, no por el nombre tal cual.
            var responsable = 0;

            if (clave.Length > 0)
            {
                // ClaveNombre runs in memory, so all responsables are loaded and compared there.
                // The first one whose key matches gives the code, and 0 means no match.
                var responsables = await db.Responsables_Relaciones.AsNoTracking().Select(r => new { r.Numero, r.Nombre })
                    .ToListAsync(ct);

                responsable = responsables.FirstOrDefault(r => CrmComercialService.ClaveNombre(r.Nombre) == clave)?.Numero ?? 0;
            }

            // Sin el Planner habilitado para la empresa, nadie lo usa: el acceso deja de existir.
            var habilitado = Habilitado(_configuration, alias);

            // Short-circuit order: being a supervisor skips the permission queries, and the CRM
            // screen scan runs only when PLANUSAR is missing.
            var usar = habilitado
                && (supervisor || await _sistemaConfig.TienePermisoAsync(alias, PermisoUsar) || await TienePantallaCrmAsync(db, alias, ct));

            var dirigeTodo = habilitado && (supervisor || await _sistemaConfig.TienePermisoAsync(alias, PermisoDirigir));

            // Crear and Modificar are not gated by the company switch here. PermisosAsync ANDs
            // them with Usar, and ExigirEditarAsync checks Usar first.
            return new Yo(
                Usuario: usuario,
                Nombre: string.IsNullOrWhiteSpace(nombre) ? "Alguien" : nombre,
                Clave: clave,
                Responsable: responsable,
                Usar: usar,
                DirigeTodo: dirigeTodo,
                Crear: await _sistemaConfig.TienePermisoAsync(alias, PermisoAlta),
                Modificar: await _sistemaConfig.TienePermisoAsync(alias, PermisoModificacion));
        }

        /// Quien tiene permiso a alguna pantalla cuyo formulario es el del CRM chat usa el Planner
        /// aunque no tenga `PLANUSAR`.
        private async Task<bool> TienePantallaCrmAsync(SabioDbContext.SabioDbContext db, string? alias, CancellationToken ct)
        {
            // The trim and case-insensitive match on Formul run in memory, over every screen whose
            // Formul is not null.
            var pantallas = await db.Usecase.AsNoTracking().Where(u => u.Formul != null).Select(u => new { u.Codigo, u.Formul }).ToListAsync(ct);

            // Stops at the first matching screen the user has permission for, so the number of
            // permission queries is at most the number of matching screens.
            foreach (var pantalla in pantallas.Where(u => u.Formul.Trim().Equals(PantallaCrm, StringComparison.OrdinalIgnoreCase)).Select(u => u.Codigo.Trim()))
            {
                if (await _sistemaConfig.TienePermisoAsync(alias, pantalla))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Snapshot of the user's identity and rights. Usuario and Responsable are 0 when unknown,
        /// and Clave is empty when the user has no name.
        /// </summary>
        private sealed record Yo(
            int Usuario,
            string Nombre,
            string Clave,
            int Responsable,
            bool Usar,
            bool DirigeTodo,
            bool Crear,
            bool Modificar);
    }
}
