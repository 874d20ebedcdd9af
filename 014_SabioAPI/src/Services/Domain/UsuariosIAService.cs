/*
 * Lets an AI assistant disable or delete internal user accounts in the database chosen by alias,
 * and holds helpers for describing screen and group changes, setting the MFA exemption and saving
 * group membership. Each public write first checks the caller's permissions through
 * ISistemaConfigService. By default it stores a draft in the session through GuardarPrevia and the
 * _previa store. With aplicarDirecto it writes through IGestionUsuariosService and, on success,
 * records the change in the use-case event log under the operator read from the "UserId" claim. A
 * batch removal is refused if it would cover most enabled users; otherwise each hint runs the
 * single-user path and the replies are merged into one message. Every database read opens its own
 * context from the factory for that alias.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Services.Domain;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Lo que permite la IA (RalbeTia) sobre los usuarios de Seguridad: armarlos
    /// y cambiarlos, dándoles a dónde entran, y sacárselo.
    ///
    /// Es el mismo servicio que usan Gestión de usuarios y el asistente manual. Lo
    /// único propio de la IA es que pasa por la confirmación en dos pasos: no toca
    /// nada hasta el «sí, dale». Lo que es de supervisores queda afuera para
    /// cualquiera que no lo sea.
    /// </summary>
    public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
    {
        /// <summary>
        /// Lo que la IA hizo a las personas queda en el registro, a nombre de la
        /// cuenta que le dio el pie: es lo único que aparece cuando alguien pregunta
        /// «quién cambió a X».
        /// </summary>
        private const string CasoUsoAuditoria = "IAUSUARIOS";

        private const int TopePantallasPorLote = 30;

        private const string NombreGrupoAdministradores = "Administradores";

        private const string TextoClaveNueva = "clave nueva (la ves en la tarjeta)";
        private readonly ISabioDbContextFactory _dbFactory;
        private readonly ISistemaConfigService _sistemaConfig;
        private readonly IGestionUsuariosService _gestion;
        /// <summary>
        /// Keeps the drafts per session and alias; EliminarAsync reads Texto(sesion, alias, 0)
        /// right after GuardarPrevia so the reply shows the draft just stored.
        /// </summary>
        private readonly UsuariosIAPreviaStore _previa;
        private readonly RalbeTiaPropuestaStore _propuestas;
        private readonly IUseCaseEventLogService _eventLog;
        private readonly IHttpContextAccessor _contextAccessor;

        /// <summary>
        /// Construye el servicio de usuarios IA con sus dependencias.
        /// </summary>
        public UsuariosIAService(
            ISabioDbContextFactory dbFactory,
            ISistemaConfigService sistemaConfig,
            IGestionUsuariosService gestionUsuarios,
            UsuariosIAPreviaStore previa,
            RalbeTiaPropuestaStore propuestas,
            IUseCaseEventLogService eventLog,
            IHttpContextAccessor contextAccessor)
        {
            _dbFactory = dbFactory;
            _sistemaConfig = sistemaConfig;
            _gestion = gestionUsuarios;
            _previa = previa;
            _propuestas = propuestas;
            _eventLog = eventLog;
            _contextAccessor = contextAccessor;
        }

        /// <summary>
        /// La cuenta que le dio el pie: es en nombre de ella que va lo que la IA
        /// cambia. Sin el dato en el token, devuelve 0.
        /// </summary>
        private short OperadorNumero()
        {
            // Reads the "UserId" claim of the current request; a missing context, user or claim
            // yields null, which TryParse rejects.
            var claim = _contextAccessor.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // Any value that does not parse as a short, such as text or a number above 32767,
            // gives 0.
            return short.TryParse(claim, out var n) ? n : (short)0;
        }

        /// <summary>
        /// Lo corta si la cuenta no figura como supervisor ni tiene todos los
        /// permisos pedidos de Gestión de usuarios.
        /// </summary>
        private async Task<string?> FaltaPermisoAsync(string alias, params string[] codigos)
        {
            // A supervisor passes without checking any code, so the listed permissions only matter
            // for non-supervisors.
            if (await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
                return null;

            // Every code must be granted; the first missing one stops the loop and its readable
            // name goes into the message. With no codes passed, a non-supervisor also passes.
            foreach (var codigo in codigos)
            {
                if (!await _sistemaConfig.TienePermisoAsync(alias, codigo))
                    return "Con tu usuario no puedo hacer esto: no figurás como supervisor ni tenés el permiso «" +
                           QuePermiso(codigo) + "» de Gestión de usuarios. Pedíselo a un supervisor, que lo da en " +
                           "Gestión de usuarios › Seguridad.";
            }

            // Null means allowed; callers treat any non-null string as the refusal text to return.
            return null;
        }

        // Lo que niega ella no es un resultado de la BD: lo armó el rechazo. Lo
        // decimos siempre por escrito, en vez de arrastrárselo a la herramienta.
        private static string ParaElAgente(string motivo)
            => "Para el usuario: " + motivo +
               "\nPara vos, no lo copies: el rechazo es a quien pregunta, no un dato de las personas " +
               "consultadas. No busques otra vuelta ni armes un borrador para esto.";

        /// <summary>
        /// Cada código de permiso tiene su nombre real en Gestión de usuarios; se
        /// dice así, que el supervisor reconoce la caja de tildes.
        /// </summary>
        private static string QuePermiso(string codigo) => codigo.Trim().ToUpperInvariant() switch
        {
            "ABMUSUARIO" => "administrar usuarios",
            "ABMSEGURI" => "Seguridad",
            "ALTAUSUARI" => "alta de usuario",
            "MODIUSUARI" => "cambio de usuario",
            "ELIMUSUARI" => "baja de usuario",
            "MODIGRUPOS" => "grupos",
            var otro => otro
        };

        /// <summary>
        /// Lo que es de ser supervisor y de nadie más.
        /// </summary>
        private async Task<string?> SoloSupervisorAsync(string alias, string que)
        {
            // Null means the caller is a supervisor; otherwise the text starts with the given
            // action, e.g. "Dar supervisor" becomes "Dar supervisor lo hace sólo un supervisor…".
            var supervisor = await _sistemaConfig.EsUsuarioSupervisorAsync(alias);
            return supervisor ? null : que + " lo hace sólo un supervisor, igual que en Gestión de usuarios.";
        }

        /// <summary>
        /// Deja la huella de lo que la IA hizo a las personas, en el registro de la
        /// base. Best-effort: si no se puede grabar, el cambio igual se hizo y sólo
        /// queda un aviso en el log.
        /// </summary>
        private async Task AuditarAsync(string alias, string obsolmedorn, short afectado, CancellationToken ct)
        {
            // The whole write sits in the try so that a failure to open the context or append the
            // entry never undoes or hides a change already made.
            try
            {
                // A fresh context per audit entry, disposed when the method ends, independent of
                // any context the caller still holds.
                await using var db = _dbFactory.CreateDbContext(alias);
                // The detail is cut to 10000 characters by Left. An affected number of 0 is stored
                // as null, which is how deletions are logged because the record no longer exists.
                await _eventLog.AppendLogWithUseCaseCodeAsync(
                    db,
                    OperadorNumero(),
                    CasoUsoAuditoria,
                    Left(obsolmedorn, 10000),
                    afectado == 0 ? null : afectado,
                    cancellationToken: ct);
            }
            catch (Exception ex)
            {
                // The catch also takes OperationCanceledException, so a cancelled token here only
                // produces this warning.
                MyLogger.logger.Warning(ex, "No se pudo auditar el cambio de usuarios en {Alias}", alias);
            }
        }

        /// <summary>
        /// Borra o deshabilita a un interno (o a varios, si viene la lista). Sin
        /// <paramref name="aplicarDirecto"/> sólo arma el borrador a confirmar.
        /// </summary>
        public async Task<UsuarioEliminarResultDTO> EliminarAsync(
            string alias,
            UsuarioEliminarRequestDTO request,
            UsuarioWriteSesion sesion,
            CancellationToken ct = default,
            bool aplicarDirecto = false)
        {
            // Disabling needs the change-user permission and deleting needs the delete-user
            // permission, unless the caller is a supervisor.
            var falta = await FaltaPermisoAsync(alias, request.Deshabilitar ? "MODIUSUARI" : "ELIMUSUARI");
            if (falta is not null)
                return new UsuarioEliminarResultDTO { Success = false, Mensaje = falta };

            // Blank hints are dropped and the rest trimmed; any hint left sends the request to the
            // batch path and Quien is then ignored.
            var quienes = request.Quienes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();
            if (quienes.Count > 0)
                return await EliminarLoteAsync(alias, request, quienes, sesion, ct, aplicarDirecto);

            await using var db = _dbFactory.CreateDbContext(alias);
            // Lookup of the single target by hint and number; only an internal user
            // (hallado.Interno) can be removed here.
            var hallado = await BuscarPersonaAsync(db, request.Quien, request.Numero, false, ct);
            if (hallado.Interno is null)
                return new UsuarioEliminarResultDTO
                {
                    Success = false,
                    Mensaje = "No hay un interno con esa pista. Un cliente de la tienda no se borra acá."
                };

            // Computed before the guards so both the disable draft and the delete draft carry the
            // same warning about other matches.
            var avisoBaja = AvisoDeHomonimos(hallado);
            var u = hallado.Interno;
            // A null login becomes empty so the support-account check and the result never see
            // null.
            var login = (u.Login ?? "").Trim();
            var resultado = new UsuarioEliminarResultDTO { Success = true, Numero = u.Numero, Login = login, Nombre = u.Nombre };

            // The guards run in order: store template, support account, last supervisor. Any of
            // them returns Success = false before a draft is made.
            if (EsFantasmaB2B(u))
            {
                resultado.Success = false;
                resultado.Mensaje = Nombrar(u) + " es la plantilla de la tienda. No se borra.";
                return resultado;
            }

            // A support account is only touched when the hint is exactly its login; a match by
            // name or number is refused.
            if (EsSoporteSabio(login) && !EsPistaExactaDeLogin(request.Quien, login))
            {
                resultado.Success = false;
                resultado.Mensaje = Nombrar(u) + " es soporte Sabio. Nombrá el login si de verdad hay que tocarlo.";
                return resultado;
            }

            // Removing a supervisor is refused unless another enabled Esroot user remains. Numbers
            // -100 and -101 never count as that other supervisor.
            if (u.Esroot == true)
            {
                // Read-only check; Habili != true counts users that are not blocked, since the
                // code treats Habili == true as blocked.
                var hayOtroSupervisor = await db.Usuarios.AsNoTracking()
                    .AnyAsync(x => x.Esroot == true && x.Habili != true && x.Numero != u.Numero && x.Numero != -100 && x.Numero != -101, ct);
                if (!hayOtroSupervisor)
                {
                    resultado.Success = false;
                    resultado.Mensaje = "Es el último supervisor de verdad. No se borra.";
                    return resultado;
                }
            }

            // Disabling sets Habili to true; deletion continues below.
            if (request.Deshabilitar)
            {
                // Already blocked: Success stays true with no draft and nothing applied, so the
                // batch counts it neither as drafted nor as a problem.
                if (u.Habili == true)
                {
                    resultado.Mensaje = "SIN CAMBIOS (así estaba ya, no lo tocamos): " + Nombrar(u) +
                                        " venía bloqueado de antes y no entra. No hay ficha que agregar.";
                    return resultado;
                }

                // The key is built from the user number, so a second request for the same user
                // gets the same key; the target "N:off" is kept apart from the plain "N" used for
                // deletion.
                var claveDeshabilitar = "deshabilitar|" + u.Numero.ToString();
                // Draft mode writes nothing to the database; the message joins the homonym
                // warning, the duplicate note and the current draft text, and HayBorrador tells
                // the caller a confirmation is pending.
                if (!aplicarDirecto)
                {
                    GuardarPrevia(sesion, alias, "eliminar", u.Numero.ToString() + ":off", claveDeshabilitar,
                        Unir(avisoBaja, Nombrar(u) + " deja de poder entrar (no se borra)"), request);
                    resultado.Mensaje = Unir(avisoBaja, Unir(NotaDeDuplicado(hallado), _previa.Texto(sesion, alias, 0)));
                    resultado.HayBorrador = true;
                    return resultado;
                }

                // The full record is read again because the save below replaces every field, and
                // only Habili should change.
                var detalle = await _gestion.ObtenerUsuarioAsync(alias, u.Numero, ct);
                if (detalle is null)
                    return new UsuarioEliminarResultDTO { Success = false, Mensaje = "No se encontró el usuario." };

                // All other fields are copied from the fresh record; a null Esroot is saved as
                // false.
                var modificado = await _gestion.ModificarUsuarioAsync(alias, u.Numero, new UsuarioGuardarDTO
                {
                    Login = detalle.Login,
                    Nombre = detalle.Nombre,
                    Email = detalle.Email,
                    Deposi = detalle.Deposi,
                    Area = detalle.Area,
                    Unineg = detalle.Unineg,
                    Ptovta = detalle.Ptovta,
                    Habili = true,
                    Esroot = detalle.Esroot ?? false,
                    Path = detalle.Path
                }, ct);
                resultado.Aplicado = modificado.Success;
                resultado.Success = modificado.Success;
                resultado.Mensaje = modificado.Success
                    ? "Listo. " + Nombrar(u) + " quedó deshabilitado: no puede entrar. No se borró."
                    : modificado.Mensaje;
                // Only a successful change is audited, with the user's number as the affected
                // record.
                if (modificado.Success)
                    await AuditarAsync(alias, "IA usuarios: deshabilita a " + Nombrar(u) + ".", u.Numero, ct);
                return resultado;
            }

            // Same key scheme as disabling, with the plain number as the target.
            var claveEliminar = "eliminar|" + u.Numero.ToString();
            if (!aplicarDirecto)
            {
                GuardarPrevia(sesion, alias, "eliminar", u.Numero.ToString(), claveEliminar,
                    Unir(avisoBaja, "borrar a " + Nombrar(u) + " (si hay comprobantes, se sugerirá deshabilitar)"), request);
                resultado.Mensaje = Unir(avisoBaja, Unir(NotaDeDuplicado(hallado), _previa.Texto(sesion, alias, 0)));
                resultado.HayBorrador = true;
                return resultado;
            }

            // Deletion goes through the shared user-management service, the same path as a manual
            // delete.
            var baja = await _gestion.EliminarUsuarioAsync(alias, u.Numero, ct);
            if (baja.Success)
            {
                resultado.Aplicado = true;
                resultado.Mensaje = "Listo. Se borró a " + Nombrar(u) + ".";
                // Logged with 0, which AuditarAsync turns into null because the deleted number no
                // longer points to a record.
                await AuditarAsync(alias, "IA usuarios: borra a " + Nombrar(u) + ".", 0, ct);
                return resultado;
            }

            // A refused delete is still Success = true with Aplicado = false, so the caller can
            // offer disabling instead of reporting an error.
            resultado.Success = true;
            resultado.Aplicado = false;
            // A 409 status, or a message containing "No se puede eliminar" in any case, is taken
            // as "has related records" and switches to the disable suggestion; any other failure
            // passes the service message through.
            resultado.SugerirDeshabilitar = baja.StatusCode == 409
                || (baja.Mensaje ?? "").Contains("No se puede eliminar", StringComparison.OrdinalIgnoreCase);
            resultado.Mensaje = resultado.SugerirDeshabilitar
                ? Nombrar(u) + " no se puede borrar: ya tiene comprobantes u otros registros. Es normal. " +
                  "Conviene deshabilitarlo (no entra más) en vez de borrarlo. Repetí con deshabilitar=true."
                : baja.Mensaje;
            return resultado;
        }

        /// <summary>
        /// La baja de varios a la vez: uno por uno, salvo que la lista deje a la
        /// empresa casi sin usuarios habilitados.
        /// </summary>
        private async Task<UsuarioEliminarResultDTO> EliminarLoteAsync(
            string alias,
            UsuarioEliminarRequestDTO request,
            List<string> pistas,
            UsuarioWriteSesion sesion,
            CancellationToken ct,
            bool aplicarDirecto)
        {
            // The block closes this context before the loop, because each per-item call opens its
            // own.
            await using (var db = _dbFactory.CreateDbContext(alias))
            {
                // Counts not-blocked users with a positive number, so zero and negative numbers
                // never count.
                var habilitados = await db.Usuarios.AsNoTracking()
                    .CountAsync(u => u.Numero > 0 && u.Habili != true, ct);
                // Duplicates differing only in case count once, e.g. "ana" and "ANA" are one hint.
                var distintos = pistas.Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // Integer arithmetic with a floor of 5: with 20 enabled the limit is Max(5, 16) =
                // 16, so 16 distinct hints are refused; with 4 enabled, 4*8/10 = 3 and the limit
                // is 5. With 0 enabled the check is skipped.
                if (habilitados > 0 && distintos >= Math.Max(5, habilitados * 8 / 10))
                    return new UsuarioEliminarResultDTO
                    {
                        Success = false,
                        Mensaje = $"Eso {(request.Deshabilitar ? "dejaría afuera a" : "borraría a")} {distintos} de los {habilitados} usuarios habilitados: " +
                                  "la empresa queda sin quien la opere. No armé nada. Avisale al humano el riesgo y preguntale " +
                                  "a quiénes exactamente (por ejemplo, los que no generan nada hace meses)."
                    };
            }

            var lineas = new List<string>();
            var enBorrador = 0;
            var conProblema = 0;
            // Each hint goes through EliminarAsync on its own, so permissions, the guards and
            // draft storage are repeated per person.
            foreach (var pista in pistas.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The per-item request sets only Quien and Deshabilitar and keeps the same session
                // and aplicarDirecto.
                var uno = await EliminarAsync(alias,
                    new UsuarioEliminarRequestDTO { Quien = pista, Deshabilitar = request.Deshabilitar },
                    sesion, ct, aplicarDirecto);
                // Failures count as problems; successes count only if they left a draft or applied
                // a change, so "already blocked" or "suggest disabling" replies count in neither.
                if (!uno.Success)
                    conProblema++;
                else if (uno.HayBorrador || uno.Aplicado)
                    enBorrador++;
                // Each line keeps the hint as given plus the message body that CuerpoMensaje
                // extracts from the per-item reply.
                lineas.Add("- " + pista + ": " + CuerpoMensaje(uno.Mensaje));
            }

            // The batch succeeds if anything was drafted or applied, or if nothing failed. For
            // example, 1 drafted and 2 failed gives true, and 0 drafted and 1 failed gives false.
            var resultado = new UsuarioEliminarResultDTO
            {
                Success = enBorrador > 0 || conProblema == 0,
                HayBorrador = enBorrador > 0 && !aplicarDirecto,
                Aplicado = aplicarDirecto && enBorrador > 0
            };
            // The total is pistas.Count, taken before duplicates are removed.
            var resumen = enBorrador.ToString() + " de " + pistas.Count.ToString() +
                          (request.Deshabilitar ? " para deshabilitar" : " para borrar");
            if (conProblema > 0)
                resumen = resumen + "; " + conProblema.ToString() + " no se pudo(ieron), mirá el detalle y decíselo al humano";
            resultado.Mensaje = resumen + ".\n" + string.Join("\n", lineas);
            return resultado;
        }

        /// <summary>
        /// Builds text such as "abre A, B; entra al grupo X"; either part is left out when its list
        /// is empty, and both empty give "".
        /// </summary>
        private static string TextoOtorgarSeguridad(
            IReadOnlyList<UsuarioPantallaFilaDTO> pantallas,
            IReadOnlyList<(short Numero, string Nombre)> grupos)
        {
            var partes = new List<string>();
            if (pantallas.Count > 0)
                partes.Add("abre " + Enumerar(pantallas.Select(p => p.Label).ToList()));
            if (grupos.Count > 0)
                partes.Add("entra al grupo " + string.Join(", ", grupos.Select(g => g.Nombre)));
            return string.Join("; ", partes);
        }

        /// <summary>
        /// Group removal comes first and names the groups the user keeps; empty or blank group
        /// names are not listed.
        /// </summary>
        private static string TextoQuitarSeguridad(
            IReadOnlyList<UsuarioPantallaFilaDTO> pantallas,
            IReadOnlyList<(short Numero, string Nombre)> gruposQueSalen,
            IReadOnlyList<GrupoDTO> actuales)
        {
            var partes = new List<string>();
            if (gruposQueSalen.Count > 0)
            {
                // A current group stays if no leaving group has its number, so the match is by
                // number and not by name.
                var siguen = actuales
                    .Where(g => gruposQueSalen.All(x => x.Numero != g.Numero))
                    .Select(g => (g.Nombre ?? "").Trim())
                    .Where(n => n.Length > 0)
                    .ToList();
                partes.Add("sale del grupo " + string.Join(", ", gruposQueSalen.Select(g => g.Nombre)) +
                           "; sigue en " + (siguen.Count == 0 ? "ningún grupo" : string.Join(", ", siguen)));
            }
            if (pantallas.Count > 0)
                partes.Add("deja de tener " + Enumerar(pantallas.Select(p => p.Label).ToList()));
            return string.Join("; ", partes);
        }

        /// <summary>
        /// Shows at most five names, e.g. eight labels give "a, b, c, d, e y 3 más".
        /// </summary>
        private static string Enumerar(IReadOnlyList<string> nombres)
        {
            if (nombres.Count > 5)
                return string.Join(", ", nombres.Take(5)) + " y " + (nombres.Count - 5).ToString() + " más";
            return string.Join(", ", nombres);
        }

        /// <summary>
        /// Sets only the MFA exemption by saving the re-read record with every other field copied;
        /// if the user is not found it returns without writing.
        /// </summary>
        private async Task AplicarExencionMfaAsync(string alias, short numero, bool exento, CancellationToken ct)
        {
            var detalle = await _gestion.ObtenerUsuarioAsync(alias, numero, ct);
            if (detalle is null)
                return;

            // Null Habili and Esroot are saved as false.
            await _gestion.ModificarUsuarioAsync(alias, numero, new UsuarioGuardarDTO
            {
                Login = detalle.Login,
                Nombre = detalle.Nombre,
                Email = detalle.Email,
                Deposi = detalle.Deposi,
                Area = detalle.Area,
                Unineg = detalle.Unineg,
                Ptovta = detalle.Ptovta,
                Habili = detalle.Habili ?? false,
                Esroot = detalle.Esroot ?? false,
                Path = detalle.Path,
                ExentoMfa = exento
            }, ct);
        }

        /// <summary>
        /// Saves the given group numbers through the shared service with null as the fourth
        /// argument. It returns null on success, otherwise the service message or a default text.
        /// </summary>
        private async Task<string?> GrabarMembresiaAsync(string alias, short numero, List<short> grupos, CancellationToken ct)
        {
            var grabado = await _gestion.GrabarMembresiaYSupervisorAsync(alias, numero, grupos, null, ct);
            return grabado.Success ? null : grabado.Mensaje ?? "No se pudieron grabar los grupos.";
        }
    }
}
