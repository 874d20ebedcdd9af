/*
 * Helpers for a partial service that restores user-account drafts, looks up and labels users, and
 * words the results of applying a batch. RetomarDraft loads a saved proposal, and PonerVigente
 * installs the rows that ReconstruirItems rebuilds as the session's current draft in the _previa
 * store. PonerVigente refuses when the store holds another draft with rows not yet done. Identity
 * helpers read the Usuarios, Usuxgru and Grupos sets to build labels, group lists, same-mail
 * expansions and diagnostic texts. Batch helpers count the per-row result lines into a closing
 * message and choose whether the applied state or the remaining draft is published.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SabioAPI.RalbeTia;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed; e.g. (null, "  ana ",
    /// "bob") gives "ana". When all are blank it returns "", which callers test with Length == 0.
    /// </summary>
    private static string PrimeroNoVacio(params string?[] valores)
    {
        foreach (var v in valores)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return "";
    }

    /// <summary>
    /// Three-way merge for optional text: null means "not sent" and keeps the previous value, blank
    /// means "clear" and yields null, and anything else is trimmed. E.g. ("", "x") gives null while
    /// (null, "x") gives "x".
    /// </summary>
    private static string? CoalesceTexto(string? nuevo, string? anterior)
    {
        if (nuevo is null) return anterior;
        return !string.IsNullOrWhiteSpace(nuevo) ? nuevo.Trim() : null;
    }

    /// <summary>
    /// Unlike CoalesceTexto, a blank new value cannot clear the field: null or whitespace keeps the
    /// previous value, so the result is empty only if anterior already was.
    /// </summary>
    private static string CoalesceClave(string? nuevo, string anterior)
    {
        return !string.IsNullOrWhiteSpace(nuevo) ? nuevo.Trim() : anterior;
    }

    // Abre aparte para la persona un borrador que se le había ido del canvas.
    public string? RetomarDraft(string aliasClaims, string usuario, string id)
    {
        // The return value is a message for the person, and null means there is nothing to report,
        // including when no draft is found or it was already applied.
        UsuarioPreviaPropuestaDTO? guardada = ObtenerDraft(aliasClaims, usuario, id);
        if (guardada is null || guardada.Aplicado) return null;

        // The data alias stored with the draft wins; the claims alias is only a fallback for
        // drafts saved without one.
        string aliasDatos = string.IsNullOrWhiteSpace(guardada.AliasDatos) ? aliasClaims : guardada.AliasDatos;
        // The session is built from the draft's stored SessionId, so the draft goes back into the
        // store slot it was saved under.
        var vigente = new UsuarioWriteSesion(guardada.SessionId, "retomar", usuario);
        return PonerVigente(vigente, aliasDatos, guardada);
    }

    /// <summary>
    /// Returns null on success or when nothing changes, or a message when it is blocked. The
    /// "already current" test runs first, so restoring the same draft twice does nothing even if
    /// its rows are pending. Only after that can pending rows from a different proposal block the
    /// overwrite.
    /// </summary>
    private string? PonerVigente(UsuarioWriteSesion sesion, string alias, UsuarioPreviaPropuestaDTO guardada)
    {
        UsuariosIAPreviaStore.Sesion actual = _previa.CargarSesion(sesion, alias);
        // Ya vigente: no reconstruir.
        if (actual.Items.Count > 0 && string.Equals(actual.PropuestaId, guardada.Id, StringComparison.Ordinal))
            return null;
        // Any row with Hecho false here belongs to another proposal and would be lost when Items
        // is replaced, so the restore is refused.
        if (actual.Items.Any(i => !i.Hecho))
            return "Hay otro borrador de usuarios con cambios sin grabar, armado en otro chat. Grabalo o sacale los renglones antes de retomar este.";

        List<UsuariosIAPreviaStore.Item> items = ReconstruirItems(guardada);
        // When no row yields a payload, the session is left as it was instead of being emptied.
        if (items.Count == 0) return null;

        // All four fields are set before GuardarSesion stores the session. Aplicado is reset so
        // the restored draft counts as pending again.
        actual.Items = items;
        actual.PropuestaId = guardada.Id;
        actual.AliasDatos = alias;
        actual.Aplicado = false;
        _previa.GuardarSesion(sesion, alias, actual);
        return null;
    }

    private static List<UsuariosIAPreviaStore.Item> ReconstruirItems(UsuarioPreviaPropuestaDTO dto)
    {
        // A null dto gives an empty list, which PonerVigente treats as nothing to restore.
        if (dto is null) return new List<UsuariosIAPreviaStore.Item>();

        List<UsuariosIAPreviaStore.Item> devolver = [];
        foreach (UsuarioPreviaItemVistaDTO v in dto.Items)
        {
            // Lo que se mostró y se confirmó manda. La reconstrucción queda
            // para borradores anteriores a que se guardara el payload.
            string payload = v.PayloadJson;
            if (string.IsNullOrWhiteSpace(payload)) payload = ReconstruirPayload(v);
            // Rows whose Tipo ReconstruirPayload does not map come back as "" and are dropped
            // without notice.
            if (string.IsNullOrWhiteSpace(payload)) continue;

            // Huella is built from Destino alone, so two rows with the same Destino get the same
            // Huella.
            devolver.Add(new UsuariosIAPreviaStore.Item
            {
                Tipo = v.Tipo,
                Destino = v.Destino,
                Huella = "tarjeta|" + v.Destino,
                Resumen = v.Resumen,
                PayloadJson = payload
            });
        }

        return devolver;
    }

    /// <summary>
    /// Only "grabar", "preparar" and "eliminar" are mapped, matched case-sensitively; any other
    /// Tipo yields "".
    /// </summary>
    private static string ReconstruirPayload(UsuarioPreviaItemVistaDTO v)
    {
        switch (v.Tipo)
        {
            case "grabar":
            {
                // Crear is true only when Accion is exactly "alta". An empty group list is sent as
                // null rather than as an empty list.
                var d = new UsuarioGrabarRequestDTO
                {
                    Crear = v.Accion == "alta",
                    Login = v.Login,
                    Nombre = v.Nombre,
                    Email = v.Email,
                    ClavePlano = v.ClavePlano,
                    Deposi = v.Deposi,
                    DepositoNombre = v.DepositoNombre,
                    CopiarDe = v.CopiarDe,
                    PuedeIngresar = v.PuedeIngresar,
                    EsRoot = v.EsRoot,
                    Grupos = v.Grupos.Count > 0 ? v.Grupos : null
                };
                return UsuariosIAPreviaStore.Empaquetar(d);
            }
            case "preparar":
            {
                // The nullable PuedeIngresar counts only when it is true, so null and false both
                // give HabiliLibre false.
                var d = new UsuarioPrepararWebRequestDTO
                {
                    Login = v.Login,
                    Email = v.Email,
                    ClavePlano = v.ClavePlano,
                    Deposi = v.Deposi,
                    HabiliLibre = v.PuedeIngresar == true
                };
                return UsuariosIAPreviaStore.Empaquetar(d);
            }
            case "eliminar":
            {
                // The target is taken from Titulo. Deshabilitar is set either by the item's flag
                // or by Accion "deshabilitar".
                var d = new UsuarioEliminarRequestDTO
                {
                    Quien = v.Titulo,
                    Deshabilitar = v.Deshabilitar || v.Accion == "deshabilitar"
                };
                return UsuariosIAPreviaStore.Empaquetar(d);
            }
            default:
                return "";
        }
    }

    /// <summary>
    /// Profile codes are mapped to their labels, and a code without a label stands for itself.
    /// Blank titles are removed, the rest are trimmed, and duplicates are dropped ignoring case,
    /// keeping the first spelling.
    /// </summary>
    private static async Task<List<string>> FotoPantallasUsuarioAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
    {
        // Las pantallas del usuario son sus PERUSUARIOS habilitados, nombradas por su rótulo.
        HashSet<string> codigos = await CodigosPerfilAsync(db, numero, ct);
        Dictionary<string, string> etiquetas = await EtiquetasAsync(db, codigos, ct);
        List<string> titulos = codigos.Select(c => etiquetas.GetValueOrDefault(c, c)).ToList();

        return titulos
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string? ArmarResumenIdentidad(string nombre, string login, string email, string? anterior)
    {
        string tit = PrimeroNoVacio(nombre, login);
        if (tit.Length == 0) return anterior;
        string mail = string.IsNullOrWhiteSpace(email) ? "" : " · " + email.Trim();
        return tit + mail;
    }

    /// <summary>
    /// Gives the login alone when the name is empty or equals it ignoring case, and the name alone
    /// when the login is empty. Otherwise it gives "login (name)", e.g. "apaz (Ana Paz)". When both
    /// are empty the result is "".
    /// </summary>
    private static string Nombrar(SabioDbContext.UsuariosModel u)
    {
        string login = (u.Login ?? "").Trim();
        string nombre = (u.Nombre ?? "").Trim();
        if (login.Length == 0) return nombre;
        if (nombre.Length == 0 || nombre.Equals(login, StringComparison.OrdinalIgnoreCase)) return login;
        return login + " (" + nombre + ")";
    }

    /// <summary>
    /// Como records how the caller found the user; it is passed through unchanged.
    /// </summary>
    private static UsuarioIdentidadHalladaDTO IdentidadDeInterno(SabioDbContext.UsuariosModel u, string como) => new()
    {
        Tipo = "interno",
        Etiqueta = Nombrar(u),
        Como = como,
        NumeroInterno = u.Numero,
        LoginInterno = u.Login,
        Mail = u.Email
    };

    /// <summary>
    /// For external identities the type doubles as Como, and Permiso is stored in NumeroInterno.
    /// </summary>
    private static UsuarioIdentidadHalladaDTO IdentidadDeExterno(IdentidadExterna e) => new()
    {
        Tipo = e.Tipo,
        Etiqueta = e.Etiqueta,
        Como = e.Tipo,
        NumeroInterno = e.Permiso,
        LoginInterno = e.LoginInterno,
        Mail = e.Mail
    };

    private static async Task<Dictionary<short, List<string>>> GruposPorUsuarioAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // All memberships come back in one query: Usuxgru.Grupo joined to Grupos.Numero, with null
        // or empty names filtered out in SQL.
        var filas = await db.Usuxgru.AsNoTracking()
            .Join(db.Grupos.AsNoTracking(), ci => ci.Grupo, c => c.Numero, (ci, c) => new { Usuario = ci.Usuari, c.Nombre })
            .Where(x => x.Nombre != null && x.Nombre != "")
            .ToListAsync(ct);

        // Names that are only whitespace are removed in memory. Distinct is case-sensitive, so
        // "Ventas" and "ventas" are both kept. Users without a named group have no key, so callers
        // need a lookup with a default.
        return filas.GroupBy(x => x.Usuario)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Nombre!).Where(n => n.Trim().Length > 0).Distinct().ToList());
    }

    // Una dirección la pueden compartir varios internos. Solo se suman los
    // que además parecen la misma persona por nombre.
    private static async Task<(List<SabioDbContext.UsuariosModel> Lista, Dictionary<string, int> CompartenMail)> AmpliarPorMismoMailAsync(SabioDbContext.SabioDbContext db, IReadOnlyList<SabioDbContext.UsuariosModel> semilla, CancellationToken ct)
    {
        // Misma fila por número.
        Dictionary<short, SabioDbContext.UsuariosModel> porNumero =
            semilla.ToDictionary(u => u.Numero, u => u);

        // Only normalized mails containing '@' are used, so seeds with a blank or malformed mail
        // bring in no one. The seed must not repeat a Numero, since ToDictionary above throws on a
        // duplicate key.
        HashSet<string> mails = semilla.Select(u => MailNorm(u.Email))
            .Where(m => m.Contains('@', StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
        // Without a usable mail the seed is returned as-is, with an empty count map and no read of
        // the whole table.
        if (mails.Count == 0) return (porNumero.Values.ToList(), []);

        // Chico: traer y filtrar afuera es barato y no depende de cómo
        // normalice SQL cada motor las mayúsculas.
        List<SabioDbContext.UsuariosModel> todos = await db.Usuarios.AsNoTracking().ToListAsync(ct);
        // For each seed mail, counts the rows in the whole table that carry it, the seeds
        // themselves included; e.g. a mailbox shared by four rows maps to 4.
        var contados = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (SabioDbContext.UsuariosModel u in todos)
        {
            string mail = MailNorm(u.Email);
            if (!mails.Contains(mail)) continue;
            contados[mail] = contados.GetValueOrDefault(mail) + 1;
            // A row joins only if it is new and passes EsMismaPersona against some seed with the
            // same mail; a shared mail alone is not enough. Counting happens before this test, so
            // rows that do not match still raise the count.
            if (!porNumero.ContainsKey(u.Numero) &&
                semilla.Any(x => MailNorm(x.Email) == mail && EsMismaPersona(x.Nombre, u.Nombre)))
                porNumero[u.Numero] = u;
        }

        return (porNumero.Values.ToList(), contados);
    }

    /// <summary>
    /// After Fold and trimming, an empty name never matches. Equal names match, and so does one
    /// containing the other, e.g. folded "ana paz" inside "ana paz ruiz". Otherwise the words
    /// longer than two letters and not in TokensVacios are compared.
    /// </summary>
    private static bool EsMismaPersona(string? unNombre, string? otroNombre)
    {
        string a = Fold((unNombre ?? "").Trim());
        string b = Fold((otroNombre ?? "").Trim());
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b || a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal))
            return true;

        HashSet<string> ta = a.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 2 && !TokensVacios.Contains(t)).ToHashSet(StringComparer.Ordinal);
        HashSet<string> tb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length > 2 && !TokensVacios.Contains(t)).ToHashSet(StringComparer.Ordinal);
        if (ta.Count == 0 || tb.Count == 0) return false;
        // At least two shared words are required, so one common word is not enough to link two
        // names.
        return ta.Intersect(tb, StringComparer.Ordinal).Count() >= 2;
    }

    /// <summary>
    /// The normalized form for every mail comparison here: trimmed and upper-cased invariantly,
    /// with null becoming "".
    /// </summary>
    private static string MailNorm(string? email) => (email ?? "").Trim().ToUpperInvariant();

    private static bool MismoMailQue(string mailNorm, string? otro)
    {
        // mailNorm must already be normalized, since only otro is normalized here. An empty value,
        // or one without '@', never matches, so blank mails never count as equal.
        if (mailNorm.Length == 0 || !mailNorm.Contains('@', StringComparison.Ordinal)) return false;
        return MailNorm(otro) == mailNorm;
    }

    private static string ArmarMensajeDiagnostico(
        UsuarioDiagnosticoDTO dto,
        PersonaHallada hallado)
    {
        // The checks run in order: a found user with same-mail rows is reported as a confirmed
        // duplicate; a found user without them is reported by how they were found; only with no
        // single user are the candidates analyzed by mail.
        if (dto.Usuario is not null && dto.MismoMail.Count > 0)
        {
            string mailProp = MailNorm(dto.Usuario.Email);
            return "Duplicado CONFIRMADO por mail " + mailProp +
                " y mismo nombre. No es un posible: son la misma persona en dos filas. " +
                "Mirá quién puede entrar (HABILI). Si hay que dejar uno, deshabilitá el que sobra; no lo borres.";
        }

        if (dto.Usuario is not null)
        {
            // The shared-mailbox note is added only when more than two rows carry the user's mail.
            string compartidoMail = dto.CompartenElMail > 2
                ? " Ojo: el mail " + MailNorm(dto.Usuario.Email) + " lo comparten " +
                    dto.CompartenElMail + " usuarios (buzón de la empresa), así que no es suyo ni son duplicados. " +
                    "La persona es esta, identificada por nombre."
                : "";
            return (string.IsNullOrWhiteSpace(hallado.Como) ? "interno" : hallado.Como) + compartidoMail;
        }

        var otros = dto.OtrosConLaPista;
        if (otros.Count == 0)
            return "Hay varios con esa pista. Preguntá con nombre y apellido o mail.";

        // Groups the candidates' normalized mails with the largest group first; candidates whose
        // mail lacks '@' are left out of every group.
        var porMail = otros.Select(f => MailNorm(f.Email))
            .Where(m => m.Contains('@', StringComparison.Ordinal))
            .GroupBy(m => m, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ToList();
        var principal = porMail.FirstOrDefault();
        // A shared mailbox needs a top group of at least three that covers all candidates but one
        // at most. E.g. 5 candidates with 4 on one mail pass (4 >= 3 and 4 >= 4), while 5 with
        // only 3 on it do not.
        if (principal is not null && principal.Count() >= 3 && principal.Count() >= otros.Count - 1)
        {
            return "Hay " + otros.Count + " internos con el mail " + principal.Key +
                " (buzón compartido). No es que no exista nadie. Decí nombre y apellido. " +
                "Un mail de otro dominio no está en esta lista.";
        }

        int gruposDeMail = porMail.Count;
        // Reached only after the shared-mailbox test fails: more than one group means different
        // addresses, reported as namesakes.
        if (gruposDeMail > 1)
            return "Hay " + otros.Count + " con esa pista y mails distintos: son homónimos, no duplicados. " +
                "Elegí por mail o nombre y apellido.";

        // At most one group is left here, so two or more rows on it are a confirmed duplicate;
        // e.g. 2 candidates with the same mail fail the earlier tests (2 < 3) and land here.
        if (principal is not null && principal.Count() >= 2)
            return "Duplicado CONFIRMADO por mail " + principal.Key + ". Son la misma persona en dos filas. " +
                "Mirá quién puede entrar.";

        return "Hay varios con esa pista. Eligió el modelo el que matchea el encargo; si no, preguntá con nombre y apellido o mail.";
    }

    /// <summary>
    /// Both sources go into one map keyed by Numero, so a user given by number and by login appears
    /// once, with the later entry replacing the earlier. Zero numbers and blank logins are skipped,
    /// and unmatched numbers are ignored. Each number costs one query, and these reads do not use
    /// AsNoTracking.
    /// </summary>
    private static async Task<List<SabioDbContext.UsuariosModel>> ResolverVariosAsync(
        SabioDbContext.SabioDbContext db,
        IReadOnlyList<string> logins,
        IReadOnlyList<short> numeros,
        CancellationToken ct)
    {
        var devolver = new Dictionary<short, SabioDbContext.UsuariosModel>();
        foreach (short n in numeros.Where(x => x != 0))
        {
            SabioDbContext.UsuariosModel? u = await db.Usuarios.FirstOrDefaultAsync(x => x.Numero == n, ct);
            if (u is not null) devolver[u.Numero] = u;
        }

        foreach (string l in logins.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            // Only hits that resolve to an internal user are kept; other results from
            // BuscarPersonaAsync are dropped.
            PersonaHallada h = await BuscarPersonaAsync(db, l, null, true, ct);
            if (h.Interno is not null) devolver[h.Interno.Numero] = h.Interno;
        }

        return devolver.Values.ToList();
    }

    // Los -101 y -100 son el puente del B2B: no se les toca nada desde acá.
    private static bool EsFantasmaB2B(SabioDbContext.UsuariosModel u)
    {
        short numero = u.Numero;
        return numero is -101 or -100;
    }

    private static bool EsSoporteSabio(string login)
    {
        // The login is trimmed, with null taken as empty, and compared ignoring case with a fixed
        // list of four names.
        string l = (login ?? "").Trim();
        return l.Equals("seldetia", StringComparison.OrdinalIgnoreCase) ||
               l.Equals("enter", StringComparison.OrdinalIgnoreCase) ||
               l.Equals("sabioai", StringComparison.OrdinalIgnoreCase) ||
               l.Equals("tecnico", StringComparison.OrdinalIgnoreCase);
    }

    // Validación chica: un '@' con algo antes y algo después. No es un test
    // de entrega de correo; es no grabar un mail que se ve mal en el sistema.
    private static bool EmailValido(string email)
    {
        int at = email.IndexOf('@');
        if (at <= 0 || at >= email.Length - 1) return false;
        if (email.IndexOf('@', at + 1) >= 0) return false;
        // IndexOf returns -1 when there is no dot, and -1 is <= at, so one test covers both "no
        // dot" and "dot before '@'"; e.g. "a@bc" fails here.
        if (email.IndexOf('.', at + 1) <= at) return false;
        return !email.Any(char.IsWhiteSpace);
    }

    private static string NormalizarLoginAlta(string? pedido, string nombre)
    {
        // The requested login is used unless it is blank or contains '@'; in those cases the login
        // is taken from PrimerNombre(nombre). Either way the candidate then goes through
        // LoginCorto.
        string candidato = !string.IsNullOrWhiteSpace(pedido) && !pedido!.Contains('@', StringComparison.Ordinal)
            ? pedido!
            : PrimerNombre(nombre);
        return LoginCorto(candidato);
    }

    /// <summary>
    /// On full success the applied state is published. Otherwise the session is reloaded and the
    /// draft published again, so the rows that failed stay visible; the stored AliasClaims is used
    /// as the data alias when present.
    /// </summary>
    private void PublicarTrasAplicar(UsuarioWriteSesion sesion, string alias, bool todoOk)
    {
        if (todoOk)
        {
            PublicarAplicado(sesion, alias);
            return;
        }

        UsuariosIAPreviaStore.Sesion actual = _previa.CargarSesion(sesion, alias);
        string aliasDatos = string.IsNullOrWhiteSpace(actual.AliasClaims) ? alias : actual.AliasClaims;
        PublicarDraft(sesion, alias, aliasDatos);
    }

    /// <summary>
    /// True when any "grabar" row has a payload that reads back with Crear true; payloads that
    /// cannot be read count as false.
    /// </summary>
    private static bool HayAltas(IEnumerable<UsuariosIAPreviaStore.Item> items) =>
        items.Any(i => i.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase) &&
            (UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(i.PayloadJson)?.Crear ?? false));

    private static string MensajeLote(IReadOnlyList<string> lineas, bool todoOk, bool hayAltas)
    {
        // Successes are lines starting with "OK", ignoring case; every other line counts against
        // the "x of y" total.
        int ok = lineas.Count(l => l.StartsWith("OK", StringComparison.OrdinalIgnoreCase));

        // Primero el detalle entero, y después (no antes) las indicaciones de cierre.
        // Si la última línea es "mirá las filas" el modelo se deja de mirar el resto.
        var sb = new StringBuilder();
        sb.AppendLine("RESULTADO REAL DEL GRABADO (copiá estas líneas; no inventes quién se creó):");
        foreach (string l in lineas) sb.AppendLine(l);

        if (todoOk)
        {
            // The singular text is used only when exactly one line succeeded; e.g. ok = 3 gives
            // "Quedaron grabados los 3 cambios."
            sb.Append(ok == 1 ? "Quedó grabado el único cambio." : "Quedaron grabados los " + ok + " cambios.");
            if (hayAltas)
                sb.Append("\nPróximo paso para ofrecer: si alguna alta no tiene clave o mail, la persona no puede entrar a la web; ofrecé prepararle el acceso.");
        }
        else
        {
            sb.Append("Se grabaron ").Append(ok).Append(" de ").Append(lineas.Count).Append(
                ". Lo que falló sigue en el canvas: no se duplican los que ya salieron. Corregí y volvé a grabar.");
        }

        // TrimEnd removes any trailing whitespace, so the message ends on its last sentence.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Case-insensitive prefix test; it is the counterpart of the "OK" count in MensajeLote.
    /// </summary>
    private static bool EsLineaError(string linea) =>
        linea.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase);

    private static string CuerpoMensaje(string mensaje)
    {
        string t = (mensaje ?? "").Trim();
        // Strips a leading "Listo." (six characters) ignoring case; e.g. "Listo. Se creó ana"
        // becomes "Se creó ana". A null input or an empty remainder gives "listo.".
        if (t.StartsWith("Listo.", StringComparison.OrdinalIgnoreCase)) t = t[6..].Trim();
        return t.Length > 0 ? t : "listo.";
    }

    private static string EtiquetaItem(UsuariosIAPreviaStore.Item item)
    {
        // For "grabar" rows the label prefers the payload's Nombre, then its Login, then Destino.
        // Other rows, or "grabar" rows where all three are blank, use Resumen and then Destino,
        // and the result can be "".
        if (item.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase))
        {
            var d = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
            string nombre = PrimeroNoVacio(d?.Nombre, d?.Login, item.Destino);
            if (nombre.Length > 0) return nombre;
        }

        return PrimeroNoVacio(item.Resumen, item.Destino);
    }

    private static async Task<SabioDbContext.UsuariosModel?> BuscarInternoPorEmailAsync(SabioDbContext.SabioDbContext db, string email, CancellationToken ct)
    {
        // Normalized the same way as MailNorm. The whole table is read and filtered in memory, and
        // the first match is returned, so a shared mail resolves to whichever row comes first.
        string buscado = email.Trim().ToUpperInvariant();
        if (buscado.Length == 0 || !buscado.Contains('@', StringComparison.Ordinal)) return null;

        List<SabioDbContext.UsuariosModel> todos = await db.Usuarios.AsNoTracking().ToListAsync(ct);
        return todos.FirstOrDefault(u => (u.Email ?? "").Trim().ToUpperInvariant() == buscado);
    }

    /// <summary>
    /// Returns the logins of the "grabar" rows in the current draft. Rows whose mail equals
    /// exceptoEmail ignoring case are skipped, and an empty exceptoEmail skips none. Payloads that
    /// cannot be read and blank logins are also skipped. The caller's own login is exempted on its
    /// first match only, so a login that appears twice is still reported once.
    /// </summary>
    private List<string> LoginsOcupadosEnBorrador(UsuarioWriteSesion sesion, string alias, string exceptoEmail, string? loginPropio = null)
    {
        List<string> ocupados = [];
        string propio = (loginPropio ?? "").Trim();
        foreach (UsuariosIAPreviaStore.Item item in _previa.Items(sesion, alias))
        {
            if (!item.Tipo.Equals("grabar", StringComparison.OrdinalIgnoreCase)) continue;

            var d = UsuariosIAPreviaStore.Desempaquetar<UsuarioGrabarRequestDTO>(item.PayloadJson);
            if (d is null) continue;
            if (exceptoEmail.Length > 0 && (d.Email ?? "").Equals(exceptoEmail, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.IsNullOrWhiteSpace(d.Login)) continue;

            // El login propio se descuenta una sola vez.
            if (propio.Length > 0 && d.Login.Trim().Equals(propio, StringComparison.OrdinalIgnoreCase))
                propio = "";
            else
                ocupados.Add(d.Login.Trim());
        }

        return ocupados;
    }
}
