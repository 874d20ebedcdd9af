using System.Net;
using System.Text;
using System.Text.Json;
using SabioAPI.Services.Agenda.Mail;
using QuataTia.DTOs.Agenda;
using RalbeTia.Sdk.Tools;
using static SabioAPI.RalbeTia.Tools.AgendaToolComun;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Lo que comparten todas las tools de mail: buscar buzón o carpeta, dar fechas, y el texto de los mails.</summary>
internal static class MailToolComun
{
    public const string Todos = "*";

    public const int MaxTextoMensaje = 3500;

    public const int MaxTextoHilo = 11000;

    private const string SinCuentas =
        "El usuario no tiene ninguna cuenta de mail conectada. Decile que la conecte desde la Agenda → " +
        "solapa Mail (cuentas de Microsoft 365, Outlook.com o Gmail). No lo intentes de nuevo hasta que la conecte.";

    /// <summary>Carpeta con todas adentro.</summary>
    public const string TodasLasCarpetas = "*todas";

    /// <summary>Link a un mail en la agenda: <c>/agenda?vista=mail&amp;b=…&amp;m=…</c>.</summary>
    public static string Link(string buzon, string mensaje)
        => $"/agenda?vista=mail&b={Uri.EscapeDataString(buzon)}&m={Uri.EscapeDataString(mensaje)}";

    /// <summary>El buzón y el mensaje de <see cref="Link"/>, o null si no lo parece. Acepta el link
    /// envuelto en comillas, paréntesis o ángulos.</summary>
    public static (string Buzon, string Mensaje)? DelLink(string? link)
    {
        // Wrapping characters are stripped from both ends so a link pasted as <…>, (…) or "…"
        // still parses.
        var t = link?.Trim().Trim('<', '>', '(', ')', '"', '\'');
        var i = t?.IndexOf('?') ?? -1;
        if (t is null || i < 0)
            return null;

        (string? Buzon, string? Mensaje) partes = default;
        // Only the query part is read. Keys other than b and m are ignored, and if a key repeats,
        // the last value wins.
        foreach (var par in t[(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var e = par.IndexOf('=');
            if (e <= 0)
                continue;
            // Link escapes both values, so unescaping here gives back the original mailbox and
            // message ids.
            var valor = Uri.UnescapeDataString(par[(e + 1)..]);
            switch (par[..e])
            {
                case "b": partes.Buzon = valor; break;
                case "m": partes.Mensaje = valor; break;
            }
        }
        // Both parts must be present and not blank. A link missing either one counts as not a mail
        // link.
        return !string.IsNullOrWhiteSpace(partes.Buzon) && !string.IsNullOrWhiteSpace(partes.Mensaje)
            ? (partes.Buzon, partes.Mensaje)
            : null;
    }

    /// <summary>Los buzones de las cuentas conectadas del usuario, más el aviso de las cuentas que hay que reconectar.</summary>
    /// <returns>(buzones, aviso de cuentas a reconectar o null, error a mostrar o null).</returns>
    public static async Task<(List<MailBuzonDTO> Buzones, string? Faltan, ToolResult? Error)> BuzonesAsync(IAgendaMailService mail)
    {
        var c = await mail.CuentasAsync();
        if (!c.Success)
            return ([], null, ToolResult.Error(c.Error?.Detail ?? "No se pudieron leer las cuentas de mail."));

        // This is a server-side setup problem, not an account problem, so it is checked before
        // looking at the account count.
        if (!c.Configurado && !c.ConfiguradoGoogle)
            return ([], null, ToolResult.Error("El mail no está configurado en este servidor (falta la aplicación " +
                "de Microsoft o de Google): no hay correo para leer. " +
                "Decíselo; no es algo que el usuario arregle."));
        if (c.Cuentas.Count == 0)
            return ([], null, ToolResult.Error(SinCuentas));

        // Accounts that lost their permission are still listed, but only in the notice. Their
        // mailboxes are left out below.
        var faltan = c.Cuentas.Where(x => !x.Conectada).Select(x => x.Direccion).ToList();
        var aviso = faltan.Count == 0
            ? null
            : $"{string.Join(" y ", faltan)} perdi{(faltan.Count == 1 ? "ó" : "eron")} el permiso: " +
              $"hay que reconectar{(faltan.Count == 1 ? "la" : "las")} desde la Agenda → solapa Mail.";

        var buzones = c.Cuentas.Where(x => x.Conectada).SelectMany(x => x.Buzones).ToList();
        // If every account needs reconnecting, there is nothing to read, and the reconnect notice
        // itself becomes the error.
        return buzones.Count == 0
            ? ([], aviso, ToolResult.Error(aviso ?? SinCuentas))
            : (buzones, aviso, null);
    }

    /// <summary>El buzón que nombra el usuario: su dirección, o palabras de ella. Si no hay uno solo, el error
    /// con los que hay o con los que coinciden.</summary>
    public static (MailBuzonDTO? Buzon, string? Error) Elegir(List<MailBuzonDTO> buzones, string pedido)
    {
        var p = Normal(pedido) ?? string.Empty;
        var igual = buzones.Where(b => string.Equals(b.Direccion.Trim(), pedido.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // An empty request contains-matches every mailbox, so it only succeeds when the user has
        // exactly one.
        var coinciden = igual.Count > 0 ? igual : buzones.Where(b => (Normal(b.Direccion + " " + b.Nombre) ?? string.Empty).Contains(p, StringComparison.Ordinal)).ToList();
        if (coinciden.Count == 1) return (coinciden[0], null);

        var loHay = string.Join(", ", buzones.Select(b => b.Direccion));
        return coinciden.Count == 0
            ? (null, $"No hay un buzón «{pedido}» conectado. Los del usuario: {loHay}.")
            : (null, $"«{pedido}» coincide con varios buzones: {string.Join(", ", coinciden.Select(b => b.Direccion))}. Usá la dirección completa.");
    }

    /// <summary>La clave estable de una carpeta conocida, desde como la nombra el usuario; sin texto, la entrada;
    /// null si no es una de ellas.</summary>
    public static string? Carpeta(string? texto) => Normal(texto) switch
    {
        null or "" or "entrada" or "bandeja de entrada" or "inbox" or "recibidos" => "inbox",
        "enviados" or "mandados" or "elementos enviados" or "sentitems" => "sentitems",
        "borradores" or "drafts" => "drafts",
        "archivo" or "archivados" or "archive" => "archive",
        "eliminados" or "papelera" or "deleteditems" or "elementos eliminados" => "deleteditems",
        "spam" or "no deseado" or "correo no deseado" or "junkemail" => "junkemail",
        "todas" or "todas las carpetas" or "cualquiera" or "todo" or "todo el mail" => TodasLasCarpetas,
        _ => null
    };

    /// <summary>Lo que muestran las tools en vez de la clave: hacia afuera, todo se explica en castellano.
    /// Lo que no es una clave conocida se muestra como viene.</summary>
    public static string? NombreCarpeta(string? carpeta) => carpeta switch
    {
        "inbox" => "entrada",
        "sentitems" => "enviados",
        "drafts" => "borradores",
        "archive" => "archivo",
        "deleteditems" => "eliminados",
        "junkemail" => "no deseado",
        TodasLasCarpetas => "todas las carpetas y el no deseado",
        _ => carpeta
    };

    /// <summary>Las carpetas propias con ese nombre, a lo sumo una por buzón. Si no hay, el error con las que sí hay.</summary>
    public static async Task<(List<(string Buzon, string Carpeta, string Nombre)> Hallados, string? Error)> CarpetaPropiaAsync(
        IAgendaMailService mail, IEnumerable<MailBuzonDTO> buzones, string pedido, CancellationToken ct)
    {
        // All mailboxes are read at the same time. One that fails to list its folders is skipped,
        // not reported.
        var lecturas = await Task.WhenAll(buzones.Select(async b => (Buzon: b, Carpetas: await mail.CarpetasAsync(b.Id, ct))));
        var hallados = new List<(string, string, string)>();
        var existentes = new List<string>();
        foreach (var (buzon, carpetas) in lecturas)
        {
            if (!carpetas.Success)
                continue;
            var todas = Aplanar(carpetas.Carpetas).ToList();
            // Only folders without a well-known key are collected, so the error lists the user's
            // own folders next to the fixed names.
            existentes.AddRange(todas.Where(c => c.Clave is null).Select(c => c.Nombre));

            var n = Normal(pedido) ?? string.Empty;
            var iguales = todas.Where(c => Normal(c.Nombre) == n).ToList();
            // An exact name wins over substring matches. An empty name never substring-matches,
            // because "" is contained in every name.
            var coinciden = iguales.Count > 0 ? iguales
                : n.Length == 0 ? new List<MailCarpetaDTO>()
                : todas.Where(c => (Normal(c.Nombre) ?? string.Empty).Contains(n, StringComparison.Ordinal)).ToList();
            // Ambiguity in any one mailbox stops the whole search, even if other mailboxes matched
            // cleanly.
            if (coinciden.Count > 1)
                return ([], $"«{pedido}» coincide con varias carpetas de {buzon.Direccion}: {string.Join(", ", coinciden.Select(c => c.Nombre))}. Usá el nombre completo.");
            if (coinciden.Count == 1)
                hallados.Add((buzon.Id, coinciden[0].Id, coinciden[0].Nombre));
        }
        if (hallados.Count > 0)
            return (hallados, null);

        // The same folder name across mailboxes is listed once, ignoring case, and the list is
        // capped at 40 to keep the message short.
        var existen = existentes.Distinct(StringComparer.OrdinalIgnoreCase).Take(40).ToList();
        return ([], $"No hay una carpeta «{pedido}». Las conocidas: entrada, enviados, borradores, archivo, eliminados, no deseado y todas" +
               (existen.Count == 0 ? "." : $"; las del usuario: {string.Join(", ", existen)}."));
    }

    /// <summary>La lista plana de un árbol de carpetas, hijas y nietas.</summary>
    private static IEnumerable<MailCarpetaDTO> Aplanar(IEnumerable<MailCarpetaDTO> carpetas)
        => carpetas.SelectMany(c => new[] { c }.Concat(Aplanar(c.Hijas)));

    /// <summary>El corte de un rango: una fecha explícita, o palabras (hoy, ayer, hace una semana…).</summary>
    /// <param name="texto">Como viene del modelo. Vacío, null o ilegible da null.</param>
    public static DateTime? Desde(string? texto)
    {
        var t = texto?.Trim();
        if (string.IsNullOrEmpty(t))
            return null;
        // Explicit timestamps are tried first, with invariant culture. After that comes the
        // general date reader, and only then the relative words.
        if (DateTime.TryParseExact(t, ["yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var exacta))
            return exacta;
        if (Fecha(t) is { } enLocal)
            return enLocal;

        var hoy = Ahora().Date;
        switch (Normal(t) ?? string.Empty)
        {
            case "hoy": return hoy;
            case "ayer": return hoy.AddDays(-1);
            case "anteayer": return hoy.AddDays(-2);
        }
        var m = System.Text.RegularExpressions.Regex.Match(Normal(t) ?? string.Empty,
            @"^hace\s+(\d{1,3}|un|una)\s+(dia|dias|semana|semanas|mes|meses)$",
            System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));
        if (!m.Success)
            return null;

        // "un" and "una" do not parse as numbers, so they count as 1. "hace 3 semanas" goes back
        // 21 days from today's midnight.
        var n = int.TryParse(m.Groups[1].Value, out var x) ? x : 1;
        // Months use AddMonths, so "hace 1 mes" on March 31 gives the last day of February, not a
        // 30-day offset.
        return m.Groups[2].Value switch
        {
            "dia" or "dias" => hoy.AddDays(-n),
            "semana" or "semanas" => hoy.AddDays(-7 * n),
            _ => hoy.AddMonths(-n)
        };
    }

    /// <summary>Cómo se dice quién; si el nombre es lo mismo que la dirección, no se repite.</summary>
    public static string Quien(MailDireccionDTO? d)
    {
        if (d is null)
            return "(sin remitente)";
        return !string.IsNullOrWhiteSpace(d.Nombre) && !string.Equals(d.Nombre, d.Direccion, StringComparison.OrdinalIgnoreCase)
            ? $"{d.Nombre} <{d.Direccion}>"
            : d.Direccion;
    }

    /// <summary>Cuándo, como se piensa: hoy, ayer, o la fecha.</summary>
    public static string Cuando(DateTime fecha)
    {
        var hoy = Ahora().Date;
        if (fecha.Date == hoy)
            return $"hoy {fecha:HH:mm}";
        return fecha.Date == hoy.AddDays(-1)
            ? $"ayer {fecha:HH:mm}"
            : fecha.ToString(fecha.Year == hoy.Year ? "ddd dd/MM HH:mm" : "dd/MM/yyyy HH:mm", Ar).Replace(".", string.Empty);
    }

    /// <summary>Un campo de los argumentos hecho destinatarios: viene como texto suelto o como lista.</summary>
    public static List<MailDireccionDTO> Direcciones(JsonElement a, string nombre)
        => Lista(a, nombre)
            .SelectMany(x => x.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Select(x =>
            {
                // The last '<' is used, and only when the entry ends with '>'. Anything else is
                // taken whole as a bare address.
                var m = x.LastIndexOf('<');
                if (m < 0 || !x.EndsWith('>'))
                    return new MailDireccionDTO { Direccion = x };
                // Surrounding quotes on the display name are removed. An empty name is stored as
                // null, not "".
                var nombreVisible = x[..m].Trim().Trim('"').Trim();
                return new MailDireccionDTO { Direccion = x[(m + 1)..^1].Trim(), Nombre = nombreVisible.Length > 0 ? nombreVisible : null };
            })
            .ToList();

    /// <summary>Texto plano a HTML para enviar o responder: escapa el texto, convierte saltos a br
    /// y envuelve los links sueltos en anchor.</summary>
    public static string TextoAHtml(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        // Encoding happens before links are found, so any quote or angle bracket in the text
        // cannot leave the href attribute. In the encoded text every '&' starts an entity, and the
        // scan stops there.
        var e = WebUtility.HtmlEncode(texto.Replace("\r\n", "\n").TrimEnd());
        var builder = new System.Text.StringBuilder(e.Length + 64);
        var i = 0;
        while (i < e.Length)
        {
            var idx = e.IndexOf("http", i, StringComparison.Ordinal);
            var esquema = idx < 0 ? 0 : e.AsSpan(idx).StartsWith("https://") ? 8 : e.AsSpan(idx).StartsWith("http://") ? 7 : 0;
            if (idx < 0)
            {
                builder.Append(e, i, e.Length - i);
                break;
            }
            if (esquema == 0)
            {
                // A plain "http" without a scheme is copied as text, and the scan resumes right
                // after it.
                builder.Append(e, i, idx + 4 - i);
                i = idx + 4;
                continue;
            }
            var j = idx + esquema;
            while (j < e.Length && !char.IsWhiteSpace(e[j]) && e[j] is not '&')
                j++;
            builder.Append(e, i, idx - i);
            if (j == idx + esquema)
                builder.Append(e, idx, esquema);
            else
            {
                var url = e[idx..j];
                builder.Append("<a href=\"").Append(url).Append("\">").Append(url).Append("</a>");
            }
            i = j;
        }
        // Line breaks are converted last, after escaping, so the inserted <br> tags are not
        // themselves escaped.
        return $"<div style=\"font-family:Segoe UI,Calibri,Arial,sans-serif;font-size:11pt;\">{builder.ToString().Replace("\n", "<br>")}</div><br>";
    }

    public static string HtmlATexto(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var b = new StringBuilder(html.Length / 3);
        var pre = 0;
        var i = 0;
        while (i < html.Length)
        {
            var c = html[i];
            // A '<' not followed by a letter, '/', '!' or '?' is literal text, as in "a < b". It
            // passes through and is decoded later.
            if (c != '<' || i + 1 >= html.Length || !(char.IsAsciiLetter(html[i + 1]) || html[i + 1] is '/' or '!' or '?'))
            {
                // Outside <pre>, tabs and raw line breaks are only spacing in HTML, so they become
                // spaces. Line breaks come only from tags. Inside <pre> they are kept.
                b.Append(pre == 0 && c is '\t' or '\n' or '\r' ? ' ' : c);
                i++;
                continue;
            }
            // comentarios: se saltean enteros
            if (html.AsSpan(i).StartsWith("<!--"))
            {
                var fin = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = fin < 0 ? html.Length : fin + 3;
                continue;
            }
            var cierre = html.IndexOf('>', i + 1);
            // A tag that never closes drops everything after it.
            if (cierre < 0)
                break;

            var esCierre = html[i + 1] == '/';
            var ini = esCierre ? i + 2 : i + 1;
            var fin2 = ini;
            while (fin2 < cierre && char.IsAsciiLetterOrDigit(html[fin2]))
                fin2++;
            var tag = html[ini..fin2].ToLowerInvariant();
            i = cierre + 1;

            // style/script/head: lo de adentro es código, no texto
            if (!esCierre && tag is "style" or "script" or "head" or "title")
            {
                // If the matching close tag is missing, only the opening tag is skipped, and its
                // content is read as text.
                var e = html.IndexOf("</" + tag, i, StringComparison.OrdinalIgnoreCase);
                if (e >= 0)
                {
                    var f = html.IndexOf('>', e);
                    i = f < 0 ? html.Length : f + 1;
                }
                continue;
            }
            switch (tag)
            {
                case "pre":
                    // Nesting is counted, and a stray </pre> cannot push the count below zero.
                    pre = Math.Max(0, pre + (esCierre ? -1 : 1));
                    b.Append('\n');
                    continue;
                case "br": case "tr": case "hr": case "ul": case "ol":
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                case "p": case "table": case "blockquote":
                case "div":
                    b.Append('\n');
                    continue;
                case "li":
                    if (!esCierre) b.Append("\n- ");
                    continue;
                case "td": case "th":
                    // Cells are joined with " · ". The trailing separator on each row is trimmed
                    // below.
                    if (esCierre) b.Append(" · ");
                    continue;
            }
        }

        // Entities are decoded only after tags are removed, so an encoded "&lt;b&gt;" in the text
        // stays as text.
        var bruto = WebUtility.HtmlDecode(b.ToString());
        var limpio = new StringBuilder(bruto.Length);
        var vacio = true;
        foreach (var cruda in bruto.Split('\n'))
        {
            // Each line is collapsed and trimmed of table separators. A line that ends up empty
            // counts as blank.
            var linea = Colapsar(cruda).TrimEnd('·', ' ').Trim();
            if (linea.Length == 0)
            {
                // una sola línea vacía entre párrafos
                if (!vacio) limpio.Append('\n');
                vacio = true;
                continue;
            }
            limpio.Append(linea).Append('\n');
            vacio = false;
        }
        return limpio.ToString().Trim();
    }

    /// <summary>Los espacios de una línea, incluidos los de ancho cero, hechos uno solo entre palabras.</summary>
    private static string Colapsar(string linea)
    {
        var b = new StringBuilder(linea.Length);
        var espacio = false;
        foreach (var c in linea)
        {
            if (char.IsWhiteSpace(c) || c is '\u200B' or '\u200C' or '\u200D' or '\uFEFF')
            {
                espacio = true;
                continue;
            }
            // A space is emitted only between visible characters, so leading and trailing
            // whitespace disappears.
            if (espacio && b.Length > 0)
                b.Append(' ');
            espacio = false;
            b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>El texto hasta donde empieza lo citado (separadores, «De:/Enviado», «El … escribió:»),
    /// con un aviso; si no hay cita, el texto entero.</summary>
    public static string SinCitado(string texto)
    {
        var líneas = texto.Split('\n');
        // The search starts at the second line, so the reply's first line is never cut, even if it
        // looks like a quote header.
        for (var i = 1; i < líneas.Length; i++)
        {
            var l = líneas[i].Trim();
            var n = Normal(l) ?? string.Empty;
            if ((l.Length >= 10 && l.All(c => c == '_'))
                || (n.Contains("original message", StringComparison.Ordinal) && l.StartsWith("---", StringComparison.Ordinal))
                || (n.Contains("mensaje original", StringComparison.Ordinal) && l.StartsWith("---", StringComparison.Ordinal))
                || (n.StartsWith("el ", StringComparison.Ordinal) && n.EndsWith("escribio:", StringComparison.Ordinal))
                || (n.StartsWith("on ", StringComparison.Ordinal) && n.EndsWith("wrote:", StringComparison.Ordinal))
                || ((n.StartsWith("de:", StringComparison.Ordinal) || n.StartsWith("from:", StringComparison.Ordinal))
                    && líneas.Skip(i + 1).Take(4).Select(x => Normal(x.Trim()) ?? string.Empty)
                             .Any(x => x.StartsWith("enviado", StringComparison.Ordinal) || x.StartsWith("sent:", StringComparison.Ordinal)
                                       || x.StartsWith("fecha:", StringComparison.Ordinal) || x.StartsWith("date:", StringComparison.Ordinal))))
                return string.Join('\n', líneas.Take(i)).TrimEnd() + "\n[…lo citado, sacado]";
        }
        return texto;
    }

    /// <summary>El texto hasta el tope, cortado en un espacio si hay uno cerca, con un aviso de que sigue.</summary>
    public static string Recortar(string texto, int tope)
    {
        if (texto.Length <= tope)
            return texto;

        // The search for a space goes backward from the cap. It is used only if it lies past half
        // the cap. With a cap of 100 and the last space at 40, the cut falls at 100.
        var corte = texto.LastIndexOf(' ', tope);
        return texto[..(corte > tope / 2 ? corte : tope)].TrimEnd() + " […sigue: el resto está en el portal]";
    }

    /// <summary>Un tamaño en KB o MB.</summary>
    public static string Peso(long bytes) => bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1024d / 1024d:0.#} MB";
}
