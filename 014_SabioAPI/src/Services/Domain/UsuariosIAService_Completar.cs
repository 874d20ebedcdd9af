/*
 * Ranks users against a search text, resolves master entries and groups from numbers or names, and
 * manages the user-change draft: viewing it, removing rows, clearing it, publishing it as a
 * proposal and applying it. The draft rows live in the _previa store under a session and alias,
 * and the published card lives in _propuestas under the claims alias, the user and the kind
 * "usuarios". Every change to the rows goes through RepublicarTarjeta so that an already published
 * card keeps the same id and shows the current rows. Applying re-reads the stored proposal, merges
 * edits from the card and then writes the rows in a fixed order of types.
 */
using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.GestionUsuarios;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// True only for non-empty text where some word that Palabras yields starts with tok, compared
    /// ordinally. So a token is a prefix test, not a whole-word test.
    /// </summary>
    private static bool Pega(string tok, string texto)
        => texto.Length > 0
        && Palabras(texto).Any(w => w.StartsWith(tok, StringComparison.Ordinal));

    /// <summary>
    /// Folds each token, drops one-letter tokens and those in TokensVacios, then removes ordinal
    /// duplicates, so a repeated word counts once in ScoreInterno.
    /// </summary>
    private static string[] TokensUtiles(string[] tokens)
        => tokens.Select(Fold)
        .Where(tok => tok.Length > 1 && !TokensVacios.Contains(tok))
        .Distinct(StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Returns a score from 0 to 100. Exact matches are checked first: login 100, email 95, number
    /// 100, name 90, and 85 for a text containing '@' that is part of the email. Only after those
    /// does it score each useful word against identity, groups and deposit.
    /// </summary>
    private static int ScoreInterno(UsuariosModel u, string upper, string[] tokens, IReadOnlyList<string> grupos, string deposito)
    {
        var login = Fold(u.Login);
        var nombre = Fold(u.Nombre);
        var email = Fold(u.Email);
        var buscado = Fold(upper);

        if (login.Length > 0 && login == buscado) return 100;
        if (email.Length > 0 && email == buscado) return 95;
        // Parses the raw upper text, not the folded one. Text outside the short range fails to
        // parse, so it gets no number match.
        if (short.TryParse(upper, out var numero) && u.Numero == numero) return 100;
        if (nombre.Length > 0 && nombre == buscado) return 90;
        if (buscado.Contains('@', StringComparison.Ordinal) && email.Length > 0 && (email == buscado || email.Contains(buscado, StringComparison.Ordinal)))
            return email == buscado ? 95 : 85;

        // Pregunta en lenguaje natural: se puntúa cada palabra contra el usuario, contra
        // sus grupos y contra el depósito.
        var palabras = TokensUtiles(tokens);
        // A query that leaves no useful word scores 0.
        if (palabras.Length == 0) return 0;
        // A null group list is treated as empty, and groups whose folded name is empty are
        // dropped.
        var gruposFold = (grupos ?? Array.Empty<string>()).Select(Fold).Where(g => g.Length > 0).ToList();
        var deposFold = Fold(deposito);

        // A word can count in several of these three totals, so their sum can be larger than the
        // number of words.
        int enIdentidad = palabras.Count(tok => Pega(tok, login) || Pega(tok, nombre) || Pega(tok, email));
        int enGrupos = palabras.Count(tok => gruposFold.Any(g => Pega(tok, g)));
        int enDepos = palabras.Count(tok => Pega(tok, deposFold));

        // When every word hits login, name or email, a lone word scores 88 if the login equals it
        // or starts with it, and otherwise 70. For example, "juan" against login "juanp" gives 88,
        // but the same word found only in the name gives 70. Two or more words score 80.
        if (enIdentidad == palabras.Length)
            return palabras.Length < 2 ? (login == palabras[0] || login.StartsWith(palabras[0], StringComparison.Ordinal) ? 88 : 70) : 80;
        if (enIdentidad > 0 && enIdentidad + enGrupos + enDepos >= palabras.Length)
            // Pesa más el nombre del usuario que un grupo o un depósito: quien pregunta
            // por un usuario nombrado pregunta por ése.
            return 82;
        // Alguna palabra coincide por nombre sin estar todas: se recibe, pero bajo.
        if (enIdentidad > 0 && palabras.Any(tok => login == tok || tok.Length >= 4 && (login.StartsWith(tok, StringComparison.Ordinal) || Pega(tok, nombre))))
            return 75;
        // Needs at least two words. A single word found only in a group or the deposit falls
        // through to the next check.
        if (enIdentidad == 0 && enGrupos + enDepos >= palabras.Length && palabras.Length >= 2)
            // Los grupos y el depósito alcanzan solos.
            return 72;
        // By this point this check can only pass for a single word found in a group or the
        // deposit. Any case where some word hit the identity and all words hit something has
        // already returned 82, and two or more words hitting groups or the deposit have already
        // returned 72.
        if (palabras.All(tok => Pega(tok, login) || Pega(tok, nombre) || Pega(tok, email) || gruposFold.Any(g => Pega(tok, g)) || Pega(tok, deposFold)))
            return 70;
        // No rule matched: the user is not a candidate.
        return 0;
    }

    /// <summary>
    /// Reports how the user was matched. It uses the trimmed login when the login equals upper
    /// ignoring case, then the email, and otherwise falls back to the name from Nombrar.
    /// </summary>
    private static string ComoInterno(UsuariosModel u, string upper, string[] a)
    {
        var login = (u.Login ?? "").Trim();
        if (login.Equals(upper, StringComparison.OrdinalIgnoreCase)) return "login " + login;
        if ((u.Email ?? "").Equals(upper, StringComparison.OrdinalIgnoreCase)) return "mail " + u.Email;
        return "nombre " + Nombrar(u);
    }

    /// <summary>
    /// A positive number is returned as is, even if no item has it. Otherwise the first item whose
    /// name equals the trimmed name ignoring case is taken, then the first whose name contains it.
    /// If neither exists, or the name is blank, the fallback is returned.
    /// </summary>
    private static short ResolverMaestro(IReadOnlyList<UsuarioMaestroItemDTO> items, short? numero, string? nombre, short fallback)
    {
        if (numero is > 0) return numero.Value;
        var n = (nombre ?? "").Trim();
        if (n.Length > 0)
        {
            var item = items.FirstOrDefault(x => x.Nombre.Equals(n, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(x => x.Nombre.Contains(n, StringComparison.OrdinalIgnoreCase));
            if (item is not null) return item.Numero;
        }
        return fallback;
    }
    // sinMatch recibe los pedidos que no coinciden con ningún grupo, para poder avisar
    // de ellos después.
    private static List<short>? ResolverGrupos(IReadOnlyList<GrupoDTO> grupos, List<string>? pedidos, List<string>? sinMatch = null)
    {
        // Null in gives null out. A list whose entries all fail to resolve gives an empty list
        // instead.
        if (pedidos is null) return null;
        var ids = new List<short>();
        foreach (var pedido in pedidos.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            var texto = pedido.Trim();
            // A number is accepted only if some group has it. Otherwise the same text is matched
            // against group names, so "12" can still hit a group named "Caja 12".
            if (short.TryParse(texto, out var numero) && grupos.Any(g => g.Numero == numero)) ids.Add(numero);
            else
            {
                var n = Fold(texto);
                // An exact folded name is preferred over a name that only contains the text. Two
                // requests that resolve to the same group add its number twice.
                var item = grupos.FirstOrDefault(g => Fold(g.Nombre).Trim() == n)
                    ?? grupos.FirstOrDefault(g => Fold(g.Nombre).Contains(n, StringComparison.Ordinal));
                if (item is not null) ids.Add(item.Numero);
                else sinMatch?.Add(texto);
            }
        }
        return ids;
    }

    // Un grupo que todavía no existe pero que otro renglón pendiente del lote va a crear
    // no cuenta como inexistente.
    private void QuitarGruposDelLote(List<string> sinMatch, UsuarioWriteSesion sesion, string alias)
    {
        // Nothing to filter, so the session is not loaded.
        if (sinMatch.Count == 0) return;
        // Collects the folded, trimmed names of pending "grupo" rows. Rows already done, payloads
        // that do not unpack and blank names are skipped.
        var delLote = _previa.Items(sesion, alias)
            .Where(i => !i.Hecho && i.Tipo.Equals("grupo", StringComparison.OrdinalIgnoreCase))
            .Select(i => UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarGrupoRequestDTO>(i.PayloadJson)?.Nombre)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => Fold(n!).Trim())
            .ToHashSet(StringComparer.Ordinal);
        // Changes the caller's list in place, so the caller only reports the groups that remain.
        sinMatch.RemoveAll(g => delLote.Contains(Fold(g).Trim()));
    }

    /// <summary>
    /// Lists at most TopePantallasPorLote group names, skipping blank ones. paraSacar picks the
    /// closing advice for removal instead of assignment.
    /// </summary>
    private static string GruposInexistentes(List<string> sinMatch, IReadOnlyList<GrupoDTO> grupos, bool paraSacar = false)
        => "No existe el grupo " + string.Join(", ", sinMatch.Select(s => "«" + s + "»"))
         + ". Grupos de esta empresa: "
         + string.Join(", ", grupos.Select(g => (g.Nombre ?? "").Trim()).Where(n => n.Length > 0).Take(TopePantallasPorLote))
         + (paraSacar ? ". No se sacó de ningún grupo. Si es uno de esos, repetí con ese nombre; si no, preguntale al humano de cuál con elegir."
                      : ". Preguntale al humano con elegir si va en uno de esos o si hay que crear el grupo (y con qué pantallas). No crees un grupo vacío por tu cuenta.");

    /// <summary>
    /// Only the hint is trimmed. A blank hint is never an exact login.
    /// </summary>
    private static bool EsPistaExactaDeLogin(string? pista, string login)
        => !string.IsNullOrWhiteSpace(pista) && pista.Trim().Equals(login, StringComparison.OrdinalIgnoreCase);

    public string TextoPrevia(UsuarioWriteSesion sesion, string alias, int corteRenglon = 0)
        => _previa.Texto(sesion, alias, corteRenglon);

    /// <summary>
    /// Nothing is removed here, so the list of removed rows is empty.
    /// </summary>
    public UsuarioBorradorDTO VerBorrador(UsuarioWriteSesion sesion, string alias)
        => Estado(sesion, alias, [], "Esto es lo que hay en la tarjeta ahora.");

    public UsuarioBorradorDTO SacarDelBorrador(UsuarioWriteSesion sesion, string alias, IReadOnlyList<string> pistas)
    {
        // Blank hints are dropped and the rest are folded once, so each row is compared with
        // folded Destino and Resumen.
        var buscadas = pistas.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => Fold(x.Trim())).ToList();
        // Returns before loading or saving, so the card is not republished.
        if (buscadas.Count == 0)
            return Estado(sesion, alias, [], "No dijiste qué sacar. El borrador quedó igual.");
        var guardada = _previa.CargarSesion(sesion, alias);
        var sacados = new List<string>();
        // One hint can remove several rows: any row whose destination equals or contains it, or
        // whose summary contains it. Rows already written are removed too.
        guardada.Items.RemoveAll(item =>
        {
            var destino = Fold(item.Destino);
            var resumen = Fold(item.Resumen);
            if (!buscadas.Any(b => destino == b || destino.Contains(b, StringComparison.Ordinal) || resumen.Contains(b, StringComparison.Ordinal)))
                return false;
            sacados.Add(EtiquetaItem(item));
            return true;
        });
        // Saved and republished even when nothing matched, so the published card always reflects
        // the stored rows.
        _previa.GuardarSesion(sesion, alias, guardada);
        RepublicarTarjeta(sesion, alias);
        return Estado(sesion, alias, sacados, sacados.Count == 0
            ? "No encontré ese renglón en la tarjeta. No saqué nada."
            : "Saqué " + sacados.Count + " renglón(es). Nada de esto tocó la base.");
    }

    public UsuarioBorradorDTO LimpiarBorrador(UsuarioWriteSesion sesion, string alias)
    {
        // Labels are taken before Limpiar, because afterwards there are no rows left to name.
        var sacados = _previa.Items(sesion, alias).Select(EtiquetaItem).ToList();
        _previa.Limpiar(sesion, alias);
        RepublicarTarjeta(sesion, alias);
        return Estado(sesion, alias, sacados, sacados.Count == 0
            ? "La tarjeta ya estaba vacía."
            : "Tiré los " + sacados.Count + " renglones. La base no se tocó: el borrador nunca grabó nada.");
    }

    private UsuarioBorradorDTO Estado(UsuarioWriteSesion sesion, string alias, List<string> sacados, string mensaje)
    {
        // Cantidad and Renglones come from the store after the change, not from the removed list.
        var items = _previa.Items(sesion, alias);
        return new UsuarioBorradorDTO
        {
            Success = true, Mensaje = mensaje, Sacados = sacados, Cantidad = items.Count,
            Renglones = items.Select(i => EtiquetaItem(i) + " — " + i.Resumen + (i.Hecho ? " [ya grabado]" : string.IsNullOrWhiteSpace(i.Error) ? "" : " [error: " + i.Error + "]")).ToList()
        };
    }

    // Todo cambio de la tarjeta —agregar o sacar— republica la propuesta con el mismo id;
    // si todavía no se publicó ninguna, no hace nada.
    private void RepublicarTarjeta(UsuarioWriteSesion sesion, string alias)
    {
        var guardada = _previa.CargarSesion(sesion, alias);
        // Falls back to the data alias when no claims alias was recorded with AnotarAlias.
        var aliasClaims = string.IsNullOrWhiteSpace(guardada.AliasClaims) ? alias : guardada.AliasClaims;
        var previaId = guardada.PropuestaId;
        if (string.IsNullOrWhiteSpace(previaId)) return;
        // The card is rebuilt and saved under the stored id, overwriting the earlier version.
        var vista = ArmarVista(sesion, alias, previaId, false);
        vista.Operador = sesion.Usuario;
        vista.AliasDatos = alias;
        _propuestas.Guardar(aliasClaims, sesion.Usuario, "usuarios", vista, previaId);
    }

    // Idempotente: republica el borrador con su mismo id.
    public UsuarioPreviaPropuestaDTO? PublicarDraft(UsuarioWriteSesion sesion, string aliasDatos, string aliasClaims)
    {
        var items = _previa.Items(sesion, aliasDatos);
        // An empty draft is not published and yields null.
        if (items.Count == 0) return null;
        // Records the claims alias so later republishing from SacarDelBorrador or LimpiarBorrador
        // stores under the same key.
        _previa.AnotarAlias(sesion, aliasDatos, aliasClaims);
        var id = _previa.AsegurarPropuestaId(sesion, aliasDatos);
        var vista = ArmarVista(sesion, aliasDatos, id, false);
        vista.Operador = sesion.Usuario;
        vista.AliasDatos = aliasDatos;
        _propuestas.Guardar(aliasClaims, sesion.Usuario, "usuarios", vista, id);
        return vista;
    }

    public UsuarioPreviaPropuestaDTO? ObtenerDraft(string aliasClaims, string usuario, string id)
        => _propuestas.Recuperar<UsuarioPreviaPropuestaDTO>(aliasClaims, usuario, "usuarios", id);

    public UsuarioPreviaPropuestaDTO? UltimoDraft(string aliasClaims, string usuario)
    {
        var id = _propuestas.UltimaId(aliasClaims, usuario, "usuarios");
        // Returns null when there is no last id, without a lookup.
        return string.IsNullOrWhiteSpace(id) ? null : ObtenerDraft(aliasClaims, usuario, id);
    }

    public UsuarioPreviaPropuestaDTO? RetocarDraft(string aliasClaims, string usuario, string id, UsuarioPreviaPropuestaDTO editado)
    {
        var actual = ObtenerDraft(aliasClaims, usuario, id);
        // A missing or already applied proposal is returned unchanged, so edits never reach a
        // written draft.
        if (actual is null || actual.Aplicado) return actual;

        // Rebuilds the session from the stored SessionId so the edits land on the same draft rows.
        var sesion = new UsuarioWriteSesion(actual.SessionId, "portal", usuario);
        var alias = string.IsNullOrWhiteSpace(actual.AliasDatos) ? aliasClaims : actual.AliasDatos;
        MezclarRetoque(sesion, alias, editado);
        // Can return null if the merged draft has no rows left.
        return PublicarDraft(sesion, alias, aliasClaims);
    }

    public async Task<UsuarioAplicarPreviaResultDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, UsuarioPreviaPropuestaDTO? editado, bool exigirTurnoAnterior, CancellationToken ct = default)
    {
        var actual = ObtenerDraft(aliasClaims, usuario, id);
        if (actual is null)
            return new UsuarioAplicarPreviaResultDTO { Success = false, Mensaje = "El borrador ya no está. Pedilo de nuevo en el chat." };
        // Already applied counts as success, and nothing is written again.
        if (actual.Aplicado)
            return new UsuarioAplicarPreviaResultDTO { Success = true, Aplicado = true, Mensaje = "Ese borrador ya se grabó." };

        var alias = string.IsNullOrWhiteSpace(actual.AliasDatos) ? aliasClaims : actual.AliasDatos;
        // A returned error stops everything before any session or write. When a loan is given, its
        // identity stays open until the method returns.
        var (prestamo, error) = await EscrituraCruzada.ParaGrabarAsync(aliasClaims, alias, ct).ConfigureAwait(false);
        if (error is not null)
            return new UsuarioAplicarPreviaResultDTO { Success = false, Mensaje = error };
        using var identidad = prestamo?.Abrir();

        // The channel name depends on exigirTurnoAnterior, and that flag also decides the path
        // taken below.
        var sesion = new UsuarioWriteSesion(
            actual.SessionId,
            exigirTurnoAnterior ? "portal-selrovik" : "portal-grabar", usuario);

        // A non-null text from PonerVigente is a reason not to write, and it is returned as the
        // failure message.
        var leido = PonerVigente(sesion, alias, actual);
        if (leido is not null)
            return new UsuarioAplicarPreviaResultDTO { Success = false, Mensaje = leido };

        // Lo editado en la tarjeta se mezcla con el borrador antes de grabar.
        if (editado is not null)
            MezclarRetoque(sesion, alias, editado);

        // With the flag set, the whole apply is handed to AplicarPreviaAsync and the loop below is
        // skipped.
        if (exigirTurnoAnterior)
            return await AplicarPreviaAsync(alias, sesion, ct);

        var items = _previa.Items(sesion, alias);
        if (items.Count == 0)
            return new UsuarioAplicarPreviaResultDTO { Success = false, Mensaje = "No hay previa. Primero armá los cambios y después pedí grabar." };

        var lineas = new List<string>();
        var ok = true;
        // Group rows are written first, which is what lets QuitarGruposDelLote treat a pending
        // group row as existing. Rows whose type is not in this list are never applied.
        string[] orden = ["grupo", "grabar", "preparar", "otorgar", "deroot", "eliminar"];
        foreach (var tipo in orden)
        foreach (var item in items.Where(i => i.Tipo.Equals(tipo, StringComparison.OrdinalIgnoreCase)))
        {
            // A failing row does not stop the loop. Later rows still run, and only ok turns false.
            var linea = await AplicarItemAsync(alias, sesion, item, ct);
            lineas.Add(linea);
            if (EsLineaError(linea)) ok = false;
        }
        PublicarTrasAplicar(sesion, alias, ok);
        return new UsuarioAplicarPreviaResultDTO
        {
            Success = ok, Aplicado = ok, Lineas = lineas,
            Mensaje = MensajeLote(lineas, ok, HayAltas(items))
        };
    }

    /// <summary>
    /// Keeps the first 40 rows. Shorter lists are left as they are.
    /// </summary>
    private static void Recortar(List<ScriptReferenciaDTO> filas) { if (filas.Count > 40) filas.RemoveRange(40, filas.Count - 40); }
    /// <summary>
    /// A blank database value never matches, even if the script value is blank too. Otherwise both
    /// are trimmed and compared ignoring case.
    /// </summary>
    private static bool EsIgual(string debase, string delscript) => !string.IsNullOrWhiteSpace(debase) && debase.Trim().Equals(delscript.Trim(), StringComparison.OrdinalIgnoreCase);
}
