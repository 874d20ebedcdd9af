using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuataTia.DTOs.Cubos
{
    /// <summary>
    /// Lo deterministico de los envios programados: que da una configuracion como
    /// “los lunes de cada semana a las 8:00” — cuando toca, cual fue el ultimo turno,
    /// y que periodo de datos le corresponde a un envio.
    /// </summary>
    public static class CuboEnvioAgenda
    {
        /// <summary>Cota de destinatarios por envio.</summary>
        public const int MaxDestinatarios = 20;

        /// <summary>Mas atras de esto no se piden los "ultimos meses".</summary>
        public const int MaxMesesAtras = 120;

        /// <summary>El "ultimo dia del mes", como valor del día del mes.</summary>
        public const int UltimoDiaDelMes = 31;

        /// <summary>La hora del envio, en formato HH:mm.</summary>
        public static bool TryHora(string? texto, out TimeSpan hora)
        {
            // "hh" accepts 00..23, so 24:00 and later do not parse; the upper bound check is an
            // added guard. Surrounding spaces are trimmed first, and null fails without throwing.
            return TimeSpan.TryParseExact(texto?.Trim(), "hh\\:mm", CultureInfo.InvariantCulture, out hora)
                   && hora < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Destinatarios validos y los que no: lo que tipeo el usuario se separa por
        /// coma, punto y coma, saltos de linea o espacios, se descartan los duplicados
        /// y lo que no es mail va a los invalidos.
        /// </summary>
        public static (List<string> Validos, List<string> Invalidos) Destinatarios(string? texto)
        {
            List<string> validos = new List<string>();
            List<string> invalidos = new List<string>();
            // Tabs and carriage returns are not separators; "\r" is removed by TrimEntries only at
            // the ends of each piece.
            foreach (string parte in (texto ?? string.Empty).Split(new[] { ',', ';', '\n', ' ' },
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (EsMail(parte))
                {
                    // Duplicates are compared case-insensitively, and the first spelling typed is
                    // the one kept. Invalid entries are not deduplicated.
                    if (!validos.Contains(parte, StringComparer.OrdinalIgnoreCase))
                        validos.Add(parte);
                }
                else
                {
                    invalidos.Add(parte);
                }
            }
            return (validos, invalidos);
        }

        /// <summary>Una forma de mail: algo, una arroba y un dominio con su punto y su extension.</summary>
        private static bool EsMail(string t)
        {
            int arroba = t.IndexOf('@');
            return arroba > 0 && arroba == t.LastIndexOf('@') && t.IndexOf('.', arroba) > arroba + 1
                   && !t.EndsWith('.') && t.Length <= 254;
        }

        /// <summary>
        /// Formato de direccion de mail mas estricto: caracteres ASCII estables en la parte
        /// local y el dominio, con una etiqueta alfabetica de al menos dos letras al final
        /// (`.com`, `.ar`).
        /// </summary>
        public static bool EsMailValido(string? texto)
        {
            string m = texto?.Trim() ?? string.Empty;
            // Consecutive dots are rejected anywhere, in the local part and in the domain.
            if (!EsMail(m) || m.Contains("..", StringComparison.Ordinal)) return false;
            int arroba = m.IndexOf('@');
            string local = m.Substring(0, arroba), dominio = m.Substring(arroba + 1);
            if (local.Length > 64 || local.Length == 0 || local.StartsWith('.') || local.EndsWith('.')
                || dominio.StartsWith('.') || dominio.StartsWith('-')) return false;
            if (local.Any(c => c > 127 || !(char.IsLetterOrDigit(c) || "._%+-'".Contains(c)))) return false;
            if (dominio.Any(c => c > 127 || !(char.IsLetterOrDigit(c) || c == '-' || c == '.'))) return false;
            string extension = dominio.Substring(dominio.LastIndexOf('.') + 1);
            return extension.Length >= 2 && extension.All(char.IsLetter);
        }

        /// <summary>
        /// Lo que esta mal en una configuracion — null si esta bien. Con <c>conPara</c>
        /// en false no se chequea la lista de mails, solo lo demas.
        /// </summary>
        public static string? Validar(CuboEnvioConfigDTO c, bool conPara = true)
        {
            // The recipients are parsed even when conPara is false, but then the result is
            // ignored.
            var (validos, invalidos) = Destinatarios(c.Para);
            if (conPara && invalidos.Count > 0)
                return $"Revisá {(invalidos.Count == 1 ? "este destinatario" : "estos destinatarios")}: "
                       + string.Join(", ", invalidos.Take(5)) + ".";
            if (conPara && validos.Count == 0) return "Poné al menos un destinatario.";
            if (conPara && validos.Count > MaxDestinatarios)
                return $"Hasta {MaxDestinatarios} destinatarios por envío.";
            if (!TryHora(c.Hora, out _)) return "Elegí la hora del envío.";
            // A weekly config is valid while at least one entry is a real weekday (0..6); the
            // out-of-range entries are tolerated and later ignored.
            if (c.Frecuencia == CuboEnvioFrecuencia.Semanal
                && (c.Dias ?? new List<int>()).All(d => d < 0 || d > 6))
                return "Elegí al menos un día de la semana.";
            if (c.Frecuencia == CuboEnvioFrecuencia.Mensual && (c.DiaDelMes < 1 || c.DiaDelMes > UltimoDiaDelMes))
                return "El día del mes tiene que ser entre 1 y 31.";
            if (c.Frecuencia == CuboEnvioFrecuencia.UnaVez && c.Fecha == null) return "Elegí el día en que sale.";
            // Undefined enum values are checked only after the frequency-specific rules. An
            // unknown frequency would be treated as monthly by TocaElDia.
            if (!Enum.IsDefined(c.Frecuencia) || !Enum.IsDefined(c.Periodo))
                return "La frecuencia o el período no son válidos.";
            if (c.Periodo == CuboEnvioPeriodo.UltimosMeses
                && (c.MesesAtras < 1 || c.MesesAtras > MaxMesesAtras))
                return $"Los meses del período tienen que ser entre 1 y {MaxMesesAtras}.";
            if (c.Periodo == CuboEnvioPeriodo.Personalizado)
            {
                if (c.Desde is not DateTime desde) return "Elegí desde qué fecha van los datos.";
                // Only the date parts are compared, so a same-day range with a later time in Desde
                // is accepted.
                if (c.Hasta is DateTime hasta && hasta.Date < desde.Date)
                    return "La fecha hasta no puede ser anterior a la fecha desde.";
            }
            if ((c.Asunto?.Length ?? 0) > 150) return "El asunto puede tener hasta 150 caracteres.";
            if ((c.Mensaje?.Length ?? 0) > 2000) return "El mensaje puede tener hasta 2.000 caracteres.";
            return null;
        }

        /// <summary>Si en ese dia hay un turno con la frecuencia de la config (la hora no se mira).</summary>
        public static bool TocaElDia(CuboEnvioConfigDTO c, DateTime dia)
        {
            switch (c.Frecuencia)
            {
                case CuboEnvioFrecuencia.Diaria:
                    return !c.SoloDiasHabiles || (dia.DayOfWeek != DayOfWeek.Sunday
                                                  && dia.DayOfWeek != DayOfWeek.Saturday);
                case CuboEnvioFrecuencia.Semanal:
                    return (c.Dias ?? new List<int>()).Contains((int)dia.DayOfWeek);
                case CuboEnvioFrecuencia.UnaVez:
                    return c.Fecha?.Date == dia.Date;
                default:
                    // Un dia 29/30/31 en un mes mas corto manda en el ultimo.
                    int turno = Math.Min(Math.Clamp(c.DiaDelMes, 1, UltimoDiaDelMes),
                                         DateTime.DaysInMonth(dia.Year, dia.Month));
                    // Only the clamped day matches, so a config for the 31st sends on the 30th in
                    // April and on the 28th or 29th in February.
                    return dia.Day == turno;
            }
        }

        /// <summary>
        /// El <em>ultimo</em> turno vencido (null si aun no hubo ninguno). Los turnos
        /// anteriores a ese no se devuelven: el envio es una foto del momento, mandar
        /// un reporte semanal atrasado no sirve de nada.
        /// </summary>
        public static DateTime? UltimoTurno(CuboEnvioConfigDTO c, DateTime ahora)
        {
            if (!TryHora(c.Hora, out TimeSpan hora)) return null;
            if (c.Frecuencia == CuboEnvioFrecuencia.UnaVez)
            {
                var una = c.Fecha;
                // A one-time send counts as past once its instant has been reached (<=), and
                // ProximoTurno uses the strict > so the same instant is never both past and next.
                return una != null && una.Value.Date + hora <= ahora
                    ? una.Value.Date + hora : (DateTime?)null;
            }
            // Thirty-six days back (0..35) is enough to reach a monthly turn even when the
            // month-end clamp moves it. A weekly config with no valid day never matches, so the
            // loop ends and returns null.
            for (int i = 0; i <= 35; i++)
            {
                DateTime d = ahora.Date.AddDays(-i);
                DateTime turno = d + hora;
                // A turn later today that hasn't come yet is skipped, so the search moves on to an
                // earlier day.
                if (turno <= ahora && TocaElDia(c, d))
                    return turno;
            }
            return null;
        }

        /// <summary>El proximo turno (null si no hay ninguno por delante).</summary>
        public static DateTime? ProximoTurno(CuboEnvioConfigDTO c, DateTime ahora)
        {
            if (!TryHora(c.Hora, out TimeSpan hora)) return null;
            if (c.Frecuencia == CuboEnvioFrecuencia.UnaVez)
            {
                var una = c.Fecha;
                return una != null && una.Value.Date + hora > ahora
                    ? una.Value.Date + hora : (DateTime?)null;
            }
            // Same 36-day window forward; if nothing matches in it there is no upcoming turn and
            // null is returned.
            for (int i = 0; i <= 35; i++)
            {
                DateTime d = ahora.Date.AddDays(i);
                DateTime turno = d + hora;
                // On day 0 a turn whose hour has already passed is skipped; only a strictly later
                // instant counts.
                if (turno > ahora && TocaElDia(c, d))
                    return turno;
            }
            return null;
        }

        /// <summary>La clave estable de un turno.</summary>
        public static string Clave(DateTime turno) => turno.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// El periodo de datos que le toca a un envio que sale <c>diaEnvio</c>, como el
        /// rango del filtro de fecha del armado del cubo (los dos limites incluidos).
        /// Los periodos cerrados dejan afuera el mes en curso; los relativos miran los
        /// dias que pasaron; y "los ultimos meses" trae los que elijas.
        /// </summary>
        public static (DateTime Desde, DateTime Hasta) Rango(CuboEnvioConfigDTO c, DateTime diaEnvio)
        {
            // Only the date of the send is used; the send hour never moves the range.
            diaEnvio = diaEnvio.Date;
            DateTime mesEnCurso = new DateTime(diaEnvio.Year, diaEnvio.Month, 1);
            switch (c.Periodo)
            {
                case CuboEnvioPeriodo.UltimosMeses:
                    // The months counted are full months before the current one: with MesesAtras 3
                    // and a send in May, February 1 to April 30.
                    return (mesEnCurso.AddMonths(-Math.Clamp(c.MesesAtras, 1, MaxMesesAtras)),
                            mesEnCurso.AddDays(-1));
                case CuboEnvioPeriodo.Personalizado:
                    // La fecha que se eligió, y si no se eligió hasta, los datos hasta el dia del envio.
                    if (c.Desde is DateTime desde)
                        return (desde.Date, c.Hasta?.Date ?? diaEnvio);
                    // Custom without Desde falls through to the default, the previous twelve full
                    // months.
                    break;
                case CuboEnvioPeriodo.AnioAnterior:
                    return (new DateTime(diaEnvio.Year - 1, 1, 1), new DateTime(diaEnvio.Year - 1, 12, 31));
                case CuboEnvioPeriodo.TrimestreAnterior:
                    // Integer division snaps the month to the first month of its quarter: May
                    // gives (5-1)/3*3+1 = 4, so the quarter starts in April and the previous one
                    // runs from January 1 to March 31.
                    DateTime inicioTri = new DateTime(diaEnvio.Year, (diaEnvio.Month - 1) / 3 * 3 + 1, 1);
                    return (inicioTri.AddMonths(-3), inicioTri.AddDays(-1));
                case CuboEnvioPeriodo.Ayer:
                    return (diaEnvio.AddDays(-1), diaEnvio.AddDays(-1));
                case CuboEnvioPeriodo.SemanaAnterior:
                {
                    // La semana es lunes a domingo.
                    DateTime lunes = diaEnvio.AddDays(-(((int)diaEnvio.DayOfWeek + 6) % 7) - 7);
                    return (lunes, lunes.AddDays(6));
                }
                case CuboEnvioPeriodo.MesEnCurso:
                    return (mesEnCurso, diaEnvio);
                case CuboEnvioPeriodo.MesAnterior:
                    return (mesEnCurso.AddMonths(-1), mesEnCurso.AddDays(-1));
                case CuboEnvioPeriodo.AnioEnCurso:
                    return (new DateTime(diaEnvio.Year, 1, 1), diaEnvio);
                case CuboEnvioPeriodo.Ultimos7Dias:
                    // Seven full days before the send day, the send day excluded: a send on the
                    // 10th covers the 3rd to the 9th.
                    return (diaEnvio.AddDays(-7), diaEnvio.AddDays(-1));
                case CuboEnvioPeriodo.Ultimos30Dias:
                    return (diaEnvio.AddDays(-30), diaEnvio.AddDays(-1));
            }
            // Ultimos12Meses, y el personalizado sin fecha desde.
            return (mesEnCurso.AddMonths(-12), mesEnCurso.AddDays(-1));
        }

        /// <summary>Como se lee el periodo en un mensaje ("la semana anterior").</summary>
        public static string NombrePeriodo(CuboEnvioPeriodo p)
        {
            switch (p)
            {
                case CuboEnvioPeriodo.Ayer:              return "el día anterior";
                case CuboEnvioPeriodo.SemanaAnterior:    return "la semana anterior";
                case CuboEnvioPeriodo.MesEnCurso:        return "el mes en curso";
                case CuboEnvioPeriodo.MesAnterior:       return "el mes anterior";
                case CuboEnvioPeriodo.AnioEnCurso:       return "el año en curso";
                case CuboEnvioPeriodo.Ultimos7Dias:      return "los últimos 7 días";
                case CuboEnvioPeriodo.Ultimos30Dias:     return "los últimos 30 días";
                case CuboEnvioPeriodo.AnioAnterior:      return "el año anterior completo";
                case CuboEnvioPeriodo.TrimestreAnterior: return "el trimestre anterior";
                case CuboEnvioPeriodo.UltimosMeses:      return "los últimos meses que elijas";
                case CuboEnvioPeriodo.Personalizado:     return "un período personalizado (fechas fijas)";
                default:                                 return "los últimos 12 meses";
            }
        }

        /// <summary>
        /// Como se lee el periodo en un mensaje, concreto: "los ultimos meses" puede ser
        /// "los ultimos 7 meses", y el personalizado, las fechas con las que esta armado
        /// ("del 01/03/2026 al 31/05/2026").
        /// </summary>
        public static string NombrePeriodo(CuboEnvioConfigDTO c)
        {
            if (c.Periodo == CuboEnvioPeriodo.UltimosMeses)
                return $"los últimos {Math.Clamp(c.MesesAtras, 1, MaxMesesAtras)} meses";
            if (c.Periodo == CuboEnvioPeriodo.Personalizado && c.Desde is DateTime desde)
                return c.Hasta is DateTime hasta
                    ? $"los datos del {desde:dd/MM/yyyy} al {hasta:dd/MM/yyyy}"
                    : $"los datos desde el {desde:dd/MM/yyyy} hasta el día del envío";
            return NombrePeriodo(c.Periodo);
        }

        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday has to stay at position 0.
        /// </summary>
        private static readonly string[] NombresDias =
            { "domingo", "lunes", "martes", "miércoles", "jueves", "viernes", "sábado" };

        /// <summary>Como se lee la configuracion en una frase ("Los lunes y viernes a las 08:00, con …").</summary>
        public static string Descripcion(CuboEnvioConfigDTO c)
        {
            string sin = c.Frecuencia switch
            {
                CuboEnvioFrecuencia.Diaria      => c.SoloDiasHabiles ? "De lunes a viernes" : "Todos los días",
                // Lunes a domingo (0..6 = domingo..sabado): se ordena por (d+6)%7 para que el lunes vaya primero.
                CuboEnvioFrecuencia.Semanal     => "Los " + Enumerar((c.Dias ?? new List<int>())
                    .Where(d => d >= 0 && d <= 6).Distinct().OrderBy(d => (d + 6) % 7)
                    .Select(d => NombresDias[d] + (d == 0 || d == 6 ? "s" : string.Empty))),
                CuboEnvioFrecuencia.UnaVez      => c.Fecha is DateTime f
                    ? $"Una sola vez, el {NombresDias[(int)f.DayOfWeek]} {f:dd/MM/yyyy}"
                    : "Una sola vez",
                _                               => NombreDiaDelMes(c.DiaDelMes),
            };
            // The hour is shown as typed, not as parsed, so spaces or another format reach the
            // text unchanged.
            return $"{sin} a las {c.Hora}, con {NombrePeriodo(c)}.";
        }

        /// <summary>Como se lee el dia del mes: el ultimo, o un dia fijo (los de 29 en adelante aclaran que en un mes mas corto manda el ultimo).</summary>
        public static string NombreDiaDelMes(int dia)
        {
            // Out-of-range values are clamped the same way TocaElDia does, so 0 reads as day 1 and
            // 40 as the last day.
            int d = Math.Clamp(dia, 1, UltimoDiaDelMes);
            if (d == UltimoDiaDelMes) return "El último día de cada mes";
            // Days 29 and 30 can fall outside a shorter month, so only they carry the note.
            return d <= 28 ? $"El día {d} de cada mes"
                           : $"El día {d} de cada mes (o el último, si el mes es más corto)";
        }

        /// <summary>Un dia de la semana (domingo=0 .. sabado=6) como palabra.</summary>
        public static string NombreDia(int dia) => NombresDias[Math.Clamp(dia, 0, 6)];

        private static string Enumerar(IEnumerable<string> partes)
        {
            List<string> l = partes.ToList();
            // An empty list, such as a weekly config with no valid day, reads as a dash instead of
            // an empty string.
            return l.Count switch
            {
                0 => "—",
                1 => l[0],
                _ => string.Join(", ", l.Take(l.Count - 1)) + " y " + l[l.Count - 1],
            };
        }
    }
}
