using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuataTia.DTOs.Agenda;

public static class AgendaIcs
{
    /// <summary>
    /// Argentina is taken as a fixed UTC-3 with no daylight saving. Every DateTime passed in here
    /// is read as Argentina wall-clock time.
    /// </summary>
    private static readonly TimeSpan OffsetArgentina = TimeSpan.FromHours(-3);
    private const string Zona = "America/Argentina/Buenos_Aires";

    /// <summary>
    /// Subtracting a negative offset adds three hours. For example, 10:00 in Argentina becomes
    /// 13:00Z.
    /// </summary>
    private static string Utc(DateTime argentina) =>
        (argentina - OffsetArgentina).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// There is no Z suffix, so this value only makes sense next to a TZID parameter that names
    /// Zona.
    /// </summary>
    private static string Local(DateTime argentina) =>
        argentina.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);

    // Un evento por ítem, repetido los días que se pidieron, y si se
    // pidió, con su propio aviso.
    public static string Calendario(string nombre, IEnumerable<AgendaItemDTO> items, string urlAgenda)
    {
        // Components must appear in this order: the calendar header, then VTIMEZONE, then the
        // events. Each event refers by TZID to the zone defined above it.
        var sb = new StringBuilder();
        Linea(sb, "BEGIN:VCALENDAR");
        Linea(sb, "VERSION:2.0");
        Linea(sb, "PRODID:-//MelvaZa//Agenda//ES");
        Linea(sb, "CALSCALE:GREGORIAN");
        Linea(sb, "METHOD:PUBLISH");
        Linea(sb, $"X-WR-CALNAME:{Texto(nombre)}");
        Linea(sb, $"X-WR-TIMEZONE:{Zona}");
        // Cuánto espera el cliente antes de volver a pedir el archivo. Sin esto
        // toma lo que diga el servidor, que depende de cómo lo sirva cada uno.
        Linea(sb, "REFRESH-INTERVAL;VALUE=DURATION:PT15M");
        // This is the non-standard counterpart of REFRESH-INTERVAL. Both are kept at the same
        // value so the choice does not depend on which property a client reads.
        Linea(sb, "X-PUBLISHED-TTL:PT15M");
        ZonaHoraria(sb);
        foreach (var item in items)
            Evento(sb, item, urlAgenda);
        Linea(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    // Un ítem, como lo baja quien lo abrió desde un mail o un chat: el clic
    // lo lleva acá y recibe el archivo, no un portal que lo pide dos veces.
    public static string UnEvento(AgendaItemDTO item, string urlAgenda)
    {
        // This has no CALSCALE, no name and no refresh properties, because a single file is
        // imported once and never subscribed to.
        var sb = new StringBuilder();
        Linea(sb, "BEGIN:VCALENDAR");
        Linea(sb, "VERSION:2.0");
        Linea(sb, "PRODID:-//MelvaZa//Agenda//ES");
        Linea(sb, "METHOD:PUBLISH");
        ZonaHoraria(sb);
        Evento(sb, item, urlAgenda);
        Linea(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    // Una cita que se CONVOCA en vez de repartir: el archivo que llega sirve
    // para confirmar, proponer otra hora o excusarse. Sin METHOD, cuando se abre
    // es solo un evento y no hay a quién responderle.
    public static string Invitacion(AgendaItemDTO item, string organizador, string organizadorNombre, IEnumerable<string> invitados)
    {
        var sb = new StringBuilder();
        Linea(sb, "BEGIN:VCALENDAR");
        Linea(sb, "VERSION:2.0");
        Linea(sb, "PRODID:-//MelvaZa//Agenda//ES");
        Linea(sb, "METHOD:REQUEST");
        ZonaHoraria(sb);
        // Sin CN, el cliente muestra la dirección. Con CN, el nombre.
        Evento(sb, item, null, true, s =>
        {
            // The organizer address must not be null, since Trim is called on it directly. The
            // same applies to every entry in invitados.
            Linea(s, (string.IsNullOrWhiteSpace(organizadorNombre) ? "ORGANIZER" : $"ORGANIZER;CN={Parametro(organizadorNombre)}") + $":mailto:{organizador.Trim()}");
            foreach (var a in invitados)
                Linea(s, $"ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE:mailto:{a.Trim()}");
        });
        Linea(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    // El nombre entra entre comillas en un parámetro, así que no tiene
    // que traer comillas ni saltos de línea.
    private static string Parametro(string texto) =>
        "\"" + texto.Trim().Replace("\"", "'").Replace("\r", " ").Replace("\n", " ") + "\"";

    // El mismo evento con STATUS:CANCELLED: el cliente de cada uno lo borra de
    // su calendario solo. SEQUENCE sube para que gane sobre el que se mandó antes.
    public static string Cancelacion(AgendaItemDTO item, string organizador)
    {
        // The default duration must match Evento, otherwise the cancellation would describe a
        // different time slot than the event it removes.
        var ini = item.FechaHora;
        var fin = ini.AddMinutes(item.Duracion > 0 ? item.Duracion : 30);
        var sb = new StringBuilder();
        Linea(sb, "BEGIN:VCALENDAR");
        Linea(sb, "VERSION:2.0");
        Linea(sb, "PRODID:-//MelvaZa//Agenda//ES");
        Linea(sb, "METHOD:CANCEL");
        ZonaHoraria(sb);
        Linea(sb, "BEGIN:VEVENT");
        Linea(sb, $"UID:{Uid(item)}");
        // This is one above the number the event was last sent with. If it is equal or lower,
        // clients keep the previous version.
        Linea(sb, $"SEQUENCE:{item.Secuencia + 1}");
        // Adding the offset and then subtracting it again in Utc gives the current UTC time back.
        Linea(sb, $"DTSTAMP:{Utc(DateTime.UtcNow + OffsetArgentina)}");
        Linea(sb, $"DTSTART;TZID={Zona}:{Local(ini)}");
        Linea(sb, $"DTEND;TZID={Zona}:{Local(fin)}");
        // The same UID and RRULE are sent so the cancellation matches the whole series, not just
        // one occurrence.
        var regla = Regla(item);
        if (regla != null)
            Linea(sb, $"RRULE:{regla}");
        if (!string.IsNullOrWhiteSpace(organizador))
            Linea(sb, $"ORGANIZER:mailto:{organizador.Trim()}");
        Linea(sb, $"SUMMARY:{Texto(item.Titulo)}");
        Linea(sb, "STATUS:CANCELLED");
        Linea(sb, "END:VEVENT");
        Linea(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    private static void ZonaHoraria(StringBuilder sb)
    {
        // Horario fijo: la Argentina ya no cambia la hora.
        Linea(sb, "BEGIN:VTIMEZONE");
        Linea(sb, $"TZID:{Zona}");
        Linea(sb, $"X-LIC-LOCATION:{Zona}");
        Linea(sb, "BEGIN:STANDARD");
        Linea(sb, "TZOFFSETFROM:-0300");
        Linea(sb, "TZOFFSETTO:-0300");
        Linea(sb, "TZNAME:-03");
        Linea(sb, "DTSTART:19700101T000000");
        Linea(sb, "END:STANDARD");
        Linea(sb, "END:VTIMEZONE");
    }

    // Uno por ítem y de forma estable, así el mismo evento puede
    // actualizarse y no quedar duplicado. Numero es la referencia propia del
    // ítem; NumeroIcs, si está, la que ya identificó al evento antes.
    private static string Uid(AgendaItemDTO item)
    {
        // Zero or a negative value in NumeroIcs falls back to Numero, so an event that already has
        // an identifier keeps it.
        var n = item.NumeroIcs > 0 ? item.NumeroIcs : item.Numero;
        // Sin esto, el identificador es el mismo para dos empresas con el mismo
        // número de agenda. Quien suscribe a las dos, va y viene sobre sí mismo.
        var empresa = new string((item.Empresa ?? string.Empty).Trim().ToLowerInvariant()
            .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return empresa.Length == 0 ? $"sabio-agenda-{n}@melvaza" : $"sabio-agenda-{empresa}-{n}@melvaza";
    }

    private static void Evento(StringBuilder sb, AgendaItemDTO item, string? urlAgenda, bool alarma = true,
        Action<StringBuilder>? participantes = null)
    {
        var ini = item.FechaHora;
        // A duration of zero or less becomes 30 minutes, so DTEND is always after DTSTART.
        var fin = ini.AddMinutes(item.Duracion > 0 ? item.Duracion : 30);

        Linea(sb, "BEGIN:VEVENT");
        Linea(sb, $"UID:{Uid(item)}");
        Linea(sb, $"SEQUENCE:{item.Secuencia}");
        Linea(sb, $"DTSTAMP:{Utc(DateTime.UtcNow + OffsetArgentina)}");
        Linea(sb, $"DTSTART;TZID={Zona}:{Local(ini)}");
        Linea(sb, $"DTEND;TZID={Zona}:{Local(fin)}");

        var regla = Regla(item);
        if (regla != null)
            Linea(sb, $"RRULE:{regla}");

        // Completed items carry a check mark in the title, so the same feed shows them as done
        // without deleting them.
        Linea(sb, $"SUMMARY:{Texto((item.Hecho ? "✓ " : string.Empty) + item.Titulo)}");

        var descripcion = Descripcion(item, urlAgenda);
        if (descripcion.Length > 0)
            Linea(sb, $"DESCRIPTION:{Texto(descripcion)}");

        if (AgendaReglas.LinkValido(item.Link))
        {
            // The null-forgiving operator relies on LinkValido having returned true for this same
            // value.
            Linea(sb, $"URL:{item.Link!.Trim()}");
            Linea(sb, $"LOCATION:{Texto(item.Link.Trim())}");
        }

        // Attendees are written after the basic properties and before STATUS and VALARM, so they
        // stay inside this VEVENT.
        participantes?.Invoke(sb);

        Linea(sb, "STATUS:CONFIRMED");

        // Completed items get no reminder. A negative AvisoPrevio is clamped to 0, which means the
        // reminder fires at the start time.
        if (alarma && !item.Hecho)
        {
            Linea(sb, "BEGIN:VALARM");
            Linea(sb, "ACTION:DISPLAY");
            Linea(sb, $"DESCRIPTION:{Texto(item.Titulo)}");
            // A value of 15 gives TRIGGER:-PT15M, meaning the reminder fires fifteen minutes
            // before the start.
            Linea(sb, $"TRIGGER:-PT{Math.Max(0, item.AvisoPrevio)}M");
            Linea(sb, "END:VALARM");
        }

        Linea(sb, "END:VEVENT");
    }

    private static string Descripcion(AgendaItemDTO item, string? urlAgenda)
    {
        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(item.Notas))
            partes.Add(item.Notas.Trim());

        if (AgendaReglas.LinkValido(item.Link))
        {
            var reunion = AgendaReglas.Reunion(item.Link);
            partes.Add((reunion != null ? $"Unirse a {reunion}: " : "Link: ") + item.Link!.Trim());
        }

        // The "added by" note appears only when someone other than the recipient created the item
        // and that person's name is known.
        if (item.CreadoPor != item.Para && !string.IsNullOrWhiteSpace(item.CreadoPorNombre))
            partes.Add($"Te lo agendó {item.CreadoPorNombre}.");

        // Siempre el link al ítem en Sabio: un deep link en dos clics, el
        // evento en un costado y el mensaje o el chat al otro.
        if (!string.IsNullOrWhiteSpace(urlAgenda))
            partes.Add($"Abrirlo en Sabio: {urlAgenda.TrimEnd('/')}/agenda?item={item.Numero}");

        // Parts are separated by a blank line. Texto later turns each \n into the iCalendar escape
        // \n.
        return string.Join("\n\n", partes);
    }

    // Regla de repetición en formato RRULE de iCalendar.
    private static readonly string[] Dias = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    private static string? Regla(AgendaItemDTO item)
    {
        switch (item.Repeticion)
        {
            case AgendaRepeticion.Diaria:
                return "FREQ=DAILY";
            case AgendaRepeticion.DiasHabiles:
                return "FREQ=WEEKLY;BYDAY=MO,TU,WE,TH,FR";
            // A weekly repeat with no days selected falls through to default and does not repeat.
            // Out-of-range days are dropped, and repeats are removed.
            case AgendaRepeticion.Semanal when item.Dias.Count > 0:
                return "FREQ=WEEKLY;BYDAY=" + string.Join(",",
                    item.Dias.Where(d => d >= 0 && d <= 6).Distinct().Order().Select(d => Dias[d]));
            case AgendaRepeticion.Mensual:
                // Si cae el día 29, 30 o 31 no existe todos los meses, y el
                // cliente la saltea como si no hubiera. El último día del mes
                // se pide de otra forma, que todos entienden.
                return item.FechaHora.Day <= 28
                    ? $"FREQ=MONTHLY;BYMONTHDAY={item.FechaHora.Day}"
                    : "FREQ=MONTHLY;BYMONTHDAY=" + string.Join(",", Enumerable.Range(28, item.FechaHora.Day - 27)) + ";BYSETPOS=-1";
            case AgendaRepeticion.Anual:
                return "FREQ=YEARLY";
            default:
                return null;
        }
    }

    // El ítem en el calendario personal de quien lo recibió, por un click,
    // sin que suscriba a nada: la forma de gratis de dejarlo en el de todos.
    public static string Google(AgendaItemDTO item, string? urlAgenda)
    {
        var ini = item.FechaHora;
        var fin = ini.AddMinutes(item.Duracion > 0 ? item.Duracion : 30);
        // Dates go out as local time without Z, and ctz tells the service how to read them.
        var url = "https://calendar.google.com/calendar/render?action=TEMPLATE"
                + $"&text={Uri.EscapeDataString(item.Titulo)}"
                + $"&dates={Local(ini)}/{Local(fin)}"
                + $"&ctz={Uri.EscapeDataString(Zona)}"
                + $"&details={Uri.EscapeDataString(Descripcion(item, urlAgenda))}";
        // The repeat rule is shared with the .ics file, so both ways of adding the item repeat the
        // same way.
        var regla = Regla(item);
        if (regla != null)
            url += $"&recur={Uri.EscapeDataString("RRULE:" + regla)}";
        if (AgendaReglas.LinkValido(item.Link))
            url += $"&location={Uri.EscapeDataString(item.Link!.Trim())}";
        return url;
    }

    public static string Outlook(AgendaItemDTO item, string? urlAgenda)
    {
        // En la zona de la Argentina Outlook lo muestra corrido tres horas.
        // Para todos lados lo mandamos en UTC, que ya trae su propia zona.
        static string Iso(DateTime argentina) =>
            (argentina - OffsetArgentina).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        var ini = item.FechaHora;
        var fin = ini.AddMinutes(item.Duracion > 0 ? item.Duracion : 30);
        // This link carries no repeat rule, so an item added this way appears only once.
        var url = "https://outlook.live.com/calendar/0/deeplink/compose?path=%2Fcalendar%2Faction%2Fcompose&rru=addevent"
                + $"&subject={Uri.EscapeDataString(item.Titulo)}"
                + $"&startdt={Uri.EscapeDataString(Iso(ini))}"
                + $"&enddt={Uri.EscapeDataString(Iso(fin))}"
                + $"&body={Uri.EscapeDataString(Descripcion(item, urlAgenda))}";
        if (AgendaReglas.LinkValido(item.Link))
            url += $"&location={Uri.EscapeDataString(item.Link!.Trim())}";
        return url;
    }

    // Formato iCalendar: barras invertidas, punto y coma y coma se escapan.
    private static string Texto(string t) =>
        (t ?? string.Empty).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\n").Replace("\n", "\\n");

    private static void Linea(StringBuilder sb, string linea)
    {
        // Las líneas largas se cortan; la continuación empieza con un espacio.
        var primera = true;
        // The limit counts characters, not bytes. A 150-character line becomes 73 characters, then
        // a space plus 73, then a space plus 4.
        while (linea.Length > 73)
        {
            var corte = 73;
            // The cut never separates a surrogate pair, so an emoji is not split across two lines.
            if (char.IsHighSurrogate(linea[corte - 1]))
                corte--;
            sb.Append(primera ? string.Empty : " ").Append(linea[..corte]).Append("\r\n");
            linea = linea[corte..];
            primera = false;
        }
        sb.Append(primera ? string.Empty : " ").Append(linea).Append("\r\n");
    }
}
