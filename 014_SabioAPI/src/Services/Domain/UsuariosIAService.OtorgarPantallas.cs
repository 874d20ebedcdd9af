/*
 * Grants or removes screens and permission groups for one internal user, working only against the
 * company database chosen by the alias. Hints from the request are cleaned, and each one is
 * matched first against group names and otherwise resolved as a screen of that company. Extra
 * checks follow: the group-design permission, supervisor rights for reserved capabilities, and a
 * guard against removing your own Seguridad. The result is then compared with the user's current
 * profile. When aplicarDirecto is false, nothing is written and a draft goes into the session;
 * otherwise membership and screens are saved, caches are invalidated and the change is audited.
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
    // Resuelve las pistas contra las pantallas de SOLO esa empresa.
    public async Task<UsuarioOtorgarPantallasResultDTO> OtorgarPantallasAsync(
        string alias, UsuarioOtorgarPantallasRequestDTO request,
        UsuarioWriteSesion sesion, CancellationToken ct, bool aplicarDirecto)
    {
        // The caller needs ABMSEGURI before any database work; without it the permission message
        // is returned as the result.
        string? error = await FaltaPermisoAsync(alias, "ABMSEGURI");
        if (error is not null) return new UsuarioOtorgarPantallasResultDTO { Success = false, Mensaje = error };

        await using var context = _dbFactory.CreateDbContext(alias);
        PersonaHallada hallada = await BuscarPersonaAsync(context, request.Quien, request.Numero, false, ct);
        // Only an internal login can receive screens; a person found only as a store customer ends
        // here with a failure.
        if (hallada.Interno is null)
            return new UsuarioOtorgarPantallasResultDTO
            {
                Success = false,
                Mensaje = "No hay un interno con esa pista. Un cliente de la tienda no recibe pantallas acá.",
            };
        // The homonym warning is computed now and later prepended to the draft text through Unir.
        string? avisoHomonimo = AvisoDeHomonimos(hallada);
        var login = hallada.Interno;

        // Blank hints are dropped, the rest trimmed and deduplicated ignoring case, keeping the
        // first spelling: [" Tesorería", "tesorería ", ""] becomes ["Tesorería"]. If the list ends
        // up empty, a failure is returned that still carries the login.
        var pistas = request.Pistas.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (pistas.Count == 0)
            return new UsuarioOtorgarPantallasResultDTO
            {
                Success = false,
                Numero = login.Numero,
                Login = login.Login,
                Mensaje = "Decí qué pantallas, carpetas o grupos (Tesorería, Logística, consulta de stock).",
            };

        // Comparación en memoria con Fold.
        var grupos = await context.Grupos.AsNoTracking()
            .Select(g => new { g.Numero, g.Nombre }).ToListAsync(ct);

        // Hints become either groups or leftover screen hints; each hint lands in exactly one of
        // the two lists.
        var pantallasDePista = new List<string>();
        var gruposQueTiene = new List<(short Numero, string Nombre)>();
        foreach (string pista in pistas)
        {
            string fold = Fold(pista);
            // An exact folded-name match wins. A substring match is tried only for folded hints of
            // at least 4 characters, so a short hint such as "st" never picks a group by
            // containment.
            var enGrupo = grupos.FirstOrDefault(g => Fold(g.Nombre) == fold)
                          ?? grupos.FirstOrDefault(g => fold.Length >= 4 && Fold(g.Nombre).Contains(fold));
            // A matched group counts only if EtiquetaMenuUtil accepts its name; otherwise the hint
            // is resolved as a screen instead.
            if (enGrupo is not null && EtiquetaMenuUtil(enGrupo.Nombre))
                gruposQueTiene.Add((enGrupo.Numero, (enGrupo.Nombre ?? "").Trim()));
            else
                pantallasDePista.Add(pista);
        }

        // Touching group membership also requires MODIGRUPOS, checked only when at least one group
        // was matched.
        if (gruposQueTiene.Count > 0)
        {
            string? faltaDiseño = await FaltaPermisoAsync(alias, "MODIGRUPOS");
            if (faltaDiseño is not null)
                return new UsuarioOtorgarPantallasResultDTO { Success = false, Mensaje = faltaDiseño };
        }

        (List<UsuarioPantallaFilaDTO> Pantallas, List<string> PistasSinMatch, List<string> Reservadas) resuelto;
        // When every hint became a group, screen resolution is skipped and empty lists stand in
        // for its result.
        if (pantallasDePista.Count == 0)
            resuelto = (new List<UsuarioPantallaFilaDTO>(), new List<string>(), new List<string>());
        else
            resuelto = await ResolverPantallasEmpresaAsync(context, pantallasDePista, ct);

        var resultado = new UsuarioOtorgarPantallasResultDTO
        {
            Success = true,
            Numero = login.Numero,
            Login = login.Login,
            Pantallas = resuelto.Pantallas,
            PistasSinMatch = resuelto.PistasSinMatch,
            Reservadas = resuelto.Reservadas,
        };

        // Fails only when neither screens nor groups resolved; the message echoes every cleaned
        // hint.
        if (resuelto.Pantallas.Count == 0 && gruposQueTiene.Count == 0)
        {
            resultado.Success = false;
            resultado.Mensaje = $"No encontré pantallas ni grupos de esta empresa para: {string.Join("; ", pistas)}.";
            return resultado;
        }

        // Resolved codes that are IA capabilities, except IAUSAR____, need a supervisor; the
        // reason text lists those codes.
        var reservadas = resuelto.Pantallas
            .Select(p => p.Codigo)
            .Where(c => CapacidadesIA.Contains(c) && !c.Equals("IAUSAR____", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (reservadas.Count > 0)
        {
            string? no = await SoloSupervisorAsync(alias, $"Otorgar o quitar {string.Join(", ", reservadas)}");
            if (no is not null) { resultado.Success = false; resultado.Mensaje = no; return resultado; }
        }

        List<short> gruposConSeguridad = new();
        if (gruposQueTiene.Count > 0)
        {
            // Groups that carry ABMSEGURI are loaded only when groups are involved, for the
            // self-removal check below.
            gruposConSeguridad = await context.Pergrupo.AsNoTracking()
                .Where(p => p.Casous == "ABMSEGURI").Select(p => p.Grupo).ToListAsync(ct);
        }

        // Nadie se saca Seguridad a sí mismo salvo un supervisor.
        bool autolock = request.Quitar && login.Numero == OperadorNumero()
            && (resuelto.Pantallas.Any(p => p.Codigo.Equals("ABMSEGURI", StringComparison.OrdinalIgnoreCase))
                || gruposQueTiene.Any(g => gruposConSeguridad.Contains(g.Numero)));
        // The self-lock applies when removing, the target is the current operator, and the removal
        // touches ABMSEGURI directly or through one of those groups; a non-supervisor is refused.
        if (autolock)
        {
            bool esSupervisor = await _sistemaConfig.EsUsuarioSupervisorAsync(alias);
            if (!esSupervisor)
            {
                resultado.Success = false;
                resultado.Mensaje = "No te podés sacar Seguridad a vos mismo: te quedarías sin poder administrar permisos.";
                return resultado;
            }
        }

        // Current screen codes and group numbers decide below what is really added or removed.
        var yaCodes = await CodigosPerfilAsync(context, login.Numero, ct);
        var gruposUsuario = await _gestion.ConsultarGruposUsuarioAsync(alias, login.Numero, ct);
        var idsActuales = gruposUsuario.Select(g => g.Numero).ToHashSet();

        if (request.Quitar)
        {
            // Only screens and groups the user actually has are removed.
            var aSacar = resuelto.Pantallas
                .Where(p => yaCodes.Contains(p.Codigo)).ToList();
            var gruposQueSaca = gruposQueTiene
                .Where(g => idsActuales.Contains(g.Numero))
                .ToList();

            // If nothing matches, Success stays true and the message explains the access, which
            // may come through a group.
            if (aSacar.Count == 0 && gruposQueSaca.Count == 0)
            {
                resultado.Mensaje = await ExplicarAccesoPorGrupo(login, resuelto.Pantallas, gruposUsuario, context, ct);
                return resultado;
            }

            resultado.Pantallas = aSacar;
            // The fingerprint lists codes and group numbers, for example "quitar|12|ABMSEGURI,g3";
            // the draft key ends in ":off" so a removal is kept apart from a grant.
            string huella = $"quitar|{login.Numero}|" + string.Join(",",
                aSacar.Select(p => p.Codigo).Concat(gruposQueSaca.Select(g => $"g{g.Numero}")));
            string textoBorrador = TextoQuitarSeguridad(aSacar, gruposQueSaca, gruposUsuario);

            if (!aplicarDirecto)
            {
                // The labels are stored on the request so that the draft shows what was resolved;
                // on apply the audit reads this same list and writes "(sin detalle)" when it is
                // empty.
                request.PantallasEtiquetas = aSacar.Select(p => p.Label)
                    .Concat(gruposQueSaca.Select(g => $"grupo {g.Nombre}")).ToList();
                GuardarPrevia(sesion, alias, "otorgar", $"{login.Numero}:off", huella,
                    Unir(avisoHomonimo, $"{Nombrar(login)}: {textoBorrador}"), request);
                resultado.HayBorrador = true;
                resultado.Mensaje = _previa.Texto(sesion, alias);
                return resultado;
            }

            // Membership is saved as the full remaining list of groups rather than as a delta; a
            // failure stops before any screen is turned off.
            if (gruposQueSaca.Count > 0)
            {
                var quedan = gruposUsuario.Where(g => !gruposQueSaca.Any(x => x.Numero == g.Numero))
                    .Select(g => g.Numero).ToList();
                string? falta = await GrabarMembresiaAsync(alias, login.Numero, quedan, ct);
                if (falta is not null) { resultado.Success = false; resultado.Mensaje = falta; return resultado; }
            }

            // Screens are turned off after membership, then a single save, cache invalidation and
            // audit follow.
            await ApagarPantallasAsync(context, login.Numero, aSacar.Select(p => p.Codigo).ToList(), ct);
            await context.SaveChangesAsync(ct);
            await InvalidarCachesAsync(alias);
            await AuditarAsync(alias,
                $"IA usuarios: saca de Seguridad a {Nombrar(login)} — " +
                $"{string.Join("; ", request.PantallasEtiquetas.DefaultIfEmpty("(sin detalle)"))}",
                login.Numero, ct);
            resultado.Aplicado = true;
            resultado.Mensaje = $"Listo. {Nombrar(login)}: {textoBorrador}. Lo ve al recargar el portal.";
            return resultado;
        }

        // For a grant, only groups not yet held and screens not yet in the profile count as new.
        var gruposDePistas = gruposQueTiene
            .Where(g => !idsActuales.Contains(g.Numero))
            .ToList();
        var aDar = resuelto.Pantallas.Where(p => !yaCodes.Contains(p.Codigo)).ToList();

        // Everything was already present, so this returns success without a draft or any write.
        if (aDar.Count == 0 && gruposDePistas.Count == 0 && gruposQueTiene.Count + resuelto.Pantallas.Count > 0)
        {
            resultado.Mensaje = $"{Nombrar(login)} ya tenía eso en Seguridad. No hay ficha.";
            return resultado;
        }

        // More new screens than TopePantallasPorLote needs ConfirmarMasivo. The message shows the
        // eight largest folders by count and asks the agent to confirm with the human first.
        if (aDar.Count > TopePantallasPorLote && !request.ConfirmarMasivo)
        {
            var reparto = aDar.GroupBy(x => string.IsNullOrWhiteSpace(x.Carpeta) ? "(sin carpeta)" : x.Carpeta)
                .OrderByDescending(g => g.Count()).Take(8)
                .Select(g => $"{g.Key}: {g.Count()}");
            resultado.Success = false;
            resultado.Mensaje =
                $"Eso abre {aDar.Count} pantallas nuevas a {Nombrar(login)}, que es un módulo entero " +
                $"y no un permiso puntual. Reparto:\n{string.Join("\n", reparto.Select(x => $"- {x}"))}\n" +
                "Para vos, no lo copies: decile al humano el número y preguntá con elegir si va. " +
                "Si dice que sí, repetí la misma llamada con la confirmación masiva. " +
                "Si quería algo más chico, pedile la pantalla por nombre.";
            return resultado;
        }

        // This fingerprint covers every resolved screen and group, including ones already held,
        // not only the new ones.
        string textoHuella = $"otorgar|{login.Numero}|" + string.Join(",",
            resuelto.Pantallas.Select(p => p.Codigo)
                .Concat(gruposQueTiene.Select(g => $"g{g.Numero}")));

        if (!aplicarDirecto)
        {
            // La ficha muestra lo resuelto, no las pistas crudas.
            request.PantallasEtiquetas = resuelto.Pantallas.Select(p => p.Label)
                .Concat(gruposQueTiene.Select(g => $"grupo {g.Nombre}")).ToList();
            GuardarPrevia(sesion, alias, "otorgar", $"{login.Numero}",
                textoHuella,
                Unir(avisoHomonimo, $"{Nombrar(login)}: {TextoOtorgarSeguridad(resuelto.Pantallas, gruposQueTiene)}" +
                    (resuelto.PistasSinMatch.Count > 0 ? $" (no encontré: {string.Join("; ", resuelto.PistasSinMatch)})" : "")),
                request);
            resultado.HayBorrador = true;
            resultado.Mensaje = _previa.Texto(sesion, alias);
            return resultado;
        }

        // The requested groups are joined to the current ones and deduplicated, then saved as the
        // whole membership.
        if (gruposDePistas.Count > 0)
        {
            // Los grupos pedidos se suman a los que ya tiene.
            var nuevos = gruposUsuario.Select(g => g.Numero)
                .Concat(gruposDePistas.Select(g => g.Numero))
                .Distinct().ToList();
            string? falta = await GrabarMembresiaAsync(alias, login.Numero, nuevos, ct);
            if (falta is not null) { resultado.Success = false; resultado.Mensaje = falta; return resultado; }
        }

        // Each granted capability code gets its API use case ensured; the description comes from
        // the capability catalog, or the code itself when the catalog has no match.
        foreach (string cod in resuelto.Pantallas.Select(p => p.Codigo).Where(CapacidadesIA.Contains))
        {
            var capacidad = RalbeTiaCapabilityCodes.Capacidades
                .Select(RalbeTiaCapabilityCodes.Resolver)
                .FirstOrDefault(c => c is not null && string.Equals(c.Codigo, cod, StringComparison.OrdinalIgnoreCase));
            await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(alias, cod, capacidad?.Descripcion ?? cod);
        }

        // The pack receives all resolved codes, including those already held.
        await MaterializarPackAsync(context, login.Numero, resuelto.Pantallas.Select(p => p.Codigo).ToList(), ct);

        // One save follows membership and materialization; then caches are invalidated and the
        // grant is audited with the request labels.
        await context.SaveChangesAsync(ct);
        await InvalidarCachesAsync(alias);
        await AuditarAsync(alias,
            $"IA usuarios: abre en Seguridad a {Nombrar(login)} — " +
            $"{string.Join("; ", request.PantallasEtiquetas.DefaultIfEmpty("(sin detalle)"))}",
            login.Numero, ct);

        resultado.Aplicado = true;
        resultado.Mensaje = $"Listo. {Nombrar(login)}: {TextoOtorgarSeguridad(resuelto.Pantallas, gruposQueTiene)}. Lo ve al recargar el portal.";
        return resultado;
    }
}
