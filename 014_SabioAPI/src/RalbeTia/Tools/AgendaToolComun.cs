/*
 * Shared helpers for the agenda tools, which turn loosely worded model arguments into agenda
 * values and build the text the model gets back. The flow is: Cortar decides whether a tool may
 * run at all. The parsers (Fecha, FechaDicha, Hora, Repeticion, Dias, Color) turn Spanish phrases
 * into dates, times and enum values. Personas, Grupos and VinculosAsync resolve names against the
 * loaded users, groups and searchable records. VideollamadaAsync, AdjuntarAsync and the mail
 * checks add the extras, and Linea and EmitirAsync report the outcome. Every text comparison goes
 * through Normal first, which is why the static tables below hold lowercase, accentless words.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SabioAPI.Services;
using SabioAPI.Services.Agenda;
using SabioAPI.Services.Cubos;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Multimodal;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Holds no mutable state. Its only shared data are the readonly lookup tables, so every member
    /// can be called concurrently and in any order.
    /// </summary>
    internal static class AgendaToolComun
    {
        /// <summary>
        /// Suffix appended to a tool's result. It tells the model to reply with a single bold
        /// sentence, because the portal card already shows the event's details.
        /// </summary>
        public const string CierreTarjeta = "\n\nLa tarjeta del portal ya muestra el evento completo, con Deshacer. Tu respuesta: UNA " +
            "oración en negrita que diga qué quedó hecho, con el día y la hora como los devolvió esta tool " +
            "(\"mañana, viernes 3/10, a las 10:00\"), y lo que no se pudo, si algo. Sin listas de fecha, hora " +
            "ni personas, y sin bloques sabio-view.";

        /// <summary>
        /// The es-AR culture is used for every formatted date in this class, so weekday and month
        /// names come out in Spanish.
        /// </summary>
        public static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
        /// <summary>
        /// Position plus one is the month number. Entries have no accents so they compare directly
        /// with Normal output.
        /// </summary>
        private static readonly string[] Meses =
            ["enero", "febrero", "marzo", "abril", "mayo", "junio", "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre"];
        /// <summary>
        /// Position equals the DayOfWeek value (Sunday = 0), so (int)date.DayOfWeek indexes this
        /// array. Accents are left out to match Normal output, e.g. "miercoles".
        /// </summary>
        private static readonly string[] NombresDias = ["domingo", "lunes", "martes", "miercoles", "jueves", "viernes", "sabado"];

        /// <summary>
        /// Local "now", computed by CubosService.AhoraArgentina from UTC. Linea uses it for its
        /// overdue and in-progress labels.
        /// </summary>
        public static DateTime Ahora() => CubosService.AhoraArgentina(DateTime.UtcNow);

        /// <summary>
        /// Full weekday name, then day/month/year and 24-hour time, all in es-AR.
        /// </summary>
        public static string AhoraTexto() => Ahora().ToString("dddd dd/MM/yyyy HH:mm", Ar);

        // --- cortes y helpers ---

        public static ToolResult? Cortar(AgendaSelrovikService selrovik, ToolExecutionContext context, bool graba)
        {
            // Returning null means "go ahead"; any other value is the error result the tool should
            // return as is. The enabled check applies to every tool.
            if (!selrovik.Habilitada)
                return ToolResult.Error("La Agenda no está habilitada en esta instalación: no hay agenda para manejar.");
            // Only writing tools (graba = true) are blocked while the turn is querying another
            // company; reads still pass.
            if (graba && context.Principal.ConsultaOtraEmpresa)
                return ToolResult.Error("Este turno está consultando otra empresa. La agenda se maneja en la empresa de la sesión.");
            return null;
        }

        /// <summary>
        /// Accepts either a JSON array or a comma-separated string. For example, "ana, luis" and
        /// ["ana"," luis "] both give ["ana","luis"]. Non-string array items keep their raw JSON
        /// text, blank entries are dropped, and a missing property or a non-object argument gives
        /// an empty list rather than null.
        /// </summary>
        public static List<string> Lista(JsonElement a, string nombre)
        {
            if (a.ValueKind != JsonValueKind.Object || !a.TryGetProperty(nombre, out var campo)) return [];
            return campo.ValueKind switch
            {
                JsonValueKind.Array => campo.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.ToString())
                                           .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToList(),
                JsonValueKind.String => string.IsNullOrWhiteSpace(campo.GetString()) ? [] : campo.GetString()!
                                              .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
                _ => [],
            };
        }

        /// <summary>
        /// An explicit JSON null counts as absent, so a tool can tell "not sent" from "sent with a
        /// value" before reading it.
        /// </summary>
        public static bool Tiene(JsonElement a, string nombre) =>
            a.ValueKind == JsonValueKind.Object && a.TryGetProperty(nombre, out var campo) && campo.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;

        /// <summary>
        /// Accepts only an exact yyyy-MM-dd date after trimming. Null, blank or any other layout
        /// gives null.
        /// </summary>
        public static DateTime? Fecha(string? texto) =>
            DateTime.TryParseExact(texto?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : null;

        /// <summary>
        /// «el primero», «el 15», «el jueves», «mañana», «15/10»… → fecha, contra hoy. El modelo
        /// no calcula fechas (no sabe qué día cae «el primero»): para eso hay una máquina. «El primero» es el
        /// próximo día 1 y «el X» es el próximo día X que todavía no pasó.
        /// </summary>
        public static DateTime? FechaDicha(string? texto, DateTime hoy)
        {
            // Time of day is dropped so that every comparison against today is date-only.
            hoy = hoy.Date;
            // An ISO date wins outright, so a model that already resolved the day bypasses all the
            // phrase rules below.
            if (Fecha(texto) is { } iso) return iso;
            // Normal lowercases the text and strips accents, so "Mañana" and "miércoles" arrive as
            // "manana" and "miercoles", which is what the literals below expect.
            var s = Normal(texto);
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Ordinal marks, commas and dots become spaces. That way "1º", "jueves, 15" and "15."
            // split into clean words.
            s = s.Replace('º', ' ').Replace('°', ' ').Replace(",", " ").Replace(".", " ");
            var p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

            // En el número: «en 30 dias», «dentro de 2 semanas».
            if (p.Count >= 2 && p[0] is "en" or "dentro")
            {
                // Connector words are removed, so "dentro de 2 semanas" leaves ["2","semanas"] and
                // "en un dia" leaves ["un","dia"].
                var cantP = p.Where(x => x is not ("en" or "dentro" or "de")).ToList();
                int? cant = cantP.Count == 0 ? null : cantP[0] is "un" or "una" ? 1 : int.TryParse(cantP[0], out var n) ? n : null;
                // Only an amount from 1 to 399 followed by exactly one unit word is taken. For
                // example, "en 30 dias" gives today + 30 and "dentro de 2 semanas" gives today +
                // 14. Anything else falls through to the other rules.
                if (cant is { } n2 && n2 > 0 && n2 < 400 && cantP.Count == 2)
                {
                    if (cantP[1] is "dia" or "dias") return hoy.AddDays(n2);
                    if (cantP[1] is "semana" or "semanas") return hoy.AddDays(7 * n2);
                }
            }

            // «la semana que viene», «el martes de la semana próxima»: el lunes de la semana siguiente, o ese día de ella.
            var semanaQueViene = p.Contains("semana") && (p.Contains("viene") || p.Contains("proxima") || p.Contains("siguiente") || p.Contains("otra"));
            // Filler words are removed before matching. In a next-week phrase the words naming the
            // week go too, so "el martes de la semana que viene" leaves just ["martes"].
            var palabras = p
                .Where(w => w is not ("el" or "la" or "de" or "este" or "esta" or "proximo" or "proxima" or "que" or "dia" or "del" or "viene"))
                .Where(w => !semanaQueViene || w is not ("semana" or "siguiente" or "otra")).ToList();
            if (semanaQueViene)
            {
                // Days until the coming Monday. On a Wednesday (3) this is (8 − 3) % 7 = 5. On a
                // Sunday it is 1. On a Monday it is 0, which the next line turns into 7 so that
                // "next week" never means today.
                var primero = (8 - (int)hoy.DayOfWeek) % 7;
                var lunes = hoy.AddDays(primero <= 0 ? 7 : primero);
                // A bare "la semana que viene" means that Monday.
                if (palabras.Count == 0) return lunes;
                // A single weekday word or its prefix of three or more letters picks that day of
                // the following week. The offset (index + 6) % 7 puts lunes at +0, martes at +1
                // and domingo at +6, so Sunday closes the week. Any other leftover word makes the
                // phrase unreadable and gives null.
                if (palabras.Count == 1
                    && Array.FindIndex(NombresDias, d => d == palabras[0] || palabras[0].Length >= 3 && d.StartsWith(palabras[0], StringComparison.Ordinal)) is var s0 and >= 0)
                    return lunes.AddDays((s0 + 6) % 7);
                return null;
            }

            // «lunes 10»: el número manda; el día de la semana se controla aparte.
            if (DiaDeSemanaConNumero(palabras) >= 0) palabras.RemoveAt(0);
            var palabra = string.Join(' ', palabras);
            if (palabra is "hoy") return hoy;
            if (palabra is "manana") return hoy.AddDays(1);
            if (palabra is "pasado manana") return hoy.AddDays(2);

            // A lone weekday, written in full or as a prefix of three or more letters ("jue"),
            // means the next occurrence of that day.
            if (palabras.Count == 1)
            {
                var diaSemana = Array.FindIndex(NombresDias, d => d == palabras[0] || palabras[0].Length >= 3 && d.StartsWith(palabras[0], StringComparison.Ordinal));
                if (diaSemana >= 0 && !int.TryParse(palabras[0], out _))
                {
                    // Days ahead to that weekday. Today Thursday (4) and "lunes" (1) gives (1 − 4
                    // + 7) % 7 = 4. A result of 0 (naming today's weekday) becomes 7, so it always
                    // lands in the future.
                    var en = ((diaSemana - (int)hoy.DayOfWeek) + 7) % 7;
                    return hoy.AddDays(en == 0 ? 7 : en);
                }
            }

            // Numeric dates are read day first, then month, with '-' treated like '/', so "15-10"
            // equals "15/10".
            var partes = palabra.Replace('-', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (partes.Length is 2 or 3 && int.TryParse(partes[0], out var aver) && int.TryParse(partes[1], out var mer))
            {
                // A third part under 100 is taken as 2000 plus that number ("25" gives 2025); 100
                // or more is used as the year itself. Without a third part the current year is
                // used.
                var ayer = partes.Length == 3 && int.TryParse(partes[2], out var ayer2) ? ayer2 >= 100 ? ayer2 : 2000 + ayer2 : hoy.Year;
                // Impossible dates such as 31/4 give null instead of rolling over into the next
                // month.
                if (!Valida(ayer, mer, aver, out var suyo)) return null;
                // When no year was given and the date has already passed this year, the same day
                // next year is used. For example, on 20/10, "15/10" gives 15/10 of next year. If
                // next year lacks that day (29/2), this year's date is kept.
                return partes.Length == 2 && suyo < hoy && Valida(ayer + 1, mer, aver, out var suyo2) ? suyo2 : suyo;
            }

            // Word dates such as "1 de octubre" reach this point as ["1","octubre"]. The last day
            // and month word seen win.
            int? dia = null, mes = null;
            foreach (var w in palabras)
            {
                if (w is "primero" or "1ro" or "uno") { dia = 1; continue; }
                // Trailing 'r' and 'o' letters are cut before parsing, so an ordinal like "3ro"
                // reads as 3. Only values from 1 to 31 count as a day.
                if (int.TryParse(w.TrimEnd('r', 'o'), out var d2) && d2 is >= 1 and <= 31) { dia = d2; continue; }
                if (Array.FindIndex(Meses, m => m == w || w == "setiembre" && m == "septiembre") is var mi and >= 0) { mes = mi + 1; continue; }
                // Any word that is neither a day nor a month rejects the whole phrase, rather than
                // guessing from part of it.
                return null;
            }
            // A month with no day, e.g. "octubre" alone, is not a date.
            if (dia is not { } d) return null;
            if (mes is { } m)
            {
                if (!Valida(hoy.Year, m, d, out var este)) return null;
                // A named month that has already passed this year moves to next year, the same
                // rule as numeric dates without a year.
                return este < hoy && Valida(hoy.Year + 1, m, d, out var proximo) ? proximo : este;
            }
            // Sin mes: el próximo día N, el primero que tenga en el calendario.
            for (var i = 0; i < 13; i++)
            {
                // With only a day number, the current month and the next twelve are tried in
                // order, and the first real date not before today is taken. For example, on 5/11,
                // "el 31" skips November, which has 30 days, and gives 31/12; "el 15" on 20/10
                // gives 15/11.
                var cand = hoy.AddMonths(i);
                if (Valida(cand.Year, cand.Month, d, out var f) && f >= hoy) return f;
            }
            return null;
        }

        /// <summary>
        /// «lunes 10», «lunes primero»: devuelve el día de la semana, o -1 si no calza el patrón
        /// día de la semana seguido de un número.
        /// </summary>
        private static int DiaDeSemanaConNumero(IReadOnlyList<string> palabras)
        {
            // Matches a weekday followed by a number: the second word must start with a digit or
            // be "primero" or "uno". Unlike the lone-weekday rule in FechaDicha, the weekday here
            // must be spelled in full, not as a prefix. The result is a DayOfWeek value.
            if (palabras.Count < 2 || palabras[1].Length == 0) return -1;
            var n = palabras[1];
            if (!char.IsDigit(n[0]) && n is not ("primero" or "uno")) return -1;
            return Array.FindIndex(NombresDias, d => d == palabras[0]);
        }

        /// <summary>
        /// «lunes 10» cuando el 10 no cae lunes: devuelve el aviso para que el modelo pregunte cuál con
        /// <c>elegir</c>; null si coinciden o si no hay día de la semana con número.
        /// </summary>
        public static string? DiaDeSemanaQueNoCoincide(string texto, DateTime fecha)
        {
            // Applies the same lowercase, accent and filler-word cleanup as FechaDicha, so both
            // methods see the same word list for the same text.
            var n = (Normal(texto) ?? string.Empty).Replace(",", " ").Replace(".", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w is not ("el" or "la" or "de" or "este" or "esta" or "proximo" or "proxima" or "que" or "dia" or "del" or "viene")).ToList();
            var dicho = DiaDeSemanaConNumero(n);
            // Null when there is no "weekday + number" pattern, or when the resolved date does
            // fall on that weekday.
            if (dicho < 0 || dicho == (int)fecha.DayOfWeek) return null;
            // Forward distance, from 0 to 6, from the resolved date to the named weekday. The
            // double modulo keeps a negative difference in range.
            var delta = (((dicho - (int)fecha.DayOfWeek) % 7) + 7) % 7;
            // Offers the nearest such weekday, within three days either way. For example, the date
            // falls on a Wednesday (3) and the user said lunes (1): delta = 5, which is more than
            // 3, so it goes back 2 days to the Monday before. With viernes, delta = 2, so it goes
            // to the Friday after.
            var mas = fecha.AddDays(delta > 3 ? delta - 7 : delta);
            // The message tells the model to offer both dates through elegir, keyed as yyyy-MM-dd,
            // so the user's choice can be passed straight back to Fecha.
            return $"«{texto}» no cierra: el {fecha.ToString("d/M", Ar)} cae {fecha.ToString("dddd", Ar)} y el {NombresDias[dicho]} más " +
                $"cercano es el {DiaTexto(mas)}. Preguntale cuál con `elegir` (una opción por fecha, con id yyyy-MM-dd) y " +
                "volvé a llamar con la elegida.";
        }

        /// <summary>
        /// Checks that the month is 1–12 and the day fits that month before building the DateTime.
        /// When it returns false, fecha is left at default.
        /// </summary>
        private static bool Valida(int anio, int mes, int dia, out DateTime fecha)
        {
            fecha = default;
            // The year is clamped only for the DaysInMonth lookup, which accepts years 1 to 9999.
            if (mes is < 1 or > 12 || dia < 1 || dia > DateTime.DaysInMonth(Math.Clamp(anio, 1, 9999), mes)) return false;
            fecha = new DateTime(anio, mes, dia);
            return true;
        }

        /// <summary>
        /// Weekday name plus day/month without leading zeros, in es-AR. This is the form the
        /// returned messages use.
        /// </summary>
        public static string DiaTexto(DateTime d) => d.ToString("dddd d/M", Ar);

        // «14:30», «5 de la tarde», «9»: los tres que devuelve un turno en lenguaje natural.
        public static TimeSpan? Hora(string? texto)
        {
            // Unit words are removed first, so "14 hs" and "9 horas" reduce to bare numbers.
            var s = Normal(texto)?.Replace("hs", string.Empty).Replace("horas", string.Empty).Replace("hora", string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;
            // The afternoon/evening flag is read before the phrases are erased, because the next
            // step removes the words it relies on.
            var pm = s.Contains("tarde") || s.Contains("noche") || s.EndsWith("pm", StringComparison.Ordinal);
            // Turns spoken forms into h:mm. For example, "9 y media" gives "9:30", "14h30" and
            // "14.30" give "14:30", and "14h" loses its trailing ':' and becomes "14".
            s = s.Replace("de la manana", string.Empty).Replace("de la tarde", string.Empty).Replace("de la noche", string.Empty)
                 .Replace("am", string.Empty).Replace("pm", string.Empty).Replace(" y media", ":30").Replace(" y cuarto", ":15")
                 .Replace('.', ':').Replace('h', ':').Trim().TrimEnd(':').Replace(" ", string.Empty);
            // A bare hour gets ":00", so "9" parses as 09:00.
            if (!s.Contains(':')) s += ":00";
            // Results of 24 hours or more are rejected, so only a time of day comes back.
            if (!TimeSpan.TryParseExact(s, ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var t) || t >= TimeSpan.FromDays(1)) return null;
            // Only hours under 12 are moved to the afternoon. "5 de la tarde" gives 17:00, while
            // "17 de la tarde" stays 17:00.
            return pm && t.Hours < 12 ? t.Add(TimeSpan.FromHours(12)) : t;
        }

        /// <summary>
        /// Null or empty text gives null, meaning no repetition was asked for. Unrecognized text
        /// gives the enum value −1, so a caller can tell a bad value apart from an absent one. The
        /// input is normalized first, so "Días hábiles" matches "dias habiles".
        /// </summary>
        public static AgendaRepeticion? Repeticion(string? texto) => Normal(texto) switch
        {
            null or "" => null,
            "nunca" or "no" or "una vez" or "ninguna" => AgendaRepeticion.Nunca,
            "diaria" or "diario" or "todos los dias" => AgendaRepeticion.Diaria,
            "habiles" or "dias habiles" or "dias_habiles" or "lunes a viernes" => AgendaRepeticion.DiasHabiles,
            "semanal" or "semana" => AgendaRepeticion.Semanal,
            "mensual" or "mes" => AgendaRepeticion.Mensual,
            "anual" or "año" or "ano" => AgendaRepeticion.Anual,
            _ => (AgendaRepeticion)(-1),
        };

        /// <summary>
        /// Converts weekday names to DayOfWeek numbers, sorted and without duplicates. Each entry
        /// matches on its first two or three letters as a prefix, so "mié", "mier" and "miercoles"
        /// all give 3.
        /// </summary>
        public static List<int>? Dias(List<string> dias)
        {
            var numeros = new List<int>();
            foreach (var raw in dias)
            {
                var d = Normal(raw) ?? string.Empty;
                // Entries shorter than two letters use "~", which starts no weekday name, so they
                // fail instead of matching the first day in the list.
                var n = Array.FindIndex(NombresDias, x => x.StartsWith(d.Length >= 2 ? d[..Math.Min(d.Length, 3)] : "~", StringComparison.Ordinal));
                // One unrecognized name makes the whole list null, so a caller can reject it
                // instead of silently saving fewer days. An empty input gives an empty list.
                if (n < 0) return null;
                numeros.Add(n);
            }
            return numeros.Distinct().Order().ToList();
        }

        public static string? Color(string? texto)
        {
            // A value AgendaColores.Valido accepts is used as is. Only after that is the text
            // treated as a color name.
            var directo = AgendaColores.Valido(texto);
            if (directo is not null) return directo;
            var s = Normal(texto);
            // A spoken name is looked up in Colores to get an index into AgendaColores.Paleta. An
            // unknown name gives null.
            return s is not null && Colores.TryGetValue(s, out var i) ? AgendaColores.Paleta[i] : null;
        }

        /// <summary>
        /// El color en lenguaje natural —«ámbar», no «#c79100»—, que <see cref="Color"/> entiende de vuelta.
        /// </summary>
        public static string NombreColor(string hex)
        {
            // Palette values are compared case-insensitively. AgendaColores.Nombres is read at the
            // same index, so it must stay in step with Paleta.
            var i = Array.FindIndex(AgendaColores.Paleta, c => string.Equals(c, hex, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? "el de siempre" : AgendaColores.Nombres[i].ToLowerInvariant();
        }

        /// <summary>
        /// Maps normalized color words, including synonyms, to indexes in AgendaColores.Paleta.
        /// Keys must be lowercase and accentless, because lookups use Normal output and an ordinal
        /// comparer.
        /// </summary>
        private static readonly Dictionary<string, int> Colores = new(StringComparer.Ordinal)
        {
            ["indigo"] = 0, ["azul"] = 0, ["cielo"] = 1, ["celeste"] = 1, ["esmeralda"] = 2, ["verde"] = 2,
            ["ambar"] = 3, ["amarillo"] = 3, ["dorado"] = 3, ["rosa"] = 4, ["fucsia"] = 4, ["rosado"] = 4,
            ["violeta"] = 5, ["morado"] = 5, ["lila"] = 5, ["purpura"] = 5, ["naranja"] = 6, ["anaranjado"] = 6,
            ["turquesa"] = 7, ["cian"] = 7, ["aguamarina"] = 7, ["rojo"] = 8, ["bordo"] = 8, ["pizarra"] = 9, ["gris"] = 9,
        };

        // Minúsculas y sin tildes, para comparar lo que se dice con lo que está cargado.
        public static string? Normal(string? texto)
        {
            // Null stays null, so callers can still tell "nothing said" apart from an empty
            // string.
            if (texto is null) return null;
            var sb = new StringBuilder();
            // FormD splits each accented letter into a base letter and a combining mark, and the
            // marks are dropped. So "ñ" becomes "n" and "é" becomes "e", which is why literals
            // such as "manana" and "ano" appear throughout.
            foreach (var ch in texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Las personas pedidas, por «yo», número o nombre, contra los usuarios habilitados. Cada palabra dicha
        /// calza por el comienzo de una parte del nombre o, si no alcanza, con una letra de diferencia (dos en
        /// palabras largas). Si quedan varias, devuelve el error para que el modelo pregunte con <c>elegir</c>.
        /// </summary>
        public static (List<int> Numeros, string? Error, List<string> Notas) Personas(List<string> pedidas, AgendaDTO datos)
        {
            // Each request adds a user number or a note. A blocking problem returns at once with
            // an empty list and an error, so the caller saves nothing for anyone.
            var nums = new List<int>();
            var notas = new List<string>();
            foreach (var raw in pedidas)
            {
                // Entries are assumed non-null. A leading # or @ is dropped, so "#12" is read as
                // user 12.
                var hilo = Normal(raw)!.TrimStart('#', '@');
                // Self references resolve to the current user and need no delegation permission.
                if (hilo is "yo" or "mi" or "me" or "vos" or "a mi" or "conmigo") { nums.Add(datos.Usuario); continue; }
                if (int.TryParse(hilo, out var num))
                {
                    // A number is accepted for the current user or any enabled user; another
                    // user's number also needs the delegation permission.
                    if (num != datos.Usuario && datos.Usuarios.All(u => u.Numero != num))
                        return ([], $"No hay un usuario habilitado con el número {num}.", notas);
                    if (num != datos.Usuario && !datos.PuedeDelegar)
                        return ([], "Este usuario no tiene el permiso «Agenda: recordar a otros y otros mails»: sólo puede agendarse " +
                            "cosas a sí mismo. Decíselo; no lo intentes de nuevo con otra persona.", notas);
                    nums.Add(num);
                    continue;
                }
                // Agendarle a otro pide el permiso «Agenda: recordar a otros y otros mails». Se dice claro,
                // para que el modelo no lo reintente con otra persona.
                if (!datos.PuedeDelegar)
                    return ([], "Este usuario no tiene el permiso «Agenda: recordar a otros y otros mails»: sólo puede agendarse " +
                        "cosas a sí mismo. Decíselo; no lo intentes de nuevo con otra persona.", notas);
                // La palabra del medio (de, la, el, al…) y las de una sola letra no son parte del nombre.
                var palabras = hilo.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(w => w.Length > 1 && w is not ("de" or "la" or "el" or "al" or "del" or "los" or "las" or "con" or "y" or "para")).ToList();
                // A name made only of connectors or one-letter words becomes a note, not an error,
                // and the loop goes on to the next request.
                if (palabras.Count == 0) { notas.Add($"«{raw}» no es usuario del sistema: no se lo mandé"); continue; }
                // For each user, the normalized name is split on spaces and commas. The code
                // counts how many spoken words match some part of it through Parecida, and records
                // whether the first spoken word matches. Users with no matching word are dropped.
                var bien = datos.Usuarios.Select(u => (Usuario: u, Partes: Normal(u.Nombre)!.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)))
                    .Select(x => (x.Usuario, Palabras: palabras.Count(w => x.Partes.Any(parte => Parecida(parte, w))), Primero: x.Partes.Any(parte => Parecida(parte, palabras[0]))))
                    .Where(x => x.Palabras > 0).ToList();
                // Users whose name matches every spoken word. For example, "juan per" against
                // "Pérez, Juan Carlos" matches both "juan" and "perez".
                var contenidos = bien.Where(x => x.Palabras == palabras.Count).Select(x => x.Usuario).ToList();
                if (contenidos.Count > 1)
                {
                    // Several full matches are narrowed to the one whose whole normalized name
                    // equals the request, when exactly one does.
                    var exactos = contenidos.Where(u => Normal(u.Nombre) == hilo).ToList();
                    if (exactos.Count == 1) contenidos = exactos;
                }
                if (contenidos.Count == 1) { nums.Add(contenidos[0].Numero); continue; }
                // Ambiguous requests stop the whole call. The message lists up to eight candidates
                // with their numbers so the model can offer them through elegir.
                if (contenidos.Count > 1)
                    return ([], $"«{raw}» coincide con varias personas: {string.Join(", ", contenidos.Take(8).Select(u => $"{u.Nombre} (#{u.Numero})"))}. No elijas: llamá `elegir` con el número como id y el nombre como texto, y volvé a llamar con el número elegido.", notas);
                // Fallback when no user matched every word. Among users whose name matches the
                // first spoken word, it takes the group with the most matched words.
                var mejor = bien.Where(x => x.Primero).GroupBy(x => x.Palabras).OrderByDescending(g => g.Key).FirstOrDefault();
                var cand = mejor?.Select(x => x.Usuario).ToList() ?? [];
                // A single partial match is accepted, but a note records the interpretation so the
                // reply can mention it.
                if (cand.Count == 1) { nums.Add(cand[0].Numero); notas.Add($"tomé «{raw}» como {cand[0].Nombre}"); continue; }
                if (cand.Count > 1)
                    return ([], $"«{raw}» puede ser: {string.Join(", ", cand.Take(8).Select(u => $"{u.Nombre} (#{u.Numero})"))}. No elijas: llamá `elegir` con el número como id y el nombre como texto, y volvé a llamar con el número elegido.", notas);
                notas.Add($"«{raw}» no es usuario del sistema: no se lo mandé");
            }
            // Duplicates, for example "yo" plus the user's own number, are removed while keeping
            // first-seen order.
            return (nums.Distinct().ToList(), null, notas);
        }

        // Un compañero nombrado en `cliente`: si no hay cliente atado ni sugerido y el nombre es, sin dudas, otro usuario.
        public static int? CompaneroEnCliente(JsonElement a, AgendaDTO datos, IReadOnlyList<AgendaVinculoItemDTO> vinculos,
            IReadOnlyCollection<AgendaVinculoItemDTO> sugeridos)
        {
            // The "cliente" argument is read as a coworker only when it is non-numeric, the user
            // may delegate, no client link exists yet, and no client suggestions are pending.
            var cliente = ToolArguments.GetString(a, "cliente")?.Trim();
            if (string.IsNullOrEmpty(cliente) || int.TryParse(cliente, out _) || !datos.PuedeDelegar
                || vinculos.Any(v => v.Tipo == AgendaVinculo.Cliente) || sugeridos.Count > 0)
                return null;
            var (nums, error, notas) = Personas([cliente], datos);
            // Personas is reused, but only a clean, unambiguous match counts. An error, any note
            // (a partial match or a miss), more or fewer than one user, or the current user all
            // give null.
            if (error is not null || notas.Count != 0 || nums.Count != 1 || nums[0] == datos.Usuario) return null;
            return nums[0];
        }

        public static string? SinMail(AgendaItemDTO item, AgendaGuardarRequestDTO pedido, int yo)
        {
            // Only relevant when the notice goes by mail to the people as well.
            if (!pedido.PorMail || !pedido.MailPersonas) return null;
            // The current user is skipped. Listed are team members with a blank mail.
            var sinMail = item.Equipo.Where(e => e.Usuario != yo && string.IsNullOrWhiteSpace(e.Mail)).Select(e => e.Nombre).ToList();
            if (sinMail.Count == 0) return null;
            // Builds a singular or plural sentence, e.g. two names joined with " y " take the
            // plural verb.
            return $"{string.Join(" y ", sinMail)} no {(sinMail.Count == 1 ? "tiene" : "tienen")} mail cargado: le{(sinMail.Count == 1 ? "" : "s")} llega sólo en la agenda y al celular";
        }

        public static List<string> MailsDeAfuera(IEnumerable<string> mails, AgendaDTO datos)
        {
            // Internal addresses are every user's mail plus the current user's, trimmed and
            // compared case-insensitively.
            var internos = datos.Usuarios.Select(u => u.Mail).Append(datos.MiMail)
                .Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m!.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Returns the trimmed, non-empty, external addresses, without case-insensitive
            // duplicates, in input order.
            return mails.Select(m => m.Trim()).Where(m => m.Length > 0 && !internos.Contains(m))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static ToolResult? ConfirmarMailsDeAfuera(IEleccionPendiente elecciones, ToolExecutionContext context, string tool,
            IReadOnlyList<string> afuera, string titulo, string huella)
        {
            // Nothing to confirm gives null, and the tool goes on.
            if (afuera.Count == 0) return null;
            // Lowercasing and sorting make the same set of addresses produce the same signature
            // regardless of order or case. Appending huella ties the signature to that particular
            // event.
            var firma = string.Join("|", afuera.Select(m => m.ToLowerInvariant()).Order()) + "|" + huella;
            // The confirmation key is the tool name plus the first 10 hex characters of the
            // signature's SHA-256. Changing the addresses or huella therefore yields a new key.
            var clave = tool + ":mails:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(firma)))[..10];
            // The key and a readable description of the sending are handed to
            // ConfirmacionHumana.Exigir, and its result is returned as is.
            return ConfirmacionHumana.Exigir(elecciones, context, clave,
                $"mandar el aviso de «{titulo}» por mail a {string.Join(", ", afuera)} (fuera de la empresa)");
        }

        /// <summary>
        /// <c>parte</c> empieza con <c>palabra</c>, o le erra por una letra (dos si la palabra es larga)
        /// con un largo parecido. Las palabras de menos de cuatro letras sólo calzan por el comienzo.
        /// </summary>
        private static bool Parecida(string parte, string palabra)
        {
            // A spoken word that begins a name part always matches, e.g. "gon" with "gonzalez".
            if (parte.StartsWith(palabra, StringComparison.Ordinal)) return true;
            // Words shorter than four letters only match as prefixes, since one edit would let
            // them match almost anything.
            if (palabra.Length < 4) return false;
            // Seven letters or more tolerate two edits; four to six letters tolerate one.
            var tolerancia = palabra.Length >= 7 ? 2 : 1;
            // The length check rejects far-off parts before the edit distance is computed. For
            // example, "gonzales" against "gonzalez" has length 8, so the tolerance is 2; the
            // distance is 1, so they match.
            return Math.Abs(parte.Length - palabra.Length) <= tolerancia && Distancia(parte, palabra) <= tolerancia;
        }

        private static int Distancia(string a, string b)
        {
            // Edit distance with one reusable row. fila[j] holds the cost between the first i
            // letters of a and the first j letters of b. For example, "perez" and "peres" give 1.
            var fila = Enumerable.Range(0, b.Length + 1).ToArray();
            for (var i = 1; i <= a.Length; i++)
            {
                // diagonal keeps the previous row's value at j − 1 before it is overwritten. That
                // value is the cost of substituting or keeping a[i − 1].
                var diagonal = fila[0];
                fila[0] = i;
                for (var j = 1; j <= b.Length; j++)
                {
                    var arriba = fila[j];
                    // Takes the cheapest of deleting, inserting, or substituting (free when the
                    // letters are equal).
                    fila[j] = Math.Min(Math.Min(fila[j] + 1, fila[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = arriba;
                }
            }
            return fila[b.Length];
        }

        public static (List<int> Numeros, string? Error) Grupos(List<string> pedidos, AgendaDTO datos)
        {
            var nums = new List<int>();
            foreach (var raw in pedidos)
            {
                var hilo = Normal(raw)!.TrimStart('#', '@');
                // A number matches the group's number exactly. Text matches any group whose
                // normalized name contains it.
                var hallados = int.TryParse(hilo, out var num)
                    ? datos.Grupos.Where(x => x.Numero == num).ToList()
                    : datos.Grupos.Where(x => Normal(x.Nombre)!.Contains(hilo, StringComparison.Ordinal)).ToList();
                // With no match, a user who may delegate gets up to fifteen group names to choose
                // from. One who may not gets the permission message instead.
                if (hallados.Count == 0)
                    return ([], datos.PuedeDelegar
                        ? $"No hay un grupo «{raw}». Grupos: {string.Join(", ", datos.Grupos.Take(15).Select(x => x.Nombre))}."
                        : "Este usuario no tiene el permiso «Agenda: recordar a otros y otros mails»: no puede mandarle eventos a un grupo.");
                // Several matches are an error only when none is exactly the requested name.
                if (hallados.Count > 1 && hallados.All(x => !string.Equals(Normal(x.Nombre), hilo, StringComparison.Ordinal)))
                    return ([], $"«{raw}» coincide con varios grupos: {string.Join(", ", hallados.Take(8).Select(x => $"{x.Nombre} (#{x.Numero})"))}. Llamá `elegir` y volvé con el número.");
                // An exact name match is preferred; otherwise the first match is taken.
                nums.Add((hallados.FirstOrDefault(x => string.Equals(Normal(x.Nombre), hilo, StringComparison.Ordinal)) ?? hallados[0]).Numero);
            }
            return (nums.Distinct().ToList(), null);
        }

        /// <summary>
        /// Each entry maps an argument name to its link type and to the noun used in the notes. The
        /// order of entries is the order VinculosAsync searches in.
        /// </summary>
        private static readonly (string Campo, AgendaVinculo Tipo, string Nombre)[] CamposVinculo =
        [
            ("cliente", AgendaVinculo.Cliente, "cliente"),
            ("comprobante", AgendaVinculo.Comprobante, "comprobante"),
            ("ticket", AgendaVinculo.Ticket, "ticket"),
            ("tarea", AgendaVinculo.Tarea, "tarea del Planner"),
            ("vendedor", AgendaVinculo.Vendedor, "vendedor"),
        ];

        /// <summary>
        /// Starts from the event's current links. Each link argument the model sent is then
        /// searched, and the result is bound, offered as a suggestion, or reported in a note.
        /// </summary>
        public static async Task<(List<AgendaVinculoItemDTO> Vinculos, List<AgendaVinculoItemDTO> Sugeridos, List<string> Notas)> VinculosAsync(
            IAgendaService agenda, JsonElement a, IEnumerable<AgendaVinculoItemDTO> actuales, FichasParque? fichas = null)
        {
            var vinculos = actuales.ToList();
            var sugeridos = new List<AgendaVinculoItemDTO>();
            var notas = new List<string>();
            foreach (var (campo, tipo, nombre) in CamposVinculo)
            {
                var buscado = ToolArguments.GetString(a, campo)?.Trim();
                if (string.IsNullOrEmpty(buscado)) continue;
                // Converts a search option into the link item that is stored or suggested, keeping
                // the link type of the field being processed.
                Func<AgendaVinculoOpcionDTO, AgendaVinculoItemDTO> item = o => new AgendaVinculoItemDTO
                {
                    Tipo = tipo, Id = o.Numero, Extra = o.Extra, TipoCom = o.Tipo, Texto = o.Nombre,
                };
                var r = await agenda.BuscarVinculosAsync(tipo, buscado);
                // Un cliente por su alias: se prueba con el CUIT y la razón social de la ficha.
                if (tipo == AgendaVinculo.Cliente && r.Success && r.Opciones.Count != 1 && fichas?.PorAlias(buscado) is { } ficha)
                {
                    foreach (var clave in new[] { ficha.Cuit, ficha.RazonSocial }.Where(x => !string.IsNullOrWhiteSpace(x)))
                    {
                        var otra = await agenda.BuscarVinculosAsync(tipo, clave!);
                        if (otra.Success && otra.Opciones.Count == 1) { r = otra; break; }
                    }
                }
                // A failed search leaves the event unlinked for this field and records the reason
                // as a note.
                if (!r.Success)
                {
                    notas.Add($"no lo até al {nombre} «{buscado}»: {r.Error?.Detail ?? "no se pudo buscar"}");
                    continue;
                }
                var opciones = r.Opciones;
                // An option whose normalized name equals the search text beats partial matches.
                var exactas = opciones.Where(o => Normal(o.Nombre) == Normal(buscado)).ToList();
                if (exactas.Count == 1) opciones = exactas;
                if (opciones.Count == 1)
                {
                    // Only one link per type is kept: an existing link of this type is replaced,
                    // and the new one is appended at the end.
                    vinculos = vinculos.Where(v => v.Tipo != tipo).Append(item(opciones[0])).ToList();
                    notas.Add("quedó atado al " + nombre + " " + opciones[0].Nombre);
                }
                else if (opciones.Count > 1)
                {
                    // Several options are not bound. Up to four go out as suggestions for the card
                    // to offer.
                    sugeridos.AddRange(opciones.Take(4).Select(item));
                    notas.Add($"«{buscado}» coincide con {opciones.Count} {nombre}s: no elegí, la tarjeta ofrece atarlo con un toque");
                }
                else
                    notas.Add($"no hay un {nombre} «{buscado}»: quedó sin atar");
            }
            // At most five links are kept. Dropping from the front keeps the ones just appended.
            if (vinculos.Count > 5) vinculos = vinculos.TakeLast(5).ToList();
            return (vinculos, sugeridos, notas);
        }

        public static async Task<string?> VideollamadaAsync(IAgendaVideollamadasService videollamadas, JsonElement a, AgendaGuardarRequestDTO pedido)
        {
            var pedida = ToolArguments.GetString(a, "videollamada")?.Trim();
            // Nothing is done unless a video call was asked for, and an event that already has a
            // valid link keeps it.
            if (string.IsNullOrEmpty(pedida) || AgendaReglas.LinkValido(pedido.Link)) return null;
            // An unrecognized platform word falls back to the first connected platform, or to the
            // default key when none is connected.
            var plataforma = AgendaVideo.Plataforma(pedida);
            if (plataforma is null)
            {
                var estado = await videollamadas.EstadoAsync();
                plataforma = AgendaVideo.Plataforma(estado.Plataformas.FirstOrDefault(p => p.Conectada)?.Clave ?? "meet");
            }
            // The meeting is created from the request's title, start and duration, so those must
            // be set before this call.
            var reunion = await videollamadas.CrearReunionAsync(plataforma.Clave, pedido.Titulo, pedido.FechaHora, pedido.Duracion);
            if (reunion.Success)
            {
                // On success the link, meeting id and platform are written into the request, so it
                // must be saved after this call.
                pedido.Link = reunion.Link;
                pedido.ReunionId = reunion.ReunionId;
                pedido.ReunionPlataforma = reunion.Plataforma;
                return "la reunión de " + plataforma.Nombre + " quedó creada y el link está en el evento";
            }
            // An unconnected account and other failures get different notes, so the model knows
            // whether the user needs to connect an account or paste a link.
            return reunion.FaltaConectar
                ? "no creé la reunión de " + plataforma.Nombre + ": " + reunion.Error?.Detail?.TrimEnd('.')
                : $"no se pudo crear la reunión de {plataforma.Nombre} ({reunion.Error?.Detail}); la tarjeta deja pegar el link";
        }

        public static string? ConTareas(string? notas, List<string> tareas)
        {
            // No tasks leaves the notes untouched, including null.
            if (tareas.Count == 0) return notas;
            // Existing notes lose trailing whitespace so the checklist starts on the next line.
            // For example, "Llevar planos" plus ["a","b"] gives "Llevar planos\n- [ ] a\n- [ ] b".
            var sb = new StringBuilder(notas?.TrimEnd() ?? string.Empty);
            foreach (var tarea in tareas)
            {
                // A newline goes only between entries, so notes that were empty do not start with
                // a blank line.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("- [ ] ").Append(tarea.Trim());
            }
            return sb.ToString();
        }

        // La insistencia permitida más cercana a los minutos pedidos; 0 = no insiste.
        public static int Insistir(int? minutos) =>
            minutos is > 0
                ? AgendaReglas.Insistencias.Where(x => x > 0).OrderBy(x => Math.Abs(x - minutos.Value)).First()
                : 0;

        /// <summary>
        /// One-line summary of an event for lists. cuando overrides the stored start, e.g. to show
        /// one occurrence of a repeating event.
        /// </summary>
        public static string Linea(AgendaItemDTO i, int yo, DateTime? cuando = null, bool notasCompletas = false)
        {
            var inicio = cuando ?? i.FechaHora;
            var sb = new StringBuilder();
            // Shows the number, abbreviated day and date, start–end time and title. The end is
            // start plus Duracion minutes, and any dots in the es-AR abbreviation are removed.
            sb.Append('#').Append(i.Numero).Append(" · ").Append(inicio.ToString("ddd dd/MM HH:mm", Ar).Replace(".", string.Empty))
              .Append('–').Append(inicio.AddMinutes(i.Duracion).ToString("HH:mm", Ar)).Append(" · «").Append(i.Titulo).Append('»');
            // Events not of origin Recordatorio are labeled by origin. For reminders, the team
            // with their done marks is shown, or else the other user the reminder is for.
            if (i.Origen != AgendaOrigen.Recordatorio)
                sb.Append(" · del CRM");
            else if (i.Equipo.Count > 0)
                sb.Append(" · para ").Append(string.Join(", ", i.Equipo.Select(d => d.Nombre + (d.Hecho ? " (hecho)" : string.Empty))));
            else if (i.Para != yo)
                sb.Append(" · para ").Append(i.ParaNombre ?? "otro usuario");
            // Tells the current user who sent a reminder that someone else created.
            if (i.Origen == AgendaOrigen.Recordatorio && i.CreadoPor != yo)
                sb.Append(" · te lo mandó ").Append(i.CreadoPorNombre ?? "otro usuario");
            if (i.Repeticion != AgendaRepeticion.Nunca)
                sb.Append(" · ").Append(AgendaReglas.Descripcion(i.Repeticion, i.Dias, i.FechaHora).ToLowerInvariant());
            // Status precedence: done first, then overdue, then in progress, each checked against
            // Ahora(). At most one label shows.
            if (i.Hecho) sb.Append(" · HECHO");
            else if (AgendaReglas.Vencido(i, Ahora())) sb.Append(" · VENCIDO");
            else if (AgendaReglas.EnCurso(i, Ahora())) sb.Append(" · EN CURSO");
            if (AgendaReglas.LinkValido(i.Link)) sb.Append(" · link");
            if (!string.IsNullOrWhiteSpace(i.Notas))
            {
                // Notes are flattened to one line and cut to 80 characters with an ellipsis,
                // unless notasCompletas asks for the full text.
                var notas = i.Notas.Replace('\n', ' ').Trim();
                sb.Append(" · notas: ").Append(notasCompletas || notas.Length <= 80 ? notas : notas[..80] + "…");
            }
            return sb.ToString();
        }

        internal static async Task<string?> AdjuntarAsync(IAgendaService agenda, int numero, JsonElement a,
            ToolExecutionContext context, bool porDefecto, CancellationToken ct)
        {
            // An explicit adjuntar_archivos argument overrides porDefecto.
            if (!(ToolArguments.GetBool(a, "adjuntar_archivos") ?? porDefecto)) return null;
            // Voice notes are never attached; every other attachment of the current message is.
            var archivos = context.Attachments.Where(x => x.Kind != AgentAttachmentKind.Audio).ToList();
            if (archivos.Count == 0) return null;
            var adjuntos = new List<string>();
            var fallaron = new List<string>();
            foreach (var archivo in archivos)
            {
                byte[] bytes;
                // Invalid base64 marks that file as failed, and the loop goes on with the rest.
                try { bytes = Convert.FromBase64String(archivo.Base64Content); }
                catch (FormatException) { fallaron.Add(archivo.FileName); continue; }
                using var contenido = new MemoryStream(bytes);
                // Uploads the decoded bytes to event numero. A failed upload is listed with its
                // error detail or a generic reason.
                var r = await agenda.SubirArchivoAsync(numero, archivo.FileName, contenido, bytes.Length, ct);
                if (r.Success) adjuntos.Add(archivo.FileName); else fallaron.Add(archivo.FileName + " (" + (r.Error?.Detail ?? "no se pudo") + ")");
            }
            var partes = new List<string>();
            if (adjuntos.Count > 0) partes.Add("quedó adjunto: " + string.Join(", ", adjuntos));
            if (fallaron.Count > 0) partes.Add("no se pudo adjuntar: " + string.Join(", ", fallaron));
            // Returns null when nothing was asked or attached. Otherwise it returns the attached
            // files and the failed files, joined with "; ".
            return string.Join("; ", partes);
        }

        public static JsonObject Campo(string tipo, string descripcion, JsonObject? items = null)
        {
            // Builds a schema property from a type and a description; "items" is added only for
            // arrays.
            var c = new JsonObject { ["type"] = tipo, ["description"] = descripcion };
            if (items is not null) c["items"] = items;
            return c;
        }

        /// <summary>
        /// Shorthand for an array-of-strings property.
        /// </summary>
        public static JsonObject Textos(string descripcion) => Campo("array", descripcion, new JsonObject { ["type"] = "string" });

        /// <summary>
        /// Writes the shared event properties into props, replacing any same-named ones. The
        /// descriptions are instructions to the model. The link fields, "videollamada" and
        /// "adjuntar_archivos" are the names VinculosAsync, VideollamadaAsync and AdjuntarAsync
        /// read.
        /// </summary>
        public static void CamposDelEvento(JsonObject props)
        {
            props["titulo"] = Campo("string", "Qué es, corto (hasta 100), sin la lista de invitados (la tarjeta ya los muestra). Ej.: \"Reunión con Aldrete por el presupuesto\", \"Puesta en marcha de Basalto\".");
            props["fecha"] = Campo("string", "El día TAL COMO LO DIJO el usuario (\"el primero\", \"el 15\", \"el jueves\", \"mañana\", \"15/10\", \"1 de octubre\") o yyyy-MM-dd. No lo calcules vos: lo calcula el servidor. \"El primero\" = el próximo día 1.");
            props["hora"] = Campo("string", "Hora de inicio, HH:mm (24 h, Argentina). Sin hora: no la mandes (queda 09:00). \"Temprano\" 08:00, \"a la mañana\" 09:00, \"al mediodía\" 12:00, \"a la tarde\" 15:00, \"a la noche\" 20:00.");
            props["duracion_minutos"] = Campo("integer", "Cuánto dura (15 a 720). Una reunión suele ser 60; un recordatorio, 30 (el default).");
            props["color"] = Campo("string", "Color: indigo, cielo, esmeralda, ambar, rosa, violeta, naranja, turquesa, rojo o pizarra (o azul, verde, amarillo, gris…).");
            props["repeticion"] = Campo("string", "nunca | diaria | dias_habiles | semanal | mensual | anual.");
            props["dias"] = Textos("Semanal: los días (\"lunes\", \"miércoles\"…). Sin días, el de la fecha.");
            props["aviso_minutos"] = Campo("integer", "Cuántos minutos antes avisa al celular (0 = en el momento, 10, 30, 60, 1440 = un día antes).");
            props["notas"] = Campo("string", "Notas (hasta 400 caracteres), con formato Markdown liviano: \"# \" subtítulo, **negrita**, *cursiva*, listas con \"- \" o \"1. \", links. Escribilas pulidas: qué hay que hacer o llevar, en orden, lo clave en negrita, sin relleno. Sólo si aportan algo que el título no dice (no repitas el título). Al cambiar, REEMPLAZA las que había (para sumar, usá agregar_notas).");
            props["agregar_notas"] = Campo("string", "Texto que se SUMA al final de las notas que ya tiene (\"agregale a las notas…\"), con el mismo formato. No borra lo que había.");
            props["tareas"] = Textos("Tareas para tildar (se agregan a las notas como \"- [ ] …\").");
            props["link"] = Campo("string", "Link de la reunión o de un documento (https://…).");
            props["insistir_minutos"] = Campo("integer", "Si no lo marca hecho, vuelve a avisar cada tanto: 15, 60, 240 o 1440. 0 = no insiste.");
            props["por_mail"] = Campo("boolean", "true = el aviso llega también por mail (al mail de cada persona y a los de `mails`).");
            props["mails"] = Textos("Mails a los que también llega el aviso (clientes, proveedores). Sólo si el usuario los dio. Si alguno es de afuera de la empresa, la tool te rechaza y te dice qué pasarle a `elegir`: sin el clic real del usuario no se manda.");
            props["adjuntar_archivos"] = Campo("boolean", "Los archivos que mandó en ESTE mensaje (fotos, PDF, planillas; la nota de voz no) quedan adjuntos al evento y le llegan con el aviso. Al crear se adjuntan solos: mandá false sólo si no son para el evento. Al cambiar, true para sumarlos (\"agregale esto al evento\").");
            props["por_whatsapp"] = Campo("boolean", "true = el aviso llega también por WhatsApp, al celular que cada persona vinculó a Selrovik (\"avisame por WhatsApp\"). Si el pedido llegó por WhatsApp, al crear ya va en true; false si pide que no.");
            props["cliente"] = Campo("string", "Cliente a atar (nombre o número de cuenta). Pasalo cuando el pedido nombra una empresa o persona de afuera (\"reunión con Aldrete\"): si existe queda atado y se abre desde el evento; si no, no pasa nada. Pasalo tal cual lo dijo, aunque sea una sigla o venga deletreado (\"ZENRIVEX\", \"M y L\"): el servidor lo encuentra. Un compañero (usuario del sistema) no va acá: va en `personas`.");
            props["comprobante"] = Campo("string", "Comprobante a atar: el número (\"0001-00001234\") o el asiento.");
            props["ticket"] = Campo("string", "Ticket del CRM a atar: número o parte del título.");
            props["tarea"] = Campo("string", "Tarea del Planner a atar (\"seguimiento de la tarea #49\"): el número. Pasá también el cliente de la tarea en `cliente`.");
            props["vendedor"] = Campo("string", "Vendedor a atar (nombre o número).");
            props["videollamada"] = Campo("string", "Sólo si la pidió: meet | teams | zoom. Si el usuario conectó esa cuenta, la reunión se crea sola y el link queda en el evento; si no, te lo dice y la tarjeta ofrece conectarla o pegar el link. Si pidió \"una videollamada\" sin decir cuál, usá la que tenga conectada (o meet). Si no la pidió, no la mandes ni preguntes: la tarjeta la ofrece.");
        }

        /// <summary>
        /// Announces a ready proposal for reg with the given title. The count is the number of
        /// affected items: for a deletion, the numbers plus the "before" entries; otherwise just
        /// the numbers. It is never below 1, e.g. a deletion with 0 numbers and 3 before entries
        /// reports 3.
        /// </summary>
        public static async Task EmitirAsync(ToolExecutionContext context, AgendaSelrovikRegistro reg, string titulo, CancellationToken ct) =>
            await context.Emitter.EmitFactAsync(AgentEventType.PropuestaLista, new Dictionary<string, object?>
            {
                ["tipo"] = "evento", ["preparado"] = false, ["propuesta"] = reg.Id,
                ["cuentaDescripcion"] = titulo,
                ["cantidad"] = Math.Max(1, reg.Numeros.Count + reg.Antes.Count(_ => reg.Hecho == AgendaSelrovikHecho.Borrado)),
            }, ct);
    }
}
