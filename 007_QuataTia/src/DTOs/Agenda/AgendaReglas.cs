/*
 * Holds the agenda's shared rules: limits and allowed option lists, validation of a save request,
 * e-mail checks with domain-typo suggestions, checklist lines inside notes, meeting-link
 * detection, and recurrence arithmetic. Pedido builds a save request from an item, and Validar
 * checks such a request, returning the first problem as a user-facing Spanish message or null.
 * TocaElDia is the per-day recurrence test; Proxima and Ocurrencias walk forward one day at a time
 * and ask it whether each day matches. All state is static read-only tables, and numbers and dates
 * are formatted with the es-AR culture.
 */
using System.Globalization;
using System.Reflection;
using System.Linq;
using QuataTia.DTOs.Cubos;

namespace QuataTia.DTOs.Agenda;

/// <summary>Lo que entienden la pantalla, Selrovik y el aviso que sale por mail y por WhatsApp.</summary>
public static class AgendaReglas
{
    public const int MaxTitulo = 100;
    public const int MaxNotas = 400;
    public const int MaxRespuesta = 500;

    /// <summary>Hasta cuánta gente avisar por evento.</summary>
    public const int MaxMails = 10;

    /// <summary>Hasta cada cuánto insiste si la persona no miró el aviso. 0 = no insistir.</summary>
    public static readonly int[] Insistencias = { 0, 15, 60, 240, 1440 };
    public const int MaxInsistencias = 5;
    public const int MaxVinculos = 5;
    public const int MaxLink = 300;

    public const int MaxDestinos = 60;

    /// <summary>Archivos adjuntos.</summary>
    public const int MaxArchivos = 5;
    /// <summary>
    /// Per-file cap of 10 MiB (10,485,760 bytes); the combined cap for all attachments is 20 MiB.
    /// </summary>
    public const long MaxBytesArchivo = 10 * 1024 * 1024;
    public const long MaxBytesArchivos = 20 * 1024 * 1024;
    public static readonly string[] ExtensionesArchivo = {".pdf", ".doc", ".docx", ".xls", ".xlsx", ".csv", ".txt",
        ".ppt", ".pptx", ".odt", ".ods", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".zip", ".rar", ".xml"};

    /// <summary>Lo que duran las citas.</summary>
    public static readonly int[] Duraciones = { 15, 30, 45, 60, 90, 120, 180, 240 };

    /// <summary>Cuánto antes avisar.</summary>
    public static readonly int[] AvisosPrevios = { 0, 10, 30, 60, 1440 };

    public const int DuracionPorDefecto = 30;
    public const int DuracionMinima = 15;
    public const int DuracionMaxima = 12 * 60;

    /// <summary>
    /// Used where sizes and dates are formatted, so decimals use a comma and month and day names
    /// come out in Spanish.
    /// </summary>
    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Turns a repeat interval into a label, for example 15 → "Cada 15 min", 240 → "Cada 4 h" and
    /// 90 → "Cada 90 min". The 1440 arm comes before the default arm, so a day reads "Cada día"
    /// instead of "Cada 24 h".
    /// </summary>
    public static string NombreInsistir(int minutos)
    {
        return minutos switch
        {
            <= 0 => "No",
            < 60 => $"Cada {minutos} min",
            60 => "Cada hora",
            1440 => "Cada día",
            _ => minutos % 60 == 0 ? $"Cada {minutos / 60} h" : $"Cada {minutos} min"
        };
    }

    /// <summary>
    /// Local parts that mark a mailbox that does not take replies; RevisarMail matches them exactly
    /// or as a prefix.
    /// </summary>
    private static readonly string[] MailsQueNoRecibenInicio = {
        "noreply", "no-reply", "no_reply", "donotreply", "do-not-reply",
        "do_not_reply", "mailer-daemon", "postmaster", "bounce", "bounces",
        "notificaciones-no-responder"
    };
    /// <summary>
    /// Test and throwaway domains, compared with the whole lowercased domain, so subdomains do not
    /// match.
    /// </summary>
    private static readonly string[] DominiosDescartables = {
        "example.com", "example.org", "test.com", "mailinator.com",
        "yopmail.com", "guerrillamail.com", "10minutemail.com", "tempmail.com",
        "trashmail.com"
    };
    /// <summary>
    /// Well-known domains used as typo targets by CorregirDominio; a domain already in this list is
    /// never changed.
    /// </summary>
    private static readonly string[] DominiosComunes = {
        "gmail.com", "hotmail.com", "hotmail.com.ar", "outlook.com", "outlook.com.ar",
        "yahoo.com", "yahoo.com.ar", "live.com", "live.com.ar", "icloud.com", "me.com",
        "fibertel.com.ar", "speedy.com.ar", "arnet.com.ar"
    };

    public static string? RevisarMail(string? mail)
    {
        var (validos, _) = CuboEnvioAgenda.Destinatarios(mail);
        if (validos.Count != 1) return "No parece un mail.";
        var limpio = validos[0].ToLowerInvariant();
        var usuario = limpio[..limpio.IndexOf('@')];
        var dominio = limpio[(limpio.IndexOf('@') + 1)..];
        // Matching is done on the lowercased local part: "no-reply" and "no-reply+ventas" are
        // rejected, while "noreplyx" is not, because a prefix only counts when it is followed by
        // '.', '-' or '+'.
        if (MailsQueNoRecibenInicio.Any(n => usuario == n || usuario.StartsWith(n + ".")
            || usuario.StartsWith(n + "-") || usuario.StartsWith(n + "+")))
            return "Es una casilla que no recibe mails (no-reply).";
        if (DominiosDescartables.Contains(dominio)) return "Es una casilla de prueba o descartable.";
        return null;
    }

    /// <summary>
    /// Corrige el dominio, no el nombre: el de la izquierda lo mira la gente.
    /// </summary>
    public static string? CorregirDominio(string mail)
    {
        var (validos, _) = CuboEnvioAgenda.Destinatarios(mail);
        if (validos.Count != 1) return null;
        var limpio = validos[0];
        var arroba = limpio.IndexOf('@');
        // Only the domain is lowercased for comparison; the local part returned keeps its original
        // case.
        var dominio = limpio[(arroba + 1)..].ToLowerInvariant();
        if (DominiosComunes.Contains(dominio)) return null;
        // Picks the closest common domain within an edit distance of 1 or 2. Typing "gmial.com"
        // gives distance 2 to "gmail.com", so "gmail.com" is suggested. OrderBy is stable, so on a
        // tie the domain listed first wins. With no candidate, FirstOrDefault returns a tuple
        // whose d is null, and the check below maps that to null.
        var mejor = DominiosComunes
            .Select(d => (d, distancia: Distancia(d, dominio)))
            .Where(x => x.distancia > 0 && x.distancia <= 2)
            .OrderBy(x => x.distancia)
            .FirstOrDefault();
        return mejor.d == null ? null : limpio[..(arroba + 1)] + mejor.d;
    }

    /// <summary>
    /// Levenshtein edit distance: the number of single-character inserts, deletes and substitutions
    /// needed to turn a into b. For example, "hotmal.com" and "hotmail.com" are 1 apart.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        // d[i, j] holds the distance between the first i characters of a and the first j
        // characters of b. Row 0 and column 0 are the cost of building a prefix from nothing.
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return d[a.Length, b.Length];
    }

    /// <summary>
    /// UNA LÍNEA QUE EMPIEZA CON [ ] O [x] ES UNA TAREA.
    /// </summary>
    public static bool EsTarea(string linea, out bool hecha, out string texto)
    {
        var l = linea.TrimStart();
        hecha = false;
        texto = string.Empty;
        if (l.StartsWith("- [ ]") || l.StartsWith("[ ]"))
        {
            texto = l[(l.IndexOf(']') + 1)..].Trim();
            return true;
        }
        if (l.StartsWith("- [x]", StringComparison.OrdinalIgnoreCase)
            || l.StartsWith("[x]", StringComparison.OrdinalIgnoreCase))
        {
            hecha = true;
            texto = l[(l.IndexOf(']') + 1)..].Trim();
            return true;
        }
        return false;
    }

    /// <summary>
    /// TACHAR O DESTACHAR UN RENGLÓN, Y DEVUELVE EL TEXTO ENTERO.
    /// </summary>
    public static string? AlternarTarea(string? notas, int indice)
    {
        // CRLF is normalised to LF, so the returned text always uses '\n' line breaks.
        var lineas = (notas ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        if (indice < 0 || indice >= lineas.Length) return null;
        if (!EsTarea(lineas[indice], out var hecha, out var texto)) return null;
        // The toggled line is rewritten in the "- [ ] " or "- [x] " form, so any indentation or
        // bare "[ ]" style on that line is replaced.
        lineas[indice] = (hecha ? "- [ ] " : "- [x] ") + texto;
        return string.Join('\n', lineas);
    }

    /// <summary>
    /// Accepts only a trimmed link of at most MaxLink characters that parses as an absolute http or
    /// https URI with a host.
    /// </summary>
    public static bool LinkValido(string? link)
    {
        if (string.IsNullOrWhiteSpace(link) || link.Trim().Length > MaxLink) return false;
        return Uri.TryCreate(link.Trim(), UriKind.Absolute, out var u)
            && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            && !string.IsNullOrEmpty(u.Host);
    }

    /// <summary>
    /// Returns the label used for a known meeting host, or null for any other or invalid link. The
    /// checks match substrings of the host, not the whole host.
    /// </summary>
    public static string? Reunion(string? link)
    {
        if (!LinkValido(link)) return null;
        var host = new Uri(link!.Trim()).Host.ToLowerInvariant();
        if (host.Contains("meet.google.")) return "Meet";
        if (host.Contains("zoom.us")) return "Zoom";
        if (host.Contains("teams.microsoft.") || host.Contains("teams.live.")) return "Teams";
        if (host.Contains("whereby.") || host.Contains("jitsi")) return "la reunión";
        return null;
    }

    /// <summary>
    /// Sizes of 1 MiB and up are shown in MB with at most one decimal, so 1,572,864 bytes gives
    /// "1,5 MB". Smaller sizes are shown as whole KB rounded down, never below 1, so 0 or 500 bytes
    /// gives "1 KB".
    /// </summary>
    public static string NombreTamano(long bytes)
    {
        if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#", Ar) + " MB";
        return $"{Math.Max(1, bytes / 1024)} KB";
    }

    /// <summary>
    /// The duration is raised to at least 1 minute, so an item with a zero or negative duration
    /// still ends after it starts.
    /// </summary>
    public static DateTime Fin(AgendaItemDTO i) => i.FechaHora.AddMinutes(Math.Max(i.Duracion, 1));

    public static bool Vencido(AgendaItemDTO i, DateTime ahora) => !i.Hecho && Fin(i) <= ahora;

    /// <summary>
    /// The item is in progress over the half-open span from FechaHora up to, but not including,
    /// Fin. Vencido starts exactly at Fin, so the two are never both true. Done items are neither.
    /// </summary>
    public static bool EnCurso(AgendaItemDTO i, DateTime ahora) =>
        !i.Hecho && i.FechaHora <= ahora && ahora < Fin(i);

    /// <summary>
    /// For example, 45 → "45 min", 120 → "2 h" and 125 → "2 h 05", with the minutes padded to two
    /// digits.
    /// </summary>
    public static string NombreDuracion(int minutos) =>
        minutos < 60 ? $"{minutos} min"
        : minutos % 60 == 0 ? $"{minutos / 60} h"
        : $"{minutos / 60} h {minutos % 60:00}";

    private static readonly string[] NombresDias =
        { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };

    /// <summary>
    /// Index 0 is Sunday, matching DayOfWeek. Out-of-range values are clamped instead of throwing,
    /// so 9 gives "sábado".
    /// </summary>
    public static string NombreDia(int dia) => NombresDias[Math.Clamp(dia, 0, 6)];

    public static string NombreVinculo(AgendaVinculo v) => v switch
    {
        AgendaVinculo.Cliente => "Cliente",
        AgendaVinculo.Usuario => "Usuario",
        AgendaVinculo.Vendedor => "Vendedor",
        AgendaVinculo.Comprobante => "Comprobante",
        AgendaVinculo.Ticket => "Ticket",
        AgendaVinculo.Tarea => "Tarea",
        _ => "Nada"
    };

    /// <summary>Las conexiones en una línea, separadas por coma: «Cliente 4, Comprobante 300240».</summary>
    public static string? TextoVinculos(System.Collections.Generic.IEnumerable<AgendaVinculoItemDTO> vinculos)
    {
        // Null input is treated as empty. Links with no type or with Id ≤ 0 are dropped, and the
        // label falls back to the Id when Texto is null. It returns null when nothing is left.
        var partes = (vinculos ?? Array.Empty<AgendaVinculoItemDTO>())
            .Where(v => v.Tipo != AgendaVinculo.Ninguno && v.Id > 0)
            .Select(v => NombreVinculo(v.Tipo) + " " + (v.Texto ?? v.Id.ToString()))
            .ToList();
        return partes.Count == 0 ? null : string.Join(", ", partes);
    }

    /// <summary>
    /// Lead-time label, for example 30 → "30 min antes", 120 → "2 h antes" and 0 or less → "En el
    /// momento".
    /// </summary>
    public static string NombreAviso(int minutos) => minutos switch
    {
        <= 0 => "En el momento",
        < 60 => $"{minutos} min antes",
        60 => "1 h antes",
        1440 => "1 día antes",
        _ => minutos % 60 == 0 ? $"{minutos / 60} h antes" : $"{minutos} min antes"
    };

    /// <summary>
    /// Copies an item into a save request. With no days, the event's own weekday is used, so a
    /// weekly repeat has one day to keep. With no mails, miMail is used. Links are filtered the
    /// same way as in TextoVinculos and capped at MaxVinculos; only Tipo, Id, Extra and TipoCom are
    /// carried over.
    /// </summary>
    public static AgendaGuardarRequestDTO Pedido(AgendaItemDTO i, string? miMail = null) => new()
    {
        Numero = i.Numero,
        Titulo = i.Titulo,
        Notas = i.Notas,
        FechaHora = i.FechaHora,
        Repeticion = i.Repeticion,
        Dias = i.Dias.Count > 0 ? i.Dias.ToList() : new List<int> { (int)i.FechaHora.DayOfWeek },
        AvisoPrevio = i.AvisoPrevio,
        PorMail = i.PorMail,
        Mails = i.Mails.Count > 0 ? string.Join(", ", i.Mails) : miMail,
        PorWhatsApp = i.PorWhatsApp,
        Color = AgendaColores.DelEvento(i),
        Duracion = i.Duracion,
        Link = i.Link,
        MailPersonas = i.MailPersonas,
        Insistir = i.Insistir,
        Vinculos = i.Vinculos.Where(v => v.Tipo != AgendaVinculo.Ninguno && v.Id > 0).Take(MaxVinculos)
            .Select(v => new AgendaVinculoItemDTO { Tipo = v.Tipo, Id = v.Id, Extra = v.Extra, TipoCom = v.TipoCom })
            .ToList(),
    };
    /// <summary>
    /// Checks run in this order and the first failure is returned, so the user sees one problem at
    /// a time. It returns null when everything passes.
    /// </summary>
    public static string? Validar(AgendaGuardarRequestDTO r)
    {
        if (string.IsNullOrWhiteSpace(r.Titulo)) return "Escribí qué hay que recordar.";
        if (r.Titulo.Trim().Length > MaxTitulo) return $"El título puede tener hasta {MaxTitulo} caracteres.";
        if ((r.Notas?.Trim().Length ?? 0) > MaxNotas) return $"Las notas pueden tener hasta {MaxNotas} caracteres.";
        if (!string.IsNullOrWhiteSpace(r.Link) && !LinkValido(r.Link))
            return "El link tiene que ser una dirección completa, que empiece con https://";
        if (!Enum.IsDefined(r.Repeticion)) return "La repetición no es válida.";
        // A weekly repeat needs at least one day from 0 to 6; a list holding only out-of-range
        // values counts as empty.
        if (r.Repeticion == AgendaRepeticion.Semanal
            && (r.Dias ?? new List<int>()).All(d => d < 0 || d > 6))
            return "Elegí al menos un día de la semana.";
        if (r.Duracion is < DuracionMinima or > DuracionMaxima)
            return "La duración tiene que ser de 15 minutos a 12 horas.";
        // The lead time is allowed anywhere from 0 to 10,080 minutes (one week); it is not limited
        // to the AvisosPrevios list.
        if (r.AvisoPrevio is < 0 or > 7 * 24 * 60) return "El aviso previo no es válido.";
        // Only real links count: those with a type and a positive Id. The count limit is checked
        // before duplicate types, and duplicate types before undefined types.
        var vs = (r.Vinculos ?? new List<AgendaVinculoItemDTO>()).Where(v => v.Tipo != AgendaVinculo.Ninguno && v.Id > 0).ToList();
        if (vs.Count > MaxVinculos) return $"Podés atar un cliente, un vendedor, un usuario, un comprobante y un ticket.";
        if (vs.GroupBy(v => v.Tipo).Any(g => g.Count() > 1))
            return "De cada cosa, una sola: un cliente, un vendedor, un usuario, un comprobante y un ticket.";
        if (vs.Any(v => !Enum.IsDefined(v.Tipo))) return "Una de las conexiones no es válida. Elegila de nuevo de la lista.";
        if (vs.Any(v => v.Tipo == AgendaVinculo.Comprobante && string.IsNullOrWhiteSpace(v.Extra)))
            return "El comprobante hay que elegirlo de la lista. Escribí el número o el asiento y tocá el que aparece.";
        if (!Insistencias.Contains(r.Insistir)) return "Elegí cada cuánto insiste.";
        // Mail checks run only when mail is on. An empty list is accepted when MailPersonas is
        // set. At most three bad addresses are quoted. The first address that RevisarMail rejects
        // is reported together with its reason.
        if (r.PorMail)
        {
            var (mails, malos) = CuboEnvioAgenda.Destinatarios(r.Mails);
            if (malos.Count > 0) return $"Revisá {(malos.Count == 1 ? "este mail" : "estos mails")}: {string.Join(", ", malos.Take(3))}.";
            if (mails.Count == 0 && !r.MailPersonas) return "Poné el mail al que va el aviso.";
            if (mails.Count > MaxMails) return $"Hasta {MaxMails} mails por evento.";
            var reglado = mails.Select(m => (m, motivo: RevisarMail(m))).FirstOrDefault(x => x.motivo != null);
            if (reglado.m != null) return $"«{reglado.m}»: {reglado.motivo}";
        }
        return null;
    }

    /// <summary>
    /// Joins with commas and a final " y ": ["lunes", "martes", "jueves"] gives "lunes, martes y
    /// jueves", a single part stays as is, and none gives "".
    /// </summary>
    private static string Unir(IEnumerable<string> partes)
    {
        var l = partes.ToList();
        return l.Count <= 1 ? string.Concat(l) : string.Join(", ", l.Take(l.Count - 1)) + " y " + l[^1];
    }
    /// <summary>
    /// Mensual and Anual clamp the anchor day to the month's length. An anchor on the 31st falls on
    /// the 30th in a 30-day month, and an anchor on 29 February falls on the 28th in a non-leap
    /// year. Semanal compares against DayOfWeek values, with 0 being Sunday.
    /// </summary>
    public static bool TocaElDia(AgendaRepeticion rep, IReadOnlyCollection<int>? dias, DateTime ancla, DateTime dia) => rep switch
    {
        AgendaRepeticion.Nunca => dia.Date == ancla.Date,
        AgendaRepeticion.Diaria => true,
        AgendaRepeticion.DiasHabiles => dia.DayOfWeek != DayOfWeek.Saturday && dia.DayOfWeek != DayOfWeek.Sunday,
        AgendaRepeticion.Semanal => dias?.Contains((int)dia.DayOfWeek) == true,
        AgendaRepeticion.Mensual => dia.Day == Math.Min(ancla.Day, DateTime.DaysInMonth(dia.Year, dia.Month)),
        AgendaRepeticion.Anual => dia.Month == ancla.Month
            && dia.Day == Math.Min(ancla.Day, DateTime.DaysInMonth(dia.Year, dia.Month)),
        _ => false
    };

    /// <summary>La próxima ocurrencia estrictamente posterior a <paramref name="despues"/>.</summary>
    public static DateTime? Proxima(AgendaRepeticion rep, IReadOnlyCollection<int>? dias, DateTime ancla, DateTime despues)
    {
        if (rep == AgendaRepeticion.Nunca) return null;
        // The search never starts before the anchor's date. Each candidate is a day at the
        // anchor's time of day.
        var desde = despues < ancla ? ancla.Date : despues.Date;
        // Scans at most 401 days, which covers a yearly repeat. It returns null if no day matches
        // in that window, for example a weekly repeat whose days are all outside 0 to 6. Example:
        // weekly on Monday at 09:30, asked after Monday 10:00: that day's 09:30 is skipped, and
        // the next Monday at 09:30 is returned.
        for (var i = 0; i <= 400; i++)
        {
            var dia = desde.AddDays(i);
            var candidata = dia + ancla.TimeOfDay;
            if (candidata <= despues || candidata < ancla) continue;
            if (TocaElDia(rep, dias, ancla, dia)) return candidata;
        }
        return null;
    }

    /// <summary>
    /// Lazily yields the item's times whose dates fall in the range, comparing dates only. A
    /// one-off item, or one marked done, yields at most its own FechaHora.
    /// </summary>
    public static IEnumerable<DateTime> Ocurrencias(AgendaItemDTO item, DateTime desde, DateTime hasta)
    {
        if (item.Repeticion == AgendaRepeticion.Nunca || item.Hecho)
        {
            if (item.FechaHora.Date >= desde.Date && item.FechaHora.Date <= hasta.Date)
                yield return item.FechaHora;
            yield break;
        }
        // The walk starts at the later of the range start and the item's start date, so no
        // occurrence before the item begins is produced.
        var dia = item.FechaHora.Date < desde.Date ? desde.Date : item.FechaHora.Date;
        while (dia <= hasta.Date)
        {
            if (dia == item.FechaHora.Date)
                // El día de arranque tiene la hora que el usuario puso, sea la que sea;
                // los pasos de repetición siempre caen a la misma hora que arrancó.
                yield return item.FechaHora;
            else if (dia > item.FechaHora.Date && TocaElDia(item.Repeticion, item.Dias, item.FechaHora, dia))
                yield return dia + item.FechaHora.TimeOfDay;
            dia = dia.AddDays(1);
        }
    }

    /// <summary>La línea que figura debajo del título: «Los lunes a las 09:30».</summary>
    public static string Descripcion(AgendaRepeticion rep, IReadOnlyCollection<int>? dias, DateTime ancla)
    {
        // Builds the line from the repeat kind and the anchor's time. The final arm covers Anual
        // and any other value.
        var hora = ancla.ToString("HH:mm", Ar);
        return rep switch
        {
            AgendaRepeticion.Nunca => $"El {ancla.ToString("dddd d 'de' MMMM", Ar)} a las {hora}",
            AgendaRepeticion.Diaria => $"Todos los días a las {hora}",
            AgendaRepeticion.DiasHabiles => $"De lunes a viernes a las {hora}",
            AgendaRepeticion.Semanal => $"Los {Unir((dias ?? Array.Empty<int>())
                .OrderBy(d => (d + 6) % 7).Select(d => NombreDia(d) + (NombreDia(d).EndsWith('o') ? "s" : "")))} a las {hora}",
            AgendaRepeticion.Mensual => $"El {ancla.Day} de cada mes a las {hora}",
            _ => $"Cada {ancla.ToString("d 'de' MMMM", Ar)} a las {hora}"
        };
    }
}
