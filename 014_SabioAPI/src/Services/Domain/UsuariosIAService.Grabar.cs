/*
 * Creates or edits one internal user from a structured request, under the operator's permissions.
 * It first checks permissions and decides between creating and editing. It then resolves depots,
 * areas, business units and groups against the user catalogs loaded once at the start. With
 * aplicarDirecto false nothing is written to the user tables: the outcome is saved as a draft row
 * in the session's preview (_previa) and the preview text is returned with HayBorrador set. With
 * aplicarDirecto true it calls the management service to create, copy or modify, audits on
 * success, and for edits can also sync screens from a template. Creations are serialized per
 * alias, session and operator through a semaphore held in CandadosAlta, so login reservation never
 * runs twice at once for the same key.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    // ===========================================================
    // GRABAR: alta o edición de un usuario, por los servicios de la pantalla
    // ===========================================================

    public async Task<UsuarioGrabarResultDTO> GrabarAsync(
        string alias,
        UsuarioGrabarRequestDTO request,
        UsuarioWriteSesion sesion,
        CancellationToken ct,
        bool aplicarDirecto)
    {
        // 1) Permisos del operador: alta o modificación, y grupos si el pedido los toca.
        var tocaGrupos = request.Grupos is { Count: > 0 } || request.QuitarGrupos is { Count: > 0 };
        // The base permission follows request.Crear only. For example, with Crear false, no Quien
        // or Numero, and a name and key, this asks for MODIUSUARI, the request is then treated as
        // a creation, and ALTAUSUARI is checked again in the create branch.
        var requeridos = new[] { request.Crear ? "ALTAUSUARI" : "MODIUSUARI" };
        // A non-null result is the message shown to the operator. Groups are checked only once the
        // base permission passes, so only the first missing permission is reported.
        var falta = await FaltaPermisoAsync(alias, requeridos);
        if (falta is null && tocaGrupos)
            falta = await FaltaPermisoAsync(alias, new[] { "MODIGRUPOS" });
        if (falta is not null) return new UsuarioGrabarResultDTO { Success = false, Mensaje = falta };

        // 2) Dejar a alguien como supervisor solo lo puede pedir un supervisor.
        if (request.EsRoot == true && !await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
            return new UsuarioGrabarResultDTO
            {
                Success = false,
                Mensaje = "Dejar a alguien como supervisor solo lo puede pedir un supervisor. Pedíselo al dueño de la empresa, o armá el alta sin el tilde y después que él lo marque.",
            };

        // These catalogs (depots, areas, business units, groups) feed both branches, so name
        // lookups in create and edit resolve against the same data.
        var cats = await _gestion.ObtenerCatalogosUsuarioAsync(alias, ct);

        // Sin Quien ni Numero, con nombre y clave, también es un alta.
        var crear = request.Crear
                    || (string.IsNullOrWhiteSpace(request.Quien)
                        && request.Numero is null or 0
                        && !string.IsNullOrWhiteSpace(request.Nombre)
                        && !string.IsNullOrWhiteSpace(request.ClavePlano));

        // Un alta ya apartada que el operador retoca se funde con lo nuevo.
        var previo = aplicarDirecto ? null : AltaPendienteQueRetoca(sesion, alias, request, crear);
        // Item1 identifies the draft row being retouched and Item2 holds its stored request. After
        // the merge the request is always handled as a creation, and the old row is removed once
        // the new one is saved.
        if (previo is not null)
        {
            request = FusionarRetoqueDeAlta(previo.Value.Item2, request);
            crear = true;
        }

        // ===========================================================
        // CREAR: por el mismo camino que el "+" de la pantalla
        // ===========================================================
        if (crear)
        {
            // This is reached when the creation was inferred or came from a retouched draft,
            // because then the first check only asked for MODIUSUARI.
            if (requeridos[0] != "ALTAUSUARI")
            {
                var faltaAlta = await FaltaPermisoAsync(alias, new[] { "ALTAUSUARI" });
                if (faltaAlta is not null) return new UsuarioGrabarResultDTO { Success = false, Mensaje = faltaAlta };
            }

            // The name is required because it also feeds login normalization and every message and
            // audit text.
            var nombre = (request.Nombre ?? "").Trim();
            if (nombre.Length == 0)
                return new UsuarioGrabarResultDTO { Success = false, Mensaje = "Para crear hace falta el nombre." };

            var email = (request.Email ?? "").Trim();
            // This login is only provisional. The final one is reserved later inside the lock,
            // against the database and the logins already taken in the draft.
            var login = NormalizarLoginAlta(request.Login, nombre);
            request.Login = login;

            // A fallback of 0 marks the value as missing. Zero values are later filled from the
            // template or from the operator's own area and business unit.
            var deposi = ResolverMaestro(cats.Depositos, request.Deposi, request.DepositoNombre, 0);
            var area = ResolverMaestro(cats.Areas, request.Area, request.AreaNombre, 0);
            var unineg = ResolverMaestro(cats.UnidadesNegocio, request.Unineg, request.UninegNombre, 0);
            // These flags record whether the operator asked for an area or business unit
            // explicitly. MaestroParaAlta receives them so it can tell an explicit request from an
            // unset one.
            var areaIntacta = request.Area > 0 || !string.IsNullOrWhiteSpace(request.AreaNombre);
            var uninegIntacta = request.Unineg > 0 || !string.IsNullOrWhiteSpace(request.UninegNombre);

            // Primero los grupos: si alguno no existe no se sigue.
            var noEncontrados = new List<string>();
            // Unknown names are collected in noEncontrados instead of stopping at the first one,
            // so a single reply can list them all.
            var grupos = ResolverGrupos(cats.Grupos, request.Grupos, noEncontrados);
            // The list is passed by reference before it is counted, so whatever
            // QuitarGruposDelLote leaves in it decides whether the creation stops.
            if (!aplicarDirecto) QuitarGruposDelLote(noEncontrados, sesion, alias);
            if (noEncontrados.Count > 0)
                return new UsuarioGrabarResultDTO
                {
                    Success = false,
                    Accion = "crear",
                    Mensaje = GruposInexistentes(noEncontrados, cats.Grupos, false),
                };

            // diff[0] is always the creation line; it is rewritten when the user already exists
            // and again once the login is reserved. The depot line is found again later by its
            // prefix.
            var diff = new List<string>
            {
                $"alta: {login} ({nombre})",
                $"mail {(email.Length == 0 ? "(falta)" : email)}",
                $"depósito {(deposi == 0 ? "(falta)" : deposi.ToString())}",
                request.PuedeIngresar == false ? "queda bloqueado" : "puede entrar",
            };
            // The supervisor line only appears when EsRoot is true, and this point is reached only
            // after the supervisor check above has passed.
            if (request.EsRoot == true) diff.Add("quedaría supervisor (solo si lo pediste)");

            // The key itself never goes into diff; only the fixed TextoClaveNueva notice does.
            if (!string.IsNullOrWhiteSpace(request.ClavePlano)) diff.Add(TextoClaveNueva);

            // ¿Clona a alguien? Su depósito, área y unidad de negocio completan lo que no se pidió,
            // y sus grupos y pantallas se suman al alta.
            short? copiaDe = null;
            string? copiaNombre = null;
            var plantilla = (request.CopiarDe ?? "").Trim();
            // With a template, its values fill what is missing and its groups and screens are
            // added. Without one, the operator's area and unit are used further down.
            if (plantilla.Length > 0)
            {
                // This separate context is disposed at the end of the template block; the context
                // used for the write is opened later.
                await using var dbCopia = _dbFactory.CreateDbContext(alias);
                // The search is by text only, with no number. Interno being null means no internal
                // user matched the text.
                var p = await BuscarPersonaAsync(dbCopia, plantilla, null, false, ct);
                if (p.Interno is null)
                    return new UsuarioGrabarResultDTO
                    {
                        Success = false,
                        Accion = "crear",
                        Mensaje = $"No encontré a quién copiar con «{plantilla}».",
                    };

                // Copying a supervisor would pass the supervisor flag on, so a non-supervisor
                // operator cannot use one as a template.
                if (p.Interno.Esroot == true && !await _sistemaConfig.EsUsuarioSupervisorAsync(alias))
                    return new UsuarioGrabarResultDTO
                    {
                        Success = false,
                        Accion = "crear",
                        Mensaje = $"{Nombrar(p.Interno)} es supervisor: ve todo por el tilde, no por pantallas propias. Copiarlo no le daría nada al nuevo y lo dejaría supervisor. Elegí de plantilla a alguien que no sea supervisor, o decime qué pantallas necesita.",
                    };

                // copiaDe being non-null from here on is what selects the copy path in direct mode
                // and skips the operator defaults.
                copiaDe = p.Interno.Numero;
                copiaNombre = Nombrar(p.Interno);
                // The template only fills values still at 0. For example, a requested depot 5
                // stays 5, while depot 0 with a template on depot 3 becomes 3.
                if (deposi == 0) deposi = p.Interno.Deposi;
                if (area == 0) area = p.Interno.Area ?? 0;
                if (unineg == 0) unineg = p.Interno.Unineg ?? 0;

                // Template groups come first, then the requested ones, and Distinct drops repeats.
                // For example, template {2,3} plus requested {3,7} gives {2,3,7}.
                var gruposCopiados = await _gestion.ConsultarGruposUsuarioAsync(alias, p.Interno.Numero, ct);
                grupos = gruposCopiados
                    .Select(g => g.Numero)
                    .Concat(grupos ?? new List<short>())
                    .Distinct()
                    .ToList();
                // Los grupos de la plantilla anotados por nombre.
                request.GruposNombres = cats.Grupos
                    .Where(g => grupos.Contains(g.Numero))
                    .Select(g => (g.Nombre ?? "").Trim())
                    .Where(n => n.Length > 0)
                    .ToList();
                // Las pantallas se copian, no se nombran.
                request.PantallasEtiquetas = await FotoPantallasUsuarioAsync(dbCopia, p.Interno.Numero, ct);
                // The diff line mentions the template by name because the copied screens are not
                // listed one by one.
                diff.Add($"copia de {copiaNombre} (grupos y pantallas)");

                // El depósito pudo venir de la plantilla.
                var iDeposito = diff.FindIndex(x => x.StartsWith("depósito", StringComparison.Ordinal));
                // The depot line was written before the template was read, so it is rebuilt with
                // the value that may now come from the template.
                if (iDeposito >= 0)
                    diff[iDeposito] = $"depósito {(deposi == 0 ? "(falta)" : deposi.ToString())}";
            }

            // Sin plantilla, área y unidad de negocio se completan con las del operador.
            if (copiaDe is null)
            {
                // MaestroParaAlta returns the final value, an optional notice and an optional
                // error. When both fail, the area error is reported and the unit error is dropped.
                var (areaOperador, uninegOperador) = await AreaYUninegDelOperadorAsync(alias, ct);
                var (areaFinal, avisoArea, errorArea) = MaestroParaAlta(cats.Areas, area, areaIntacta, areaOperador, "área");
                var (uninegFinal, avisoUnineg, errorUnineg) = MaestroParaAlta(cats.UnidadesNegocio, unineg, uninegIntacta, uninegOperador, "unidad de negocio");
                var error = errorArea ?? errorUnineg;
                if (error is not null)
                    return new UsuarioGrabarResultDTO
                    {
                        Success = false,
                        Accion = "crear",
                        Mensaje = error,
                        Diff = diff,
                    };

                // Area and unit are assigned only after both resolutions succeed, so a failed
                // lookup never changes them.
                area = areaFinal;
                unineg = uninegFinal;
                if (avisoArea is not null) diff.Add(avisoArea);
                if (avisoUnineg is not null) diff.Add(avisoUnineg);
            }

            // The group line lists catalog names in catalog order, not in request order.
            if (grupos is { Count: > 0 })
                diff.Add($"grupos: {string.Join(", ", cats.Grupos.Where(g => grupos.Contains(g.Numero)).Select(g => (g.Nombre ?? "").Trim()))}");

            // These are requested names not in the catalog, compared trimmed and case-insensitive.
            // They are shown as groups the batch will create. The no-group warning only appears
            // without a template, since a template brings its own groups.
            var gruposDelLote = (request.Grupos ?? new List<string>())
                .Where(n => !cats.Grupos.Any(g => (g.Nombre ?? "").Trim().Equals((n ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (gruposDelLote.Count > 0)
                diff.Add($"grupos que se crean en este lote: {string.Join(", ", gruposDelLote)}");
            else if (copiaDe is null)
                diff.Add("sin grupo: no va a ver ninguna pantalla hasta que esté en uno");

            // An empty email is allowed, and only a non-empty one must be valid. Failing here
            // returns the diff built so far so the operator sees what was intended.
            if (email.Length > 0 && !EmailValido(email))
                return new UsuarioGrabarResultDTO
                {
                    Success = false,
                    Accion = "crear",
                    Mensaje = "El e-mail no es válido.",
                    Diff = diff,
                };

            // Sin clave el usuario queda sin poder entrar hasta que alguien le ponga una.
            var clave = (request.ClavePlano ?? "").Trim();
            // A blank key is stored as null, so the saved draft request never carries an empty
            // key.
            request.ClavePlano = clave.Length == 0 ? null : clave;
            if (clave.Length == 0)
                diff.Add("sin clave: no va a poder entrar hasta que le pongas una en la tarjeta");
            else
                diff.Add("puede entrar: Activo queda en 01/01/2100, así no dice clave vencida");
            // This warning is added both for an empty email and for an invalid one. The invalid
            // case can only reach this point from direct paths, since an invalid non-empty email
            // has already returned above.
            if (email.Length == 0 || !EmailValido(email))
                diff.Add("sin correo válido el portal dice «clave vencida» aunque la clave esté bien");

            // This context serves both the email lookup and the login reservation, and lives until
            // the method returns.
            await using var db = _dbFactory.CreateDbContext(alias);

            // Primero el mail: si ya hay quien lo usa, no se duplica.
            var existente = email.Length == 0 ? null : await BuscarInternoPorEmailAsync(db, email, ct);
            // A match by email is never duplicated. In draft mode a row marked as already applied
            // is recorded; in direct mode success is returned with no write at all.
            if (existente is not null)
            {
                var ya = $"ya estaba en la base: {Nombrar(existente)}. No se duplicó.";
                // The creation line now names the existing user, so the draft and the reply show
                // who was matched.
                diff[0] = $"alta: {Nombrar(existente)} (ya existía por mail)";
                if (!aplicarDirecto)
                {
                    var destinoYa = email;
                    // The stored request takes the existing user's login, so approving the row
                    // refers to that user and not to a new login.
                    request.Login = (existente.Login ?? "").Trim();
                    request.Crear = true;
                    // The action key "crear|ya|" plus the email marks this row as an existing
                    // match rather than a real creation.
                    GuardarPrevia(sesion, alias, "grabar", destinoYa, "crear|ya|" + email,
                        string.Join("; ", diff), request);
                    // The retouched row is removed only after its replacement is saved, so the
                    // draft is never left without the creation.
                    if (previo is not null) SacarRenglonRetocado(sesion, alias, previo.Value.Item1, destinoYa);
                    // The row just saved is found by type and destination, case-insensitive, and
                    // recorded as a success with no error.
                    var itemYa = _previa.Items(sesion, alias)
                        .FirstOrDefault(i => i.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase)
                                             && i.Destino.Equals(destinoYa, StringComparison.OrdinalIgnoreCase));
                    if (itemYa is not null) _previa.AnotarResultado(sesion, alias, itemYa, true, null);
                    return new UsuarioGrabarResultDTO
                    {
                        Success = true,
                        Accion = "crear",
                        Login = existente.Login,
                        Numero = existente.Numero,
                        Diff = diff,
                        HayBorrador = true,
                        Mensaje = _previa.Texto(sesion, alias, 0),
                    };
                }
                // Aplicado is true even though nothing was written, because the requested person
                // already exists.
                return new UsuarioGrabarResultDTO
                {
                    Success = true,
                    Aplicado = true,
                    Accion = "crear",
                    Login = existente.Login,
                    Numero = existente.Numero,
                    Diff = diff,
                    Mensaje = ya,
                };
            }

            // Candado por operador: dos altas que llegan juntas no leen el mismo login libre.
            var candado = CandadosAlta.GetOrAdd(alias + "|" + sesion.SessionId + "|" + sesion.Usuario, _ => new SemaphoreSlim(1, 1));
            // The wait comes before try, so a cancellation while waiting never releases a
            // semaphore that was not taken.
            await candado.WaitAsync(ct);
            try
            {
                // In direct mode this is the request's login; in draft mode it is the retouched
                // draft's login, or null for a fresh creation. It tells LoginsOcupadosEnBorrador
                // which draft login not to count as taken.
                var loginDeAprobacion = aplicarDirecto ? request.Login : previo?.Item2.Login;
                var ocupados = LoginsOcupadosEnBorrador(sesion, alias, email, loginDeAprobacion);
                // The reservation checks the database plus the draft's taken logins. The final
                // login replaces the provisional one in the request and in diff[0].
                login = await ReservarLoginAltaAsync(db, request.Login, nombre, email, ocupados, ct);
                request.Login = login;
                diff[0] = $"alta: {login} ({nombre})";

                // This pipe-joined string records login, email, depot, key, template and group
                // numbers as the draft row's action.
                var previa = $"crear|{login}|{email}|{deposi}|{clave}|{copiaDe}|{string.Join(",", grupos ?? new List<short>())}";

                if (!aplicarDirecto)
                {
                    // A draft creation is identified by email, or by login when there is none; the
                    // same destination is used to remove a retouched row.
                    var destino = email.Length > 0 ? email : login;
                    GuardarPrevia(sesion, alias, "grabar", destino, previa, string.Join("; ", diff), request);
                    if (previo is not null) SacarRenglonRetocado(sesion, alias, previo.Value.Item1, destino);

                    // Only one notice is shown: a retouch note, else the group choices when the
                    // user would have no groups and no template, else nothing.
                    string avisoRenglon;
                    if (previo is not null)
                        avisoRenglon = $"Retoqué el alta de {nombre} que ya estaba en la tarjeta (mismo renglón, login {login}): no se duplicó.\n";
                    else if (grupos is not { Count: > 0 } && copiaDe is null)
                        avisoRenglon = GruposParaElegir(cats.Grupos);
                    else
                        avisoRenglon = "";

                    return new UsuarioGrabarResultDTO
                    {
                        Success = true,
                        Accion = "crear",
                        Login = login,
                        Diff = diff,
                        HayBorrador = true,
                        Mensaje = avisoRenglon + _previa.Texto(sesion, alias, 0),
                    };
                }

                UsuarioOperacionResultDTO resultado;
                // With a template the user is copied first and then completed with a full save;
                // without one a plain creation is made.
                if (copiaDe is > 0)
                {
                    var copia = await _gestion.CopiarUsuarioAsync(
                        alias,
                        copiaDe.Value,
                        new UsuarioCopiarDTO { LoginNuevo = login, ClavePlano = clave },
                        ct);
                    // Without a number the copy cannot be completed, so it is reported as a
                    // failure with the service's message.
                    if (!copia.Success || copia.Numero is null)
                        return new UsuarioGrabarResultDTO { Success = false, Accion = "crear", Login = login, Diff = diff, Mensaje = copia.Mensaje };

                    // La copia se completa con un guardado aparte de la ficha.
                    var retoque = await _gestion.ModificarUsuarioAsync(
                        alias,
                        copia.Numero.Value,
                        new UsuarioGuardarDTO
                        {
                            Login = login,
                            Nombre = nombre,
                            Email = email,
                            ClavePlano = clave,
                            Deposi = deposi,
                            Area = area,
                            Unineg = unineg,
                            Ptovta = request.Ptovta ?? 0,
                            Habili = request.PuedeIngresar == false,
                            Esroot = request.EsRoot == true,
                            Grupos = grupos,
                        },
                        ct);
                    // If completing the copy fails it is deleted. Numero is returned only when
                    // that deletion also fails, so the caller knows a partial user still exists.
                    if (!retoque.Success)
                    {
                        // No se deja una copia a medias.
                        var retira = await _gestion.EliminarUsuarioAsync(alias, copia.Numero.Value, ct);
                        return new UsuarioGrabarResultDTO
                        {
                            Success = false,
                            Accion = "crear",
                            Numero = retira.Success ? null : copia.Numero,
                            Login = login,
                            Diff = diff,
                            Mensaje = retira.Success
                                ? retoque.Mensaje
                                : (retoque.Mensaje ?? "No se pudo completar la copia.") + $" Además quedó a medias el usuario #{copia.Numero} (login {login}): hay que revisarlo a mano en Gestión de usuarios.",
                        };
                    }
                    // The copy result carries the number used for the audit and the reply.
                    resultado = copia;
                }
                else
                {
                    // Habili true means blocked, so PuedeIngresar false sets it. A key moves
                    // Activo to 2100-01-01; with no key, Activo is left alone.
                    resultado = await _gestion.CrearUsuarioAsync(
                        alias,
                        new UsuarioGuardarDTO
                        {
                            Login = login,
                            Nombre = nombre,
                            Email = email,
                            ClavePlano = clave,
                            Deposi = deposi,
                            Area = area,
                            Unineg = unineg,
                            Ptovta = request.Ptovta ?? 0,
                            Habili = request.PuedeIngresar == false,
                            Esroot = request.EsRoot == true,
                            Grupos = grupos,
                            // Sin clave, "Activo" no se toca.
                            Activo = clave.Length == 0 ? null : new DateTime(2100, 1, 1),
                            ActualizarActivo = clave.Length > 0,
                        },
                        ct);
                }

                // Only a successful write is audited. A missing number is audited as 0.
                if (resultado.Success)
                    await AuditarAsync(alias, $"IA usuarios: alta de {login} ({nombre}, {email}){(copiaNombre is null ? "" : $", copiado de {copiaNombre}")}{(request.EsRoot == true ? ", COMO SUPERVISOR" : "")}.", resultado.Numero ?? 0, ct);

                // The success message lists the catalog names of the groups the user was saved
                // with.
                return new UsuarioGrabarResultDTO
                {
                    Success = resultado.Success,
                    Aplicado = resultado.Success,
                    Accion = "crear",
                    Numero = resultado.Numero,
                    Login = login,
                    Diff = diff,
                    Mensaje = resultado.Success
                        ? $"creado con login {login} ({nombre}, {email}){(copiaNombre is null ? "" : $", copiado de {copiaNombre}")}{(grupos is { Count: > 0 } ? $", en los grupos {string.Join(", ", cats.Grupos.Where(g => grupos.Contains(g.Numero)).Select(g => (g.Nombre ?? "").Trim()))}" : "")}."
                        : resultado.Mensaje,
                };
            }
            finally
            {
                // The release is in finally, so a failed or thrown creation never leaves this
                // operator's lock held.
                candado.Release();
            }
        }

        // ===========================================================
        // EDITAR: una ficha por vez, mandando solo lo que cambia
        // ===========================================================

        await using var dbEdicion = _dbFactory.CreateDbContext(alias);
        // The edit looks the user up by text and by number. Interno null means no internal user
        // matched, which is how store clients are turned away.
        var objetivo = await BuscarPersonaAsync(dbEdicion, request.Quien, request.Numero, false, ct);
        if (objetivo.Interno is null)
            return new UsuarioGrabarResultDTO { Success = false, Accion = "actualizar", Mensaje = "No hay un interno con esa pista. Un cliente de la tienda no se edita acá." };
        // The homonym notice is kept only for the draft text, where it is joined to the change
        // line.
        var homonimos = AvisoDeHomonimos(objetivo);

        // The management service's full record is the baseline that every field falls back to.
        var detalle = await _gestion.ObtenerUsuarioAsync(alias, objetivo.Interno.Numero, ct);
        if (detalle is null)
            return new UsuarioGrabarResultDTO { Success = false, Mensaje = "No se encontró el usuario." };

        // Los grupos en que está ya.
        var gruposActuales = (await _gestion.ConsultarGruposUsuarioAsync(alias, detalle.Numero, ct)).Select(g => g.Numero).ToList();

        // sacado is set when the obvious login is already held by someone else, and that holder is
        // named in the change line.
        var (loginNuevo, sacado) = await LoginDeEdicionAsync(dbEdicion, request.Login, detalle, ct);
        var gruposNoEncontrados = new List<string>();
        // Every blank or missing field in the request falls back to the current record, so the
        // modify call receives a complete record.
        var payload = new UsuarioGuardarDTO
        {
            Numero = detalle.Numero,
            Login = loginNuevo,
        };
        payload.Nombre = string.IsNullOrWhiteSpace(request.Nombre) ? detalle.Nombre : request.Nombre.Trim();
        payload.Email = string.IsNullOrWhiteSpace(request.Email) ? detalle.Email : request.Email.Trim();
        // The key stays null unless one is given, and the change list relies on that to tell
        // whether a new key was requested.
        payload.ClavePlano = string.IsNullOrWhiteSpace(request.ClavePlano) ? null : request.ClavePlano.Trim();
        payload.Deposi = ResolverMaestro(cats.Depositos, request.Deposi, request.DepositoNombre, detalle.Deposi);
        payload.Area = ResolverMaestro(cats.Areas, request.Area, request.AreaNombre, detalle.Area);
        payload.Unineg = ResolverMaestro(cats.UnidadesNegocio, request.Unineg, request.UninegNombre, detalle.Unineg);
        payload.Ptovta = request.Ptovta ?? detalle.Ptovta;
        // With PuedeIngresar false Habili becomes true (blocked), with true it becomes false, and
        // with null it keeps the current value, treating null as false.
        payload.Habili = request.PuedeIngresar.HasValue ? request.PuedeIngresar == false : detalle.Habili == true;
        payload.Esroot = request.EsRoot ?? detalle.Esroot ?? false;
        payload.Path = detalle.Path;
        // Null groups mean no change was asked for. A resolved list replaces the current groups
        // completely.
        payload.Grupos = request.Grupos is null
            ? null
            : ResolverGrupos(cats.Grupos, request.Grupos, gruposNoEncontrados);

        // As in creation, QuitarGruposDelLote runs before the count, so what stays in the list
        // decides whether the edit stops.
        if (!aplicarDirecto) QuitarGruposDelLote(gruposNoEncontrados, sesion, alias);
        if (gruposNoEncontrados.Count > 0)
            return new UsuarioGrabarResultDTO
            {
                Success = false,
                Accion = "actualizar",
                Mensaje = GruposInexistentes(gruposNoEncontrados, cats.Grupos, false),
            };

        // Sacar de grupos: los que no existen frenan el pedido sin tocar nada.
        if (request.QuitarGrupos is { Count: > 0 })
        {
            var quitarNoEncontrados = new List<string>();
            // An empty result is treated as nothing to remove; unknown names have already returned
            // with the removal wording.
            var sacar = ResolverGrupos(cats.Grupos, request.QuitarGrupos, quitarNoEncontrados) ?? new List<short>();
            if (quitarNoEncontrados.Count > 0)
                return new UsuarioGrabarResultDTO
                {
                    Success = false,
                    Accion = "actualizar",
                    Mensaje = GruposInexistentes(quitarNoEncontrados, cats.Grupos, true),
                };

            // Removal applies to the requested groups when given, otherwise to the current ones.
            // For example, current {1,4,6} minus {4} gives {1,6}.
            var quedanIds = (payload.Grupos ?? gruposActuales).Where(n => !sacar.Contains(n)).ToList();
            payload.Grupos = quedanIds;
            // Los nombres de los que quedan.
            request.GruposNombres = cats.Grupos
                .Where(g => quedanIds.Contains(g.Numero))
                .Select(g => (g.Nombre ?? "").Trim())
                .Where(n => n.Length > 0)
                .ToList();
        }

        // cambios drives both the draft text and whether anything is saved; an empty list ends in
        // the nothing-to-edit reply.
        var cambios = new List<string>();
        // The login and email comparisons ignore case, while the name comparison is exact, so a
        // change of case in the name alone counts as a change.
        if (!payload.Login.Equals(detalle.Login, StringComparison.OrdinalIgnoreCase))
            cambios.Add($"login → {payload.Login}{(sacado is null ? "" : $" (el obvio ya lo tiene {sacado})")}");
        if (!payload.Nombre.Equals(detalle.Nombre, StringComparison.Ordinal))
            cambios.Add($"nombre → {payload.Nombre}");
        if (!string.Equals(payload.Email, detalle.Email, StringComparison.OrdinalIgnoreCase))
            cambios.Add($"mail → {payload.Email}");
        if (payload.Deposi != detalle.Deposi) cambios.Add($"depósito → {payload.Deposi}");
        // The current Habili and Esroot treat null as false, matching how the payload was filled.
        if (payload.Habili != (detalle.Habili ?? false))
            cambios.Add(payload.Habili ? "queda bloqueado" : "puede entrar");
        if (payload.Esroot != (detalle.Esroot ?? false))
            cambios.Add(payload.Esroot ? "queda supervisor" : "deja de ser supervisor");

        // A new key always brings the notice that Activo moves to 2100-01-01. The email warning
        // depends on the email that will be saved.
        if (!string.IsNullOrWhiteSpace(payload.ClavePlano))
        {
            cambios.Add(TextoClaveNueva);
            cambios.Add("puede entrar: Activo queda en 01/01/2100, así no dice clave vencida");
            if (string.IsNullOrWhiteSpace(payload.Email) || !EmailValido(payload.Email))
                cambios.Add("sin correo válido el portal igual dice «clave vencida»");
        }

        if (payload.Grupos is not null)
        {
            // Groups are compared after sorting, so the same groups in a different order do not
            // count as a change.
            if (!payload.Grupos.OrderBy(x => x).SequenceEqual(gruposActuales.OrderBy(x => x)))
                cambios.Add($"grupos: {string.Join(", ", request.GruposNombres.Count > 0 ? request.GruposNombres : payload.Grupos.Select(n => n.ToString()).ToList())}");
        }

        // PANTALLAS: «igual que X» copia grupos y pantallas de Seguridad de la plantilla.
        short? copiarDePantallas = null;
        // A template in an edit replaces the groups and, once the save succeeds, syncs Security
        // screens.
        var plantillaEdicion = (request.CopiarDe ?? "").Trim();
        if (plantillaEdicion.Length > 0)
        {
            var p = await BuscarPersonaAsync(dbEdicion, plantillaEdicion, null, false, ct);
            if (p.Interno is null)
                return new UsuarioGrabarResultDTO
                {
                    Success = false,
                    Accion = "actualizar",
                    Mensaje = $"No encontré a quién copiar con «{plantillaEdicion}».",
                };
            copiarDePantallas = p.Interno.Numero;

            var gruposCopia = await _gestion.ConsultarGruposUsuarioAsync(alias, p.Interno.Numero, ct);
            var idsCopia = gruposCopia.Select(x => x.Numero).OrderBy(x => x).ToList();
            // Profile codes of the edited user and of the template are compared as sets, so their
            // order does not matter.
            var propios = await CodigosPerfilAsync(dbEdicion, detalle.Numero, ct);
            var deLaPlantilla = await CodigosPerfilAsync(dbEdicion, p.Interno.Numero, ct);

            // Un supervisor no tiene pantallas propias: igualar a él dejaría al editado sin nada.
            if (p.Interno.Esroot == true && deLaPlantilla.Count == 0 && propios.Count > 0)
                return new UsuarioGrabarResultDTO
                {
                    Success = false,
                    Accion = "actualizar",
                    Numero = detalle.Numero,
                    Login = detalle.Login,
                    Mensaje = $"{Nombrar(p.Interno)} es supervisor: ve todo por el tilde y no tiene pantallas propias. Igualar a {Nombrar(objetivo.Interno)} con él le borraría las {propios.Count} que tiene y lo dejaría sin nada. Decime de qué persona no supervisora copiarlo, o qué pantallas darle.",
                };

            // Both group lists are sorted before the comparison, so an equal set in a different
            // order still counts as the same groups.
            var mismosGrupos = idsCopia.SequenceEqual(gruposActuales.OrderBy(x => x));
            var mismasPantallas = propios.SetEquals(deLaPlantilla);

            // Nothing to do at all (same groups, same screens, no field change) is answered as a
            // success without a draft.
            if (mismosGrupos && mismasPantallas && cambios.Count == 0)
                return new UsuarioGrabarResultDTO
                {
                    Success = true,
                    Accion = "actualizar",
                    Numero = detalle.Numero,
                    Login = detalle.Login,
                    Mensaje = $"{Nombrar(objetivo.Interno)} ya es idéntico a {Nombrar(p.Interno)} (mismos grupos y mismas pantallas de Seguridad). No hay ficha que editar.",
                };

            // The template's groups override any groups requested or removed above.
            payload.Grupos = gruposCopia.Select(g => g.Numero).ToList();
            request.GruposNombres = gruposCopia
                .Select(g => (g.Nombre ?? "").Trim())
                .Where(n => n.Length > 0)
                .ToList();
            request.PantallasEtiquetas = await FotoPantallasUsuarioAsync(dbEdicion, p.Interno.Numero, ct);
            // The copy line is added only when groups or screens differ, though the groups are
            // replaced either way.
            if (!mismosGrupos || !mismasPantallas)
                cambios.Add($"copia de {Nombrar(p.Interno)} (grupos y pantallas de Seguridad)");
        }

        if (cambios.Count == 0)
            return new UsuarioGrabarResultDTO
            {
                Success = true,
                Accion = "actualizar",
                Numero = detalle.Numero,
                Login = detalle.Login,
                Mensaje = $"{Nombrar(objetivo.Interno)} ya tenía eso. No hay ficha que editar.",
            };

        // The edit draft's action joins the user number and every change line with pipes.
        var previaAccion = $"actualizar|{detalle.Numero}|{string.Join("|", cambios)}";

        if (!aplicarDirecto)
        {
            // Edit rows use the user number as their destination, unlike creation rows, which use
            // the email or login.
            GuardarPrevia(
                sesion,
                alias,
                "grabar",
                detalle.Numero.ToString(),
                previaAccion,
                Unir(homonimos, $"{Nombrar(objetivo.Interno)}: {string.Join("; ", cambios)}"),
                request);

            return new UsuarioGrabarResultDTO
            {
                Success = true,
                Accion = "actualizar",
                Numero = detalle.Numero,
                Login = payload.Login,
                Diff = cambios,
                HayBorrador = true,
                Mensaje = _previa.Texto(sesion, alias, 0),
            };
        }

        // This is the only write of the edit itself; the screen sync below depends on it.
        var grabo = await _gestion.ModificarUsuarioAsync(alias, detalle.Numero, payload, ct);
        if (grabo.Success)
            await AuditarAsync(alias, $"IA usuarios: edita a {Nombrar(objetivo.Interno)} — {string.Join("; ", cambios)}", detalle.Numero, ct);

        // The sync runs only after a successful save and with a template; a null template number
        // makes the comparison false. It uses its own context, saves, then invalidates caches.
        if (grabo.Success && copiarDePantallas > 0)
        {
            await using var dbSync = _dbFactory.CreateDbContext(alias);
            await SincronizarPantallasDesdeAsync(dbSync, detalle.Numero, copiarDePantallas.Value, ct);
            await dbSync.SaveChangesAsync(ct);
            await InvalidarCachesAsync(alias);
        }

        // Aplicado follows the modify result. A failed modify returns the service's message
        // instead of the change list.
        return new UsuarioGrabarResultDTO
        {
            Success = grabo.Success,
            Aplicado = grabo.Success,
            Accion = "actualizar",
            Numero = detalle.Numero,
            Login = payload.Login,
            Diff = cambios,
            Mensaje = grabo.Success
                ? $"Listo. {Nombrar(objetivo.Interno)}: {string.Join("; ", cambios)}."
                : grabo.Mensaje,
        };
    }
}
