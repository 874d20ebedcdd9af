using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
  // ------------------------------------------------------------ grupos de pantallas

  /// <summary>
  /// Administración completa del grupo: pantallas Y usuarios de una vez.
  ///
  /// - Pantallas: `Modo` contra las pantallas pedidas (o todas las de la empresa, o
  ///   las de otro grupo con `CopiarDe`).
  /// - Usuarios: `Quien` / `Quienes` van al grupo; con `SoloEsteGrupo` a cada uno se
  ///   le acomoda el grupo como único.
  ///
  /// Sin `aplicarDirecto` el pedido queda como borrador para confirmar; con él se
  /// graba la forma del grupo y se ajusta a cada persona.
  /// </summary>
  public async Task<UsuarioGrabarGrupoResultDTO> GrabarGrupoAsync(
    string alias, UsuarioGrabarGrupoRequestDTO request, UsuarioWriteSesion sesion,
    CancellationToken ct = default, bool aplicarDirecto = false)
  {
    // tocar los miembros del grupo pide además el permiso de grupos
    var tocaMiembros = !string.IsNullOrWhiteSpace(request.Quien) || request.Quienes.Count > 0;
    // ABMSEGURI is always required; MODIGRUPOS is only checked when members are touched, and the
    // first missing permission message is returned.
    var falta = await FaltaPermisoAsync(alias, ["ABMSEGURI"])
      ?? (tocaMiembros ? await FaltaPermisoAsync(alias, ["MODIGRUPOS"]) : null);
    if (falta is not null) return new UsuarioGrabarGrupoResultDTO { Success = false, Mensaje = falta };

    // The name is trimmed and cut to 40 characters before any comparison, so lookups and the saved
    // name use the same truncated value.
    var nombre = Left((request.Nombre ?? "").Trim(), 40);
    if (nombre.Length == 0)
      return new UsuarioGrabarGrupoResultDTO { Success = false, Mensaje = "Falta el nombre del grupo." };

    await using var db = _dbFactory.CreateDbContext(alias);

    var grupos = await db.Grupos.AsNoTracking().ToListAsync(ct);

    // Una tilde de más no es otro grupo
    var nombreNuevoNorm = Fold(nombre);

    // An exact match or a match after Fold counts as the same group, so a name that differs only
    // by an accent reuses the existing row instead of creating a duplicate.
    var existente = grupos.FirstOrDefault(g => g.Nombre == nombre
        || Fold(g.Nombre) == nombreNuevoNorm); // sin tilde = el mismo grupo

    // Si no hay uno igual, se busca uno que lo contenga; si es uno solo, es ése.
    string? parecidoPor = null;
    // The containment search only runs for names of at least four folded characters, so a short
    // name never silently captures an unrelated group.
    if (existente is null && nombreNuevoNorm.Length >= 4)
    {
      var parecidos = grupos
        .Where(g => Fold(g.Nombre).Contains(nombreNuevoNorm))
        .ToList();
      // More than one partial match is refused instead of guessed; exactly one is taken as the
      // group, and parecidoPor records that so the footer can say the group was matched by name.
      if (parecidos.Count > 1)
        return new UsuarioGrabarGrupoResultDTO
        {
          Success = false,
          Nombre = nombre,
          Mensaje = $"Hay varios grupos con «{nombre}» en el nombre: {string.Join(", ", parecidos.Select(g => (g.Nombre ?? "").Trim()))}. Pasá el nombre exacto del que querés tocar, o uno distinto para crear un grupo nuevo.",
        };
      existente = parecidos.FirstOrDefault();
      if (existente is not null) parecidoPor = nombre;
    }

    var modo = ModoPack(request.Modo, request.Todas);
    // Removing screens from a group that does not exist has nothing to act on, so it is rejected
    // before any screens are resolved.
    if (modo == "quitar" && existente is null)
      return new UsuarioGrabarGrupoResultDTO { Success = false, Nombre = nombre, Mensaje = $"No hay un grupo «{nombre}»: no hay pantallas que sacarle." };

    // Una pista vacía no es pista.
    var pistas = request.Pistas
      .Where(s => !string.IsNullOrWhiteSpace(s))
      .Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    (List<UsuarioPantallaFilaDTO> pantallas, List<string> noEncontradas, List<string> descartadas) resuelto;
    if (request.Todas)
      resuelto = await ObtenerCatalogosProfundizadosAsync(db, ct);
    else if (pistas.Count == 0)
      resuelto = ([], [], []);
    else
      resuelto = await ResolverPantallasEmpresaAsync(db, pistas, ct);

    // el grupo que sirve de molde, más lo que el pedido le sume
    if (!request.Todas && !string.IsNullOrWhiteSpace(request.CopiarDe))
    {
      var (pack, mensaje) = await ListarPantallasDeGrupoAsync(request.CopiarDe, grupos, db, ct);
      if (pack is null)
        return new UsuarioGrabarGrupoResultDTO { Success = false, Nombre = nombre, Mensaje = mensaje };
      // CopiarDe is ignored when Todas is set. The source group's screens are appended only where
      // their code is not already in the request, comparing case-insensitively.
      resuelto.pantallas.AddRange(pack.Where(p => !resuelto.pantallas.Any(r =>
        string.Equals(r.Codigo, p.Codigo, StringComparison.OrdinalIgnoreCase))));
    }

    // las capacidades de IA solo las otorga el supervisor
    var capacidades = resuelto.pantallas.Select(p => p.Codigo)
      .Where(c => CapacidadesIA.Contains(c) && !c.Equals("IAUSAR____", StringComparison.OrdinalIgnoreCase))
      .ToList();
    if (capacidades.Count > 0)
    {
      var soloSupervisor = await SoloSupervisorAsync(alias, "Otorgar " + string.Join(", ", capacidades));
      if (soloSupervisor != null)
        return new UsuarioGrabarGrupoResultDTO { Success = false, Nombre = nombre, Mensaje = soloSupervisor };
    }

    // Hints were given but none resolved to a screen, so the request fails instead of saving an
    // empty change. Missing hints are listed when known, otherwise all hints.
    if (!request.Todas && pistas.Count > 0 && resuelto.pantallas.Count == 0)
      return new UsuarioGrabarGrupoResultDTO
      {
        Success = false,
        Nombre = nombre,
        Mensaje = $"No encontré pantallas de esta empresa para: {string.Join("; ", resuelto.noEncontradas.Count > 0 ? resuelto.noEncontradas : pistas)}.",
      };

    // las personas del pedido
    var quienes = new List<string>();
    if (!string.IsNullOrWhiteSpace(request.Quien)) quienes.Add(request.Quien.Trim());
    foreach (var q in request.Quienes.Where(s => !string.IsNullOrWhiteSpace(s)))
      quienes.Add(q.Trim());

    var personas = new List<UsuariosModel>();
    var noEncontradas = new List<string>();
    foreach (var quien in quienes.Distinct(StringComparer.OrdinalIgnoreCase))
    {
      var hallado = await BuscarPersonaAsync(db, quien, null, false, ct);
      if (hallado.Interno is not null)
      {
        // Different hints that point to the same person are added only once, keyed by Numero.
        if (personas.All(u => u.Numero != hallado.Interno.Numero))
          personas.Add(hallado.Interno);
      }
      else
      {
        noEncontradas.Add(quien + (hallado.Internos.Count > 1
          ? $" (hay varios: {string.Join(", ", hallado.Internos.Select(Nombrar))})"
          : " (no hay un interno)"));
      }
    }

    // Unresolved names that match a pending, unapplied user creation in this session's draft get a
    // note explaining why they were not found.
    var enAlta = PersonasEnAltaDelBorrador(sesion, alias, noEncontradas);
    if (enAlta.Count > 0)
      noEncontradas = noEncontradas.Select(s =>
        enAlta.Any(n => s.StartsWith(n, StringComparison.OrdinalIgnoreCase))
          ? $"{s}, está en un alta que todavía no se aplicó"
          : s).ToList();

    // A request that names people but resolves none of them fails, instead of saving the group
    // without its intended members.
    if (quienes.Count > 0 && personas.Count == 0)
      return new UsuarioGrabarGrupoResultDTO
      {
        Success = false,
        Nombre = nombre,
        SinPersona = noEncontradas,
        Mensaje = "No resolví a nadie para el grupo. " + string.Join("; ", noEncontradas),
      };

    var codigos = resuelto.pantallas.Select(p => p.Codigo).ToList();

    var packActual = existente is null ? new List<string>()
      : await PackActualAsync(db, existente.Numero, ct);

    var packFinal = PackFinal(packActual, codigos, modo);
    // Los dos sentidos se calculan una vez: el que entra y el que sale son el
    // balance que se le muestra al funcionario, y la traducción se paga de una.
    var agregan = packFinal.Where(c => !packActual.Contains(c,
      StringComparer.OrdinalIgnoreCase)).ToList();
    var quitan = packActual.Where(c => !packFinal.Contains(c,
      StringComparer.OrdinalIgnoreCase)).ToList();
    var traducidos = await EtiquetasAsync(db, agregan.Concat(quitan), ct);
    var agreganEtiquetas = agregan.Select(c => traducidos.GetValueOrDefault(c, c)).ToList();
    var quitanEtiquetas = quitan.Select(c => traducidos.GetValueOrDefault(c, c)).ToList();

    // An existing group with no screen change and no people is reported as a no-op, but only when
    // screens were actually requested.
    if (existente is not null && agregan.Count == 0 && quitan.Count == 0 && personas.Count == 0
        && (pistas.Count > 0 || request.Todas || request.CopiarDe != null))
      return new UsuarioGrabarGrupoResultDTO
      {
        Success = false,
        Nombre = existente.Nombre,
        Mensaje = modo == "quitar"
          ? $"El grupo «{(existente.Nombre ?? "").Trim()}» no tiene ninguna de esas pantallas: no cambia nada."
          : $"El grupo «{(existente.Nombre ?? "").Trim()}» ya tiene todas esas pantallas: no cambia nada.",
      };

    var resultado = new UsuarioGrabarGrupoResultDTO
    {
      Success = true,
      Nombre = existente?.Nombre ?? nombre,
      Numero = existente?.Numero,
      EsAlta = existente is null,
      Pantallas = request.Todas ? new() : resuelto.pantallas,
      Miembros = personas.Select(Nombrar).ToList(),
      SinPersona = noEncontradas,
      Agrega = agreganEtiquetas,
      Quita = quitanEtiquetas,
    };

    // The request is updated with the effective mode and the labels so that a saved draft carries
    // the same data shown in the preview.
    request.Modo = modo;
    request.PantallasEtiquetas = request.Todas
        ? new List<string> { $"Todas las pantallas de esta empresa ({resuelto.pantallas.Count}), salvo las de supervisor" }
        : agreganEtiquetas;
    request.QuitaEtiquetas = quitanEtiquetas;
    request.Balance = existente != null && (agregan.Count > 0 || quitan.Count > 0)
      ? $"Tenía {packActual.Count} pantallas y le quedan {packFinal.Count}."
      : null;

    var solo = request.SoloEsteGrupo;

    // el pie que cuenta qué va a pasar
    var pie = new List<string>
    {
      existente is null
        ? $"alta del grupo {nombre}"
        : $"grupo {(existente.Nombre ?? nombre).Trim()} (ya existía{(parecidoPor is null ? ")" : $"; lo tomé por «{parecidoPor}»: si querías uno nuevo, usá otro nombre)")}",
    };
    if (request.Todas)
      pie.Add($"todas las pantallas de esta empresa ({resuelto.pantallas.Count})");
    else if (existente is null && agregan.Count > 0)
      pie.Add($"{agregan.Count} pantallas");
    if (existente != null && agregan.Count > 0 && !request.Todas)
      pie.Add($"suma {agregan.Count} a las {packActual.Count} que tiene: {Lista(agreganEtiquetas)}");
    if (existente != null && quitan.Count > 0)
      pie.Add($"le saca {quitan.Count}: {Lista(quitanEtiquetas)}");
    if (modo == "quitar")
    {
      var noEstaban = codigos.Where(c => !packActual.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
      if (noEstaban.Count > 0)
        pie.Add($"no las tenía: {Lista(resuelto.pantallas.Where(p => noEstaban.Contains(p.Codigo, StringComparer.OrdinalIgnoreCase)).Select(p => p.Label).ToList())}");
    }
    if (resuelto.noEncontradas.Count > 0)
      pie.Add($"no encontré pantallas para: {string.Join("; ", resuelto.noEncontradas)}");
    if (personas.Count > 0)
      pie.Add((solo ? "solo en este grupo: " : "suma al grupo: ") + string.Join(", ", resultado.Miembros));
    // With SoloEsteGrupo, the footer notes that supervisor rights are removed, since a supervisor
    // would otherwise still see every screen.
    if (solo && personas.Any(u => u.Esroot == true))
      pie.Add("les saca el supervisor (si no, siguen viendo todo)");
    if (noEncontradas.Count > 0)
      pie.Add($"no resolví: {string.Join("; ", noEncontradas)}");

    // la clave que identifica al pedido
    var fuente = $"grupo|{nombre}|{(solo ? "solo" : "suma")}|{modo}|" +
      string.Join(",", resuelto.pantallas.Select(p => p.Codigo).OrderBy(c => c, StringComparer.OrdinalIgnoreCase)) +
      $"|{string.Join(",", personas.Select(u => u.Numero).OrderBy(n => n))}";

    if (!aplicarDirecto)
    {
      request.Nombre = nombre;
      // The draft is keyed by the folded name, so an accent variant of the name replaces the same
      // draft instead of adding another.
      GuardarPrevia(sesion, alias, "grupo", "g:" + nombreNuevoNorm, fuente, string.Join("; ", pie), request);
      resultado.HayBorrador = true;
      resultado.Mensaje = _previa.Texto(sesion, alias, 0);
      return resultado;
    }

    // aplicar: grabar el grupo y acomodar a cada persona
    GruposModel g;
    if (existente is not null)
    {
      g = existente;
    }
    else
    {
      var (creado, errorAlta) = await AsegurarGrupoAsync(db, nombre, ct);
      if (creado is null)
        return new UsuarioGrabarGrupoResultDTO { Success = false, Mensaje = errorAlta ?? "No pude crear el grupo." };
      g = creado;
    }

    var numGrupo = g.Numero;
    // la forma que va a quedar, calculada contra lo que hay AHORA (`existente` es
    // null recién en el alta) y escrita para todos a la vez.
    var packAlGrabar = existente is null ? new List<string>() : await PackActualAsync(db, numGrupo, ct);
    var finalAlGrabar = PackFinal(packAlGrabar, codigos, modo);
    // The pack table is rewritten only when the final set differs from the current one, compared
    // case-insensitively in both size and members; an unchanged pack causes no write.
    if (finalAlGrabar.Count != packAlGrabar.Count
        || finalAlGrabar.Any(c => !packAlGrabar.Contains(c, StringComparer.OrdinalIgnoreCase)))
    {
      await ReemplazarPergrupoAsync(db, numGrupo, finalAlGrabar, ct);
      await db.SaveChangesAsync(ct);
    }

    foreach (var u in personas)
    {
      // The three flags all follow SoloEsteGrupo. The first person that fails stops the loop, so
      // earlier people stay adjusted and caches are not invalidated.
      var ayg = await AjustarPersonaAlGrupoAsync(
        alias, u.Numero, numGrupo, solo, solo, solo, ct);
      if (ayg != null)
      {
        resultado.Success = false;
        resultado.Mensaje = ayg;
        return resultado;
      }
    }

    // Caches are invalidated only after every person has been adjusted; users must log out again
    // to see the change.
    await InvalidarCachesAsync(alias);
    resultado.Aplicado = true;
    resultado.Numero = numGrupo;
    resultado.Nombre = nombre;
    resultado.Mensaje = $"Listo. {string.Join("; ", pie)}. Que cierren sesión.";
    return resultado;
  }

  /// <summary>
  /// El rótulo de cada código de pantalla: el del menú o, si no tiene, su descripción.
  /// </summary>
  private static async Task<Dictionary<string, string>> EtiquetasAsync(
    SabioDbContext.SabioDbContext db, IEnumerable<string> codigos, CancellationToken ct)
  {
    var lista = codigos.ToList();
    var filas = await db.Usecase.AsNoTracking()
      .Where(u => lista.Contains(u.Codigo.Trim()))
      .Select(u => new { u.Codigo, u.Label, u.Descri })
      .ToListAsync(ct);
    return filas.GroupBy(f => f.Codigo.Trim(), StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g => g.Key, g => EtiquetaODescripcion(g.First().Label, g.First().Descri), StringComparer.OrdinalIgnoreCase);
  }
}
