/*
 * Answers four access questions against one alias's database: why a person does not see a screen
 * or action, how two users' rights differ, who holds a given case, and which security changes were
 * logged recently. Each answer comes back as finished text. Every public method first passes
 * FaltaPermisoAsync on the "ABMSEGURI" code and returns its refusal text unchanged if that check
 * fails. Next it opens a context from the factory and resolves the free-text person and screen
 * hints with ResolverPersonaAsync and ResolverCasosAsync, whose failure texts are also returned as
 * they are. It then loads whole tables to match in memory. Effective rights come from
 * OrigenPermisosAsync (direct rows and group rows) folded by PermisosEfectivos: the supervisor
 * flag grants everything, a blocked case denies everyone else, and a direct row overrides groups.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;
using System.Globalization;
using System.Text;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Las tres preguntas de "quién entra a qué" de Seguridad, contestadas magro y
    /// con el universo delante: de Selrovik han ido llegando preguntas que alguien
    /// tenía que contestar sin datos y terminaban en que el tilde de supervisor
    /// dejaba ver todo, y entonces no servía de nada sacarlo.
    ///
    /// Las funciones devuelven un <b>dictamen ya escrito</b>, de los que el modelo
    /// repite tal cual en vez de resumirlos mal: en una plantilla de usuarios en
    /// serio, un renglón de cada cosa no entra y el modelo terminaba respondiendo
    /// con la mitad más a mano.
    ///
    /// <para>Sirven también para clientes y vendedores de la tienda, mirando su
    /// plantilla. Lo que el portal muestra no sale sólo del permiso: puede venir de
    /// ser supervisor, de un grupo, o de un rechazo marcado a mano. Y el bloqueo:
    /// un código marcado bloqueado no lo ve nadie salvo un supervisor.</para>
    /// </summary>
    public sealed class AccesosIAService : ServiceErrorBase, IAccesosIAService
    {
        /// <summary>
        /// Both dependencies are set once in the constructor. dbFactory yields a new context per
        /// call, keyed by alias. sistemaConfig is consulted only by FaltaPermisoAsync, to decide
        /// whether the operator may run these queries.
        /// </summary>
        private ISabioDbContextFactory dbFactory;
        private ISistemaConfigService sistemaConfig;

        // Mismo número que las plantillas de usuario de la tienda.
        private const short PlantillaClienteWeb = -101;
        private const short PlantillaVendedorWeb = -100;
        /// <summary>
        /// Upper bound on tied people that PorQueNoVeAsync still diagnoses one by one. With 5 or
        /// more ties it returns the resolver's candidate list instead of verdicts.
        /// </summary>
        private const int MaxEmpatadosConVeredicto = 4;
        public AccesosIAService(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig)
        {
            this.dbFactory = dbFactory;
            this.sistemaConfig = sistemaConfig;
        }
        /// <summary>PorQueNoVe: el portal no le muestra a alguien una pantalla o una
        /// acción de ella. Cruza el caso de uso con los dos caminos por los
        /// que se concede: por sí mismo o por un grupo — quien no es supervisor
        /// depende de Seguridad — y comprueba que la cadena de
        /// carpetas se dibuje. Si más de uno corresponde, analiza los primeros y dice
        /// que repita con el que quería.</summary>
        public async Task<string> PorQueNoVeAsync(string alias, string quien, string pantalla, bool operadorSupervisor, CancellationToken ct)
        {
            // Index 2 of CodigosAuditables is "ABMSEGURI". A non-null result is the refusal text,
            // and it ends the call before any database context is opened.
            string? falta = await FaltaPermisoAsync(alias, CodigosAuditables[2], operadorSupervisor);
            if (falta != null) return falta;

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            PersonaResuelta resuelta = await ResolverPersonaAsync(db, quien, ct);
            var personas = new List<UsuariosModel>();
            // A single resolved person is diagnosed directly, and 2 to 4 tied candidates are all
            // diagnosed. No match, or 5 or more ties, returns the resolver's text; Motivo is set
            // whenever Persona is null, so the null-forgiving operator holds.
            if (resuelta.Persona != null) personas.Add(resuelta.Persona);
            else if (resuelta.Empatados.Count is >= 2 and <= MaxEmpatadosConVeredicto)
            {
                // El pedido no nombra cuál, y del contexto no se puede saber: el veredicto
                // se da de cada una, porque darle la espalda a las otras es perder tiempo
                // de quien pidió. «Hay varios. ¿Cuál?» también es contestar, pero después
                // de haber comprobado las otras.
                personas.AddRange(resuelta.Empatados);
            }
            else return resuelta.Motivo!;

            (List<UsecaseModel> casos, string? motivoPista) = await ResolverCasosAsync(db, pantalla, ct);
            // ResolverCasosAsync pairs every empty list with a message, so the message is non-null
            // exactly when no case was found.
            if (casos.Count == 0) return motivoPista!;

            System.Collections.Generic.List<ArbolModel> ramas = await db.Arbol.AsNoTracking().ToListAsync(ct);
            List<UsecaseModel> todos = await db.Usecase.AsNoTracking().ToListAsync(ct);

            var sb = new StringBuilder();
            // Aviso is set only when the resolver picked the single enabled user out of several
            // matches, so the reader learns who was chosen before the verdict.
            if (resuelta.Aviso != null) sb.Append(resuelta.Aviso).Append("\n\n");
            if (personas.Count > 1)
            {
                sb.Append("«").Append(quien?.Trim()).Append("» coincide con ").Append(personas.Count)
                  .Append(" personas y ninguna se distingue por poder entrar: va el veredicto de cada una. ")
                  .Append("Si el pedido no dice cuál es, preguntá con elegir.\n\n");
            }
            // casos keeps the resolver's order, with screens first. Only the first case is
            // diagnosed when there are tied people, and up to three when the person is unique.
            if (casos.Count > 1)
                sb.Append("La pista «").Append(pantalla).Append("» coincide con ").Append(casos.Count)
                  .Append(" filas; analizo las primeras. Si no es ninguna, pedí el nombre exacto del menú.\n\n");

            foreach (UsuariosModel persona in personas)
            {
                // Origin and effective rights are computed per person, so three tied people mean
                // three rounds of queries against Perusuarios, Usuxgru, Grupos and Pergrupo.
                OrigenPermisos origen = await OrigenPermisosAsync(db, persona.Numero, ct);
                var permisos = PermisosEfectivos(persona, origen, todos);
                // Taking one case when several people are diagnosed keeps the report from
                // multiplying: 4 people × 1 case give 4 verdicts instead of 12.
                foreach (UsecaseModel caso in casos.Take(personas.Count > 1 ? 1 : 3))
                    Diagnosticar(sb, persona, caso, permisos, origen, ramas, todos);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Resolves both hints strictly and computes each user's effective rights over the same
        /// case codes. It then writes the shared count, the rights only one side holds, and the
        /// groups the second user lacks.
        /// </summary>
        public async Task<string> CompararUsuariosAsync(string alias, string a, string b, bool operadorSupervisor, CancellationToken ct)
        {
            string? falta = await FaltaPermisoAsync(alias, CodigosAuditables[2], operadorSupervisor);
            if (falta != null) return falta;

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            PersonaResuelta ra = await ResolverPersonaAsync(db, a, ct);
            // Unlike PorQueNoVeAsync, ties are not diagnosed here: the candidate list text is
            // returned and the comparison stops.
            if (ra.Persona == null) return ra.Motivo!;
            PersonaResuelta rb = await ResolverPersonaAsync(db, b, ct);
            if (rb.Persona == null) return rb.Motivo!;

            // One load of Usecase feeds both users, so pa and pb carry the same keys and differ
            // only in their true or false values.
            List<UsecaseModel> filas = await db.Usecase.AsNoTracking().ToListAsync(ct);
            OrigenPermisos oa = await OrigenPermisosAsync(db, ra.Persona.Numero, ct);
            var pa = PermisosEfectivos(ra.Persona, oa, filas);
            OrigenPermisos ob = await OrigenPermisosAsync(db, rb.Persona.Numero, ct);
            var pb = PermisosEfectivos(rb.Persona, ob, filas);
            // Rows with the same trimmed code, ignoring case, collapse to the first row. Listar
            // uses this map to turn codes back into labels.
            var casos = filas.GroupBy(u => u.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var gruposA = await GruposDeAsync(db, ra.Persona.Numero, ct);
            var gruposB = await GruposDeAsync(db, rb.Persona.Numero, ct);
            // A code belongs to one side only when it is true there and false (or absent) on the
            // other. Example: pa has X=true and Y=true, pb has X=true and Y=false; then soloA is
            // [Y], soloB is empty and enComun is 1.
            System.Collections.Generic.List<string> soloA = pa.Where(p => p.Value && !pb.GetValueOrDefault(p.Key)).Select(p => p.Key).ToList();
            System.Collections.Generic.List<string> soloB = pb.Where(p => p.Value && !pa.GetValueOrDefault(p.Key)).Select(p => p.Key).ToList();
            int enComun = pa.Count(p => p.Value && pb.GetValueOrDefault(p.Key));

            var sb = new StringBuilder();
            foreach (string? aviso in new[] { ra.Aviso, rb.Aviso }.Where(x => x != null))
                sb.Append(aviso).Append('\n');
            sb.Append("## ").Append(Nombre(ra.Persona)).Append(" vs ").Append(Nombre(rb.Persona)).Append('\n');
            sb.Append("- ").Append(Nombre(ra.Persona)).Append(": ").Append(Perfil(ra.Persona, gruposA)).Append('\n');
            sb.Append("- ").Append(Nombre(rb.Persona)).Append(": ").Append(Perfil(rb.Persona, gruposB)).Append('\n');
            sb.Append("- En común: ").Append(enComun).Append(" permisos.\n");
            // A supervisor's map is all true, so the one-sided lists reflect the flag rather than
            // Seguridad rows; this line says so to the reader.
            if (ra.Persona.Esroot == true || rb.Persona.Esroot == true)
                sb.Append("- Un supervisor tiene todo por el tilde: la diferencia se explica por eso, no por Seguridad.\n");
            Listar(sb, "Sólo " + Nombre(ra.Persona), soloA, casos);
            Listar(sb, "Sólo " + Nombre(rb.Persona), soloB, casos);

            // Groups are compared by trimmed name, not by number. The suggestion is skipped when B
            // is a supervisor, who already holds everything.
            var gruposQueFaltanB = gruposA.Except(gruposB).ToList();
            if (gruposQueFaltanB.Count > 0 && rb.Persona.Esroot != true)
                sb.Append("\nPara dejar a ").Append(Nombre(rb.Persona)).Append(" como ").Append(Nombre(ra.Persona))
                  .Append(", lo primero es sumarlo a: ").Append(string.Join(", ", gruposQueFaltanB)).Append('.');
            return sb.ToString().TrimEnd();
        }
        /// <summary>QuienTiene: quién opera un caso. Va del caso a los usuarios que
        /// tienen permiso, click por click: supervisores (ven todo), bloqueados
        /// (nadie más), permisos particulares, y por grupo sus miembros.</summary>
        public async Task<string> QuienTieneAsync(string alias, string pantalla, bool operadorSupervisor, CancellationToken ct)
        {
            string? falta = await FaltaPermisoAsync(alias, CodigosAuditables[2], operadorSupervisor);
            if (falta != null) return falta;

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            (List<UsecaseModel> casos, string? motivoPista) = await ResolverCasosAsync(db, pantalla, ct);
            if (casos.Count == 0) return motivoPista!;

            // Users are loaded once so that direct holders and group members resolve to names in
            // memory. ToDictionary requires Numero to be unique in Usuarios.
            List<UsuariosModel> usuarios = await db.Usuarios.AsNoTracking().ToListAsync(ct);
            var porNumero = usuarios.ToDictionary(u => u.Numero);
            // Group names are keyed by group number. A group number missing here is printed as "#"
            // plus the number.
            var grupos = await db.Grupos.AsNoTracking().ToDictionaryAsync(g => g.Numero, g => (g.Nombre ?? "").Trim(), ct);
            var membresia = await db.Usuxgru.AsNoTracking().ToListAsync(ct);

            var sb = new StringBuilder();
            // Only the first three matching cases get a section. Each section lists supervisors,
            // then either the block notice or the direct and group holders.
            foreach (UsecaseModel caso in casos.Take(3))
            {
                string codigo = caso.Codigo.Trim();
                sb.Append("## ").Append(Etiqueta(caso)).Append('\n');

                // Supervisors are users with the flag who are not disabled (Habili true marks a
                // disabled user) and who have a positive number, which leaves out the negative
                // store templates. The list does not depend on the case, so every section repeats
                // it.
                System.Collections.Generic.List<string> supervisores = usuarios
                    .Where(u => u.Esroot == true && u.Habili != true && u.Numero > 0)
                    .Select(Nombre).ToList();
                sb.Append("- Supervisores (lo ven siempre): ").Append(supervisores.Count == 0 ? "ninguno" : string.Join(", ", supervisores)).Append('\n');

                // A blocked case is seen only by supervisors, so its direct and group rows are not
                // listed.
                if (caso.Bloque == true)
                {
                    sb.Append("- Está bloqueado: nadie más que un supervisor lo tiene, aunque figure en Seguridad.\n\n");
                    continue;
                }

                // In Perusuarios, Habili true means granted and false means an explicit denial,
                // the opposite sense of Usuarios.Habili. Rows are matched against the trimmed case
                // code.
                List<PerusuariosModel> directos = await db.Perusuarios.AsNoTracking().Where(p => p.Casous == codigo).ToListAsync(ct);
                System.Collections.Generic.List<string> enPermiso = directos.Where(p => p.Habili).Select(p => NombreDe(porNumero, p.Usuari)).ToList();
                System.Collections.Generic.List<string> denegados = directos.Where(p => !p.Habili).Select(p => NombreDe(porNumero, p.Usuari)).ToList();
                sb.Append("- Permiso particular: ").Append(enPermiso.Count == 0 ? "nadie" : string.Join(", ", enPermiso)).Append('\n');
                // Denials are listed because a direct false row overrides any group grant in
                // PermisosEfectivos. A member listed under a group below may therefore still lack
                // the case.
                if (denegados.Count > 0)
                    sb.Append("- Denegado a propósito (pisa al grupo): ").Append(string.Join(", ", denegados)).Append('\n');

                System.Collections.Generic.List<short> gruposQueLoTienen = await db.Pergrupo.AsNoTracking()
                    .Where(p => p.Casous == codigo).Select(p => p.Grupo).ToListAsync(ct);
                // With no group rows, the section ends right after the direct holders.
                if (gruposQueLoTienen.Count == 0)
                {
                    sb.Append("- Ningún grupo lo tiene.\n\n");
                    continue;
                }
                foreach (short g in gruposQueLoTienen)
                {
                    // Members come from the Usuxgru list loaded once. At most 25 names are printed
                    // per group and the rest become a count, so 30 members print 25 names plus " y
                    // 5 más".
                    System.Collections.Generic.List<string> miembros = membresia.Where(m => m.Grupo == g).Select(m => NombreDe(porNumero, m.Usuari)).ToList();
                    sb.Append("- Grupo ").Append(grupos.GetValueOrDefault(g, "#" + g)).Append(": ")
                      .Append(miembros.Count == 0 ? "sin miembros" : string.Join(", ", miembros.Take(25)))
                      .Append(miembros.Count > 25 ? $" y {miembros.Count - 25} más" : "").Append('\n');
                }
                sb.Append('\n');
            }
            return sb.ToString().TrimEnd();
        }
        /// <summary>Auditoria: los cambios de Seguridad, usuarios y menú de los últimos
        /// días (LOGS de los códigos auditables), del más nuevo al más viejo, con fecha,
        /// quién lo hizo y el detalle. Con quien, sólo lo que hizo o recibió esa persona.</summary>
        public async Task<string> AuditoriaAsync(string alias, int dias, string quien, bool operadorSupervisor, CancellationToken ct)
        {
            string? falta = await FaltaPermisoAsync(alias, CodigosAuditables[2], operadorSupervisor);
            if (falta != null) return falta;

            await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(alias);

            UsuariosModel? persona = null;
            // The person filter is optional. A blank hint means every logged change, while an
            // unresolvable or ambiguous hint returns the resolver's text.
            if (!string.IsNullOrWhiteSpace(quien))
            {
                PersonaResuelta resuelta = await ResolverPersonaAsync(db, quien, ct);
                if (resuelta.Persona == null) return resuelta.Motivo!;
                persona = resuelta.Persona;
            }

            // The window always reaches at least one day back. A dias of 0 or less gives
            // DateTime.Today minus 1, covering yesterday and today; dias 7 starts at midnight
            // seven days ago.
            DateTime desde = DateTime.Today.AddDays(-Math.Max(dias, 1));
            // Only rows whose Casous is one of CodigosAuditables are read. They are sorted newest
            // first by date, then time, with the row number as the last tie-break.
            var logs = await db.Logs.AsNoTracking()
                .Where(l => l.Fecha >= desde && CodigosAuditables.Contains(l.Casous))
                .OrderByDescending(l => l.Fecha).ThenByDescending(l => l.Hora).ThenByDescending(l => l.Numero)
                .ToListAsync(ct);
            // "Lo que hizo o recibió": quien lo grabó, o el usuario sobre el que se grabó.
            if (persona != null)
                logs = logs.Where(l => l.Usuari == persona.Numero || l.Pknume == persona.Numero).ToList();

            // Grouping by Numero keeps the first user for a repeated number, so building this map
            // does not fail on duplicates.
            Dictionary<short, UsuariosModel> porNumero = (await db.Usuarios.AsNoTracking().ToListAsync(ct))
                .GroupBy(u => u.Numero).ToDictionary(g => g.Key, g => g.First());

            var sb = new StringBuilder();
            sb.Append("## Cambios de seguridad de los últimos ").Append(Math.Max(dias, 1)).Append(" días");
            if (persona != null) sb.Append(" (").Append(Nombre(persona)).Append(')');
            sb.Append(": ").Append(logs.Count).Append('\n');
            // The header with its zero count is already written, so an empty result still states
            // the period and the person.
            if (logs.Count == 0) return sb.Append("- nada").ToString();
            // At most 60 entries are written; the rest show only as a count.
            foreach (LogsModel l in logs.Take(60))
                sb.Append("- ").Append(l.Fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append(' ').Append((l.Hora ?? "").Trim())
                  .Append(" · ").Append(NombreDe(porNumero, l.Usuari)).Append(" · ").Append(QueEs(l.Casous))
                  .Append(": ").Append((l.Observ ?? "").Trim()).Append('\n');
            if (logs.Count > 60)
                sb.Append("- y ").Append(logs.Count - 60).Append(" más\n");
            return sb.ToString().TrimEnd();
        }

        /// <summary>Arma el dictamen de una persona sobre un caso: si lo ve, y si no
        /// por qué, en orden de arriba hacia abajo.</summary>
        private static void Diagnosticar(StringBuilder sb, UsuariosModel persona, UsecaseModel caso, Dictionary<string, bool> permisos, OrigenPermisos origen, System.Collections.Generic.List<ArbolModel> ramas, List<UsecaseModel> todos)
        {
            string codigo = caso.Codigo.Trim();
            bool esPantalla = caso.Esnodo == true;
            // trabas collects blocking reasons in the order they are checked, and the first one
            // becomes the verdict. verificado collects every fact checked and is printed as
            // bullets whatever the verdict.
            var trabas = new List<string>();
            var verificado = new List<string>();

            sb.Append("## ").Append(Nombre(persona)).Append(" y ").Append(Etiqueta(caso)).Append('\n');

            // Habili true on a user means disabled. This is recorded for supervisors as well.
            if (persona.Habili == true) trabas.Add("el usuario está deshabilitado: no puede entrar al sistema");
            verificado.Add(persona.Habili == true ? "Usuario: deshabilitado" : "Usuario: habilitado");

            bool supervisor = persona.Esroot == true;
            verificado.Add(supervisor ? "Supervisor: sí (tiene todos los permisos)" : "Supervisor: no");
            verificado.Add(esPantalla ? "Tipo: pantalla del menú" : "Tipo: permiso de acción dentro de otra pantalla (no aparece en el menú)");

            // A supervisor skips the block and permission checks, but the folder and visibility
            // checks further down still apply.
            if (!supervisor)
            {
                if (caso.Bloque == true)
                {
                    trabas.Add("está bloqueado para todo el que no sea supervisor");
                    verificado.Add("Bloqueado para no supervisores: sí");
                }
                // tiene comes from PermisosEfectivos, which already combines the block flag, the
                // direct row and the group rows.
                bool tiene = permisos.GetValueOrDefault(codigo);
                // A direct row decides on its own: true grants, and false denies even when a group
                // grants, matching PermisosEfectivos.
                if (origen.Directos.TryGetValue(codigo, out bool directo))
                {
                    verificado.Add(directo ? "Permiso particular: concedido" : "Permiso particular: DENEGADO a propósito (pisa lo que den sus grupos)");
                    if (!directo)
                        trabas.Add("tiene el permiso denegado a propósito en Seguridad (particular), y eso pisa a los grupos");
                }
                else
                {
                    // Por qué llega a tenerlo (o no): acá se ve cuando lo está trayendo
                    // un grupo.
                    System.Collections.Generic.List<string> viene = origen.GrupoPorCodigo.GetValueOrDefault(codigo)!;
                    verificado.Add(viene != null && viene.Count > 0
                        ? "Permiso por grupo: " + string.Join(", ", viene)
                        : "Permiso: no lo tiene ni particular ni por grupo" +
                          (origen.Grupos.Count > 0 ? " (grupos: " + string.Join(", ", origen.Grupos) + ")" : " (no está en ningún grupo)"));
                    // The block flag is excluded here so a blocked case is not reported twice,
                    // once as blocked and once as lacking permission.
                    if (!tiene && caso.Bloque != true) trabas.Add("no tiene el permiso: ni particular ni por ninguno de sus grupos");
                }
            }

            // Screens depend on their menu folder and item flags. Actions (Esnodo not true) depend
            // only on the screen named in Nodo.
            if (esPantalla)
            {
                string rama = (caso.Rama ?? "").Trim();
                // Folder codes are compared trimmed and ignoring case. A Rama that matches no
                // folder becomes a blocking reason, and the missing code is quoted in the text.
                ArbolModel? carpeta = ramas.FirstOrDefault(r => string.Equals((r.Codigo ?? "").Trim(), rama, StringComparison.OrdinalIgnoreCase));
                if (carpeta == null)
                {
                    trabas.Add("la carpeta del menú «" + rama + "» no existe, así que el ítem no se dibuja");
                    verificado.Add("Carpeta del menú: «" + rama + "» NO existe");
                }
                else
                {
                    verificado.Add("Carpeta del menú: " + (carpeta.Label ?? rama).Trim() + (carpeta.Oculta == true ? " (la carpeta está oculta)" : ""));
                    if (carpeta.Oculta == true) trabas.Add("la carpeta del menú está oculta");
                    // Las plantillas de la tienda (números negativos) sólo ven las
                    // carpetas marcadas para ella.
                    if (persona.Numero < 0 && !string.Equals((carpeta.Edicio ?? "").Trim(), "B2BWeb", StringComparison.OrdinalIgnoreCase))
                        trabas.Add("es una plantilla de la tienda y la carpeta no es de la tienda (EDICIO no es B2BWeb)");
                }
                // An item flagged hidden is not treated as hidden when its Webmnu starts with the
                // literal prefix on this line, in any case.
                bool ocultoEnMenu = caso.Oculta == true && !(caso.Webmnu ?? "").StartsWith("SABIO", StringComparison.OrdinalIgnoreCase);
                if (ocultoEnMenu)
                {
                    trabas.Add("el ítem está oculto en el menú (se abre sólo por link directo)");
                    verificado.Add("Oculto en el menú: sí");
                }
                // Web visibility is decided by UseCaseVisibilidadWeb.OcultaEnWeb from Weburl. A
                // true result adds a blocking reason.
                if (UseCaseVisibilidadWeb.OcultaEnWeb(caso.Weburl))
                {
                    trabas.Add("está marcado para verse sólo en el escritorio (oculto en la web)");
                    verificado.Add("En la web: oculto (sólo escritorio)");
                }
                // A blank form means the menu item opens nothing, so it is a blocking reason.
                // Otherwise the form name is only recorded.
                if (string.IsNullOrWhiteSpace(caso.Formul))
                {
                    trabas.Add("no tiene formulario: el ítem no abre nada");
                    verificado.Add("Formulario: vacío");
                }
                else verificado.Add("Formulario: " + caso.Formul.Trim() + " (si es una pantalla web nueva, el componente tiene que existir en el portal)");
            }
            else
            {
                // Permiso de acción: vive dentro de una pantalla; si ésa no es visible,
                // la acción se queda sin dónde aparecer.
                string nodo = (caso.Nodo ?? "").Trim();
                // The host screen is found by matching Nodo to a screen's code. If none matches,
                // no host check is made and nothing is added.
                UsecaseModel? pantalla = todos.FirstOrDefault(u => u.Esnodo == true && string.Equals(u.Codigo.Trim(), nodo, StringComparison.OrdinalIgnoreCase));
                if (pantalla != null)
                {
                    // The host screen's own right comes from the same effective map, so a block or
                    // denial on the screen also hides the action.
                    bool veNodo = supervisor || permisos.GetValueOrDefault(pantalla.Codigo.Trim());
                    verificado.Add("Pantalla donde vive: " + Etiqueta(pantalla) + (veNodo ? " (la tiene)" : " (NO la tiene)"));
                    if (!veNodo) trabas.Add("tampoco tiene la pantalla donde vive esta acción (" + Etiqueta(pantalla) + ")");
                }
            }

            // With no blocking reasons, the database says the person sees it, and the text points
            // to the portal. Otherwise only the first reason is given as the cause, and the rest
            // follow.
            sb.Append(trabas.Count == 0
                ? "Veredicto: según la base, LA VE. Si dice que no, que recargue el portal; si sigue sin verla, es del portal (componente o caché del navegador).\n"
                : "Veredicto: NO LA VE porque " + trabas[0] + ".\n");
            if (trabas.Count > 1)
                sb.Append("Además: ").Append(string.Join("; ", trabas.Skip(1))).Append(".\n");
            foreach (string dato in verificado)
                sb.Append("- ").Append(dato).Append('\n');
            sb.Append('\n');
        }

        /// <summary>
        /// Builds a code-to-right map over every case row. A supervisor gets true; otherwise a
        /// blocked case is false; otherwise a direct row's value wins; without a direct row, any
        /// group row grants. Example: not supervisor, not blocked, direct Habili false, group
        /// grants → false. Repeated trimmed codes overwrite the same key, so the last row decides.
        /// </summary>
        private static Dictionary<string, bool> PermisosEfectivos(UsuariosModel persona, OrigenPermisos origen, List<UsecaseModel> filas)
        {
            var r = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (UsecaseModel u in filas)
            {
                string codigo = u.Codigo.Trim();
                r[codigo] = persona.Esroot == true ||
                            (u.Bloque != true &&
                             (origen.Directos.TryGetValue(codigo, out bool directo) ? directo : origen.GrupoPorCodigo.ContainsKey(codigo)));
            }
            return r;
        }

        /// <summary>Cada permiso de una persona, tal como está: directo, y de qué
        /// grupos le llega.</summary>
        private static async Task<OrigenPermisos> OrigenPermisosAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
        {
            // Direct rows are matched by user number. Several rows for the same trimmed code keep
            // the first row's Habili.
            List<PerusuariosModel> yo = await db.Perusuarios.AsNoTracking().Where(p => p.Usuari == numero).ToListAsync(ct);
            var directos = yo.GroupBy(p => p.Casous.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Habili, StringComparer.OrdinalIgnoreCase);
            List<short> grupos = await db.Usuxgru.AsNoTracking().Where(u => u.Usuari == numero).Select(u => u.Grupo).ToListAsync(ct);
            // Only groups found in Grupos get a name, so Grupos in the result can list fewer
            // entries than the memberships. Rights from an unnamed group are labelled "#" plus its
            // number.
            var nombres = await db.Grupos.AsNoTracking().Where(g => grupos.Contains(g.Numero)).ToDictionaryAsync(g => g.Numero, g => (g.Nombre ?? "").Trim(), ct);
            var porCodigo = new Dictionary<string, System.Collections.Generic.List<string>>(StringComparer.OrdinalIgnoreCase);
            List<PergrupoModel> derechos = await db.Pergrupo.AsNoTracking().Where(p => grupos.Contains(p.Grupo)).ToListAsync(ct);
            // Each code maps to the distinct names of the groups granting it. Any Pergrupo row
            // counts as a grant, since no flag is read from it.
            foreach (PergrupoModel d in derechos)
            {
                string codigo = d.Casous.Trim();
                if (!porCodigo.TryGetValue(codigo, out System.Collections.Generic.List<string>? lista)) porCodigo[codigo] = lista = new System.Collections.Generic.List<string>();
                string gn = nombres.GetValueOrDefault(d.Grupo, "#" + d.Grupo);
                if (!lista.Contains(gn)) lista.Add(gn);
            }
            return new OrigenPermisos(directos, porCodigo, nombres.Values.ToList());
        }

        /// <summary>
        /// Directos holds true or false per code from direct rows, GrupoPorCodigo the granting
        /// group names per code, and Grupos the names of the person's groups.
        /// </summary>
        private sealed record OrigenPermisos(Dictionary<string, bool> Directos, Dictionary<string, System.Collections.Generic.List<string>> GrupoPorCodigo, System.Collections.Generic.List<string> Grupos);
        /// <summary>
        /// Persona set means resolved. Otherwise Motivo explains why, and Empatados holds the
        /// candidates when there was a tie. Aviso accompanies a Persona picked from several.
        /// </summary>
        private sealed record PersonaResuelta(UsuariosModel? Persona, string? Motivo, string? Aviso, System.Collections.Generic.List<UsuariosModel> Empatados)
        {
            public static PersonaResuelta Nadie(string motivo) => new PersonaResuelta(null, motivo, null, new System.Collections.Generic.List<UsuariosModel>());
            public static PersonaResuelta Una(UsuariosModel u) => new PersonaResuelta(u, null, null, new System.Collections.Generic.List<UsuariosModel>());
        }

        /// <summary>
        /// Returns the trimmed names of the user's groups that exist in Grupos.
        /// CompararUsuariosAsync compares these names with Except, so equal names count as one
        /// group.
        /// </summary>
        private static async Task<System.Collections.Generic.List<string>> GruposDeAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
        {
            List<short> ids = await db.Usuxgru.AsNoTracking().Where(u => u.Usuari == numero).Select(u => u.Grupo).ToListAsync(ct);
            System.Collections.Generic.List<string> nombres = await db.Grupos.AsNoTracking().Where(g => ids.Contains(g.Numero)).Select(g => g.Nombre).ToListAsync(ct);
            return nombres.Select(n => (n ?? "").Trim()).ToList();
        }

        /// <summary>Acepta login, número, mail, nombre y los apodos de tienda
        /// («cliente web», «vendedor»), y no elige en silencio cuando son varios: un
        /// veredicto dado a la persona equivocada no es un veredicto, es humo.
        /// Cuando la pista coincide con más de uno, no elige al azar sino lo contesta:
        ///   · «cliente web» o «vendedor web» → la plantilla de la tienda (-101/-100);
        ///   · todos bloqueados menos uno → el único que puede entrar;
        ///   · si no, los candidatos para que quien pregunta repita con el número.</summary>
        private static async Task<PersonaResuelta> ResolverPersonaAsync(SabioDbContext.SabioDbContext db, string? pista, CancellationToken ct)
        {
            // A blank hint stops before any query.
            string p = (pista ?? "").Trim();
            if (p.Length == 0) return PersonaResuelta.Nadie("Falta a quién: un login, nombre, mail o número de usuario.");
            string fold = Fold(p);

            // Store aliases are matched on the folded text, so "Cliente-Web" and "CLIENTE  WEB"
            // both fold to "cliente web" and map to -101.
            short? plantilla = fold switch
            {
                "cliente web" or "clienteweb" or "cliente de la tienda" => PlantillaClienteWeb,
                "vendedor web" or "vendeweb" or "vendedor de la tienda" => PlantillaVendedorWeb,
                _ => null
            };

            // All users are loaded once, and every later match runs in memory over this list.
            List<UsuariosModel> usuarios = await db.Usuarios.AsNoTracking().ToListAsync(ct);
            if (plantilla != null)
            {
                UsuariosModel? p7 = usuarios.FirstOrDefault(u => u.Numero == plantilla);
                return p7 != null ? PersonaResuelta.Una(p7) : PersonaResuelta.Nadie("Esta base no tiene la plantilla de la tienda.");
            }

            // A numeric hint is tried first as a user number. If no user has that number, matching
            // continues on text, so "25" can still match a login.
            if (short.TryParse(p, out short n))
            {
                UsuariosModel? p8 = usuarios.FirstOrDefault(u => u.Numero == n);
                if (p8 != null) return PersonaResuelta.Una(p8);
            }

            // Exact match on the trimmed login or e-mail ignoring case, or on the folded full
            // name. A single hit is returned at once.
            var exactos = usuarios.Where(u => string.Equals((u.Login ?? "").Trim(), p, StringComparison.OrdinalIgnoreCase)
                                              || string.Equals((u.Email ?? "").Trim(), p, StringComparison.OrdinalIgnoreCase)
                                              || Fold(u.Nombre) == fold)
                                  .ToList();
            if (exactos.Count == 1) return PersonaResuelta.Una(exactos[0]);

            // If several users matched exactly, they become the candidates. Otherwise every word
            // of the hint must appear in the folded name, login and e-mail joined together.
            // Example: "caja cen" matches a user whose folded text contains both "caja" and "cen".
            string[] palabras = fold.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var parciales = exactos.Count > 1 ? exactos : usuarios
                .Where(u => palabras.All(w => Fold(u.Nombre + " " + u.Login + " " + u.Email).Contains(w)))
                .ToList();
            if (parciales.Count == 1) return PersonaResuelta.Una(parciales[0]);
            if (parciales.Count == 0) return PersonaResuelta.Nadie("No encontré un usuario interno con «" + p + "». Para clientes o vendedores de la tienda, se mira la plantilla: pasá «cliente web» o «vendedor web».");

            // Varios parecidos: si sólo uno de ellos puede entrar, se toma ése y se
            // avisa de los que quedaron afuera por deshabilitados.
            var habilitados = parciales.Where(u => u.Habili != true).ToList();
            if (habilitados.Count == 1)
            {
                System.Collections.Generic.List<UsuariosModel> fuera = parciales.Where(u => u.Habili == true).ToList();
                // The notice names at most 8 of the disabled matches. Empatados is empty because
                // one person was chosen.
                return new PersonaResuelta(
                    habilitados[0],
                    Motivo: null,
                    Aviso: $"«{p}» coincide con {parciales.Count}: tomé a {Nombre(habilitados[0])} (#{habilitados[0].Numero}), el único que puede entrar. " +
                           $"Quedaron afuera por bloqueados: {string.Join("; ", fuera.Take(8).Select(u => $"{Nombre(u)} (#{u.Numero})"))}. " +
                           "Si preguntaban justo por uno de ellos, repetí con su número.",
                    Empatados: new System.Collections.Generic.List<UsuariosModel>());
            }

            // When more than one candidate is enabled, only the enabled ones go forward as ties.
            // When none is enabled, all matches go forward. The message lists up to 8 and marks
            // the disabled ones.
            System.Collections.Generic.List<UsuariosModel> adelante = habilitados.Count > 1 ? habilitados : parciales;

            return new PersonaResuelta(null,
                $"«{p}» coincide con {parciales.Count} usuarios: " +
                string.Join("; ", parciales.Take(8).Select(u => $"{Nombre(u)} (#{u.Numero}{(u.Habili == true ? ", bloqueado" : "")})")) +
                ". Si el pedido no dice cuál, preguntá con elegir (id = número) y repetí con ese número.",
                Aviso: null, Empatados: adelante);
        }

        /// <summary>Caso de uso o pantalla: por código (código propio), por el
        /// texto del menú o por palabras de ese texto.</summary>
        private static async Task<(List<UsecaseModel> Casos, string? Motivo)> ResolverCasosAsync(SabioDbContext.SabioDbContext db, string? pista, CancellationToken ct)
        {
            string p = (pista ?? "").Trim();
            if (p.Length == 0) return (new List<UsecaseModel>(), "Falta qué pantalla o permiso: el nombre del menú o el código.");

            List<UsecaseModel> filas = await db.Usecase.AsNoTracking().ToListAsync(ct);
            // An exact code match (trimmed, any case) wins over text matches. It can return
            // several rows if codes repeat.
            List<UsecaseModel> porCodigo = filas.Where(u => string.Equals(u.Codigo.Trim(), p, StringComparison.OrdinalIgnoreCase)).ToList();
            if (porCodigo.Count > 0) return (porCodigo, null);

            string fold = Fold(p);
            // Matches an exact folded label or description. Screens are placed first, so callers
            // that take the first one or three prefer a screen over an action.
            List<UsecaseModel> porTexto = filas.Where(u => Fold(u.Label) == fold || Fold(u.Descri) == fold).OrderByDescending(u => u.Esnodo == true).ToList();
            if (porTexto.Count > 0) return (porTexto, null);

            string[] palabras = fold.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // As a fallback, every word of the hint must occur in label plus description. Screens
            // come first, then shorter texts. Example: "fact" matches "Facturas" and "Facturación
            // electrónica", and "Facturas" leads when both are screens.
            List<UsecaseModel> porFraccion = filas.Where(u => palabras.All(w => Fold(u.Label + " " + u.Descri).Contains(w)))
                                                  .OrderByDescending(u => u.Esnodo == true).ThenBy(u => (u.Label ?? u.Descri ?? "").Length).ToList();
            return porFraccion.Count > 0 ? (porFraccion, null)
                : (new List<UsecaseModel>(), "No hay ninguna pantalla ni permiso que se llame como «" + p + "» en esta base.");
        }

        /// <summary>
        /// Returns null when the operator may query: their own supervisor flag, then the service's
        /// supervisor check, then its permission check for codigo. Each check is asked only if the
        /// previous one fails. Otherwise it returns a two-part refusal: one part for the end user,
        /// naming the permission through QueEs, and one telling the reader of the reply not to pass
        /// it on.
        /// </summary>
        private async Task<string?> FaltaPermisoAsync(string alias, string codigo, bool operadorSupervisor)
        {
            if (operadorSupervisor || await sistemaConfig.EsUsuarioSupervisorAsync(alias) || await sistemaConfig.TienePermisoAsync(alias, codigo))
                return null;
            return "Para el usuario: Con tu usuario no puedo revisar los accesos de otras personas: no figurás como supervisor ni tenés el permiso «" + QueEs(codigo) + "» de Gestión de usuarios. " +
                   "Pedíselo a un supervisor, que lo da en Gestión de usuarios › Seguridad.\n" +
                   "Para vos, no lo copies: el rechazo es a quien pregunta (" + codigo + "), no un dato de las personas consultadas. " +
                   "Las otras consultas de accesos piden lo mismo: no busques otra vuelta ni sumes pantallas, carpetas o grupos.";
        }

        /// <summary>
        /// The title counts every code given, while the lines come only from codes found in casos.
        /// Screens are listed first, by folder and then by label, followed by actions.
        /// </summary>
        private static void Listar(StringBuilder sb, string titulo, System.Collections.Generic.List<string> codigos, Dictionary<string, UsecaseModel> casos)
        {
            sb.Append('\n').Append(titulo).Append(" (").Append(codigos.Count).Append("):\n");
            if (codigos.Count == 0) { sb.Append("- nada\n"); return; }
            // Primero las pantallas, por carpeta y de A a Z; después las acciones.
            System.Collections.Generic.List<UsecaseModel> dibujados = codigos
                .Select(c => casos.GetValueOrDefault(c)).Where(c => c != null)!
                .OrderByDescending(c => c!.Esnodo == true).ThenBy(c => c!.Rama).ThenBy(c => c!.Label ?? c.Descri)!
                .ToList()!;
            foreach (UsecaseModel caso in dibujados.Take(40))
                sb.Append("- ").Append(Etiqueta(caso)).Append(caso.Esnodo == true ? "" : " (acción)").Append('\n');
            // Entries beyond 40 are collapsed into a count.
            if (dibujados.Count > 40)
                sb.Append("- y ").Append(dibujados.Count - 40).Append(" más\n");
        }

        /// <summary>
        /// Example: a non-supervisor, disabled user in two groups gives "no supervisor,
        /// deshabilitado, grupos: Ventas, Caja"; a supervisor with no groups gives "supervisor, sin
        /// grupos".
        /// </summary>
        private static string Perfil(UsuariosModel u, System.Collections.Generic.List<string> grupos) =>
            (u.Esroot == true ? "supervisor" : "no supervisor") +
            (u.Habili == true ? ", deshabilitado" : "") +
            (grupos.Count > 0 ? ", grupos: " + string.Join(", ", grupos) : ", sin grupos");

        /// <summary>
        /// Uses the label, then the description, then the code as text; the folder is added only
        /// for screens. Example: Label "Clientes", Rama "VENTAS", code "CLI01", screen → "Clientes
        /// (VENTAS) [CLI01]".
        /// </summary>
        private static string Etiqueta(UsecaseModel u)
        {
            string texto = (u.Label ?? u.Descri ?? "").Trim();
            string rama = (u.Rama ?? "").Trim();
            return (texto.Length > 0 ? texto : u.Codigo.Trim()) +
                   (rama.Length > 0 && u.Esnodo == true ? " (" + rama + ")" : "") +
                   " [" + u.Codigo.Trim() + "]";
        }

        /// <summary>
        /// Shows name and login when both exist and differ, otherwise the login, otherwise "#" plus
        /// the number. Example: name "Caja Central" and login "caja1" → "Caja Central (caja1)";
        /// empty name and login → "#12".
        /// </summary>
        private static string Nombre(UsuariosModel u)
        {
            string nombre = (u.Nombre ?? "").Trim();
            string login = (u.Login ?? "").Trim();
            return nombre.Length > 0 && !string.Equals(nombre, login, StringComparison.OrdinalIgnoreCase)
                ? nombre + " (" + login + ")"
                : (login.Length > 0 ? login : "#" + u.Numero);
        }

        /// <summary>
        /// Numbers absent from the map, such as users in logs or memberships with no Usuarios row,
        /// print as "#" plus the number.
        /// </summary>
        private static string NombreDe(Dictionary<short, UsuariosModel> usuarios, short numero) =>
            usuarios.TryGetValue(numero, out UsuariosModel? u) ? Nombre(u) : "#" + numero;

        // Códigos de permisos y cambios de Seguridad; QueEs da su nombre legible.
        private static readonly string[] CodigosAuditables =
        {
            "IAUSUARIOS", "IACONFIGUR",
            "ABMSEGURI", "ALTAUSUARI", "MODIUSUARI", "ELIMUSUARI",
            "MODIGRUPOS", "ALTAUSECAS", "MODIUSECAS", "ELIMUSECAS",
            "ALTAARBOL", "MODIARBOL", "ELIMARBOL"
        };

        /// <summary>
        /// Trims and upper-cases before matching, so "abmseguri " gives "Seguridad". A code not in
        /// the table comes back trimmed and upper-cased.
        /// </summary>
        private static string QueEs(string codigo) => (codigo ?? "").Trim().ToUpperInvariant() switch
        {
            "IAUSUARIOS" => "Selrovik (usuarios)",
            "IACONFIGUR" => "Selrovik (configuración)",
            "ABMSEGURI" => "Seguridad",
            "ABMUSUARIO" => "administrar usuarios",
            "ALTAUSUARI" => "alta de usuario",
            "MODIUSUARI" => "cambio de usuario",
            "ELIMUSUARI" => "baja de usuario",
            "MODIGRUPOS" => "grupos",
            "ALTAUSECAS" => "alta de caso de uso",
            "MODIUSECAS" => "cambio de caso de uso",
            "ELIMUSECAS" => "baja de caso de uso",
            "ALTAARBOL" or "MODIARBOL" or "ELIMARBOL" => "carpetas del menú",
            var otro => otro
        };

        /// <summary>Minúsculas sin tilde, para comparar lo de la base contra lo que
        /// teclea quien pregunta.</summary>
        private static string Fold(string? texto)
        {
            // Null, empty or whitespace input yields an empty string, which no non-blank hint
            // equals.
            if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
            var sb = new StringBuilder();
            // FormD splits accented letters into a base letter plus a NonSpacingMark. The marks
            // are dropped, and any other character that is not a letter or digit becomes a space.
            string normal = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normal.Length; i++)
            {
                char c = normal[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            // Runs of spaces collapse to one and the ends are trimmed. Example: "
            // Configuración-Web " → "configuracion web".
            return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
