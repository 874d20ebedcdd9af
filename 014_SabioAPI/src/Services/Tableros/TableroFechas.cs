using System;
using System.Globalization;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Aritmética de "días" y rejilla temporal de los tableros. Un día se guarda como días desde
/// el 1 de enero del año 1 (<see cref="DateOnly"/> ↔ <see cref="DateOnly.DayNumber"/>): un
/// <c>int</c> ordenable que ocupa 4 bytes en el archivo de datos. Este motor solo trabaja
/// con días, se agrupe por día, semana, mes, trimestre o año.
/// </summary>
internal static class TableroFechas
{
    private static readonly string[] MesesCortos =
    {
        "ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic",
    };

    private static readonly string[] DiasCortos = { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };

    /// <summary>Lunes=1 … domingo=7.</summary>
    public static int DiaSemana(DateOnly d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;

    /// <summary>
    /// Clave orden­able del día <paramref name="dia"/> en el nivel temporal indicado: el
    /// <c>int</c> que distingue un grupo (un mes, una semana) de los demás y que se ordena en
    /// cronológico. Se guarda entera, no como texto, para agrupar y ordenar por entero.
    /// Formatos: año→AAAA, trimestre→AAAAT(1‑4), mes→AAAAMM, semana→día del lunes (como
    /// entero), día / fecha→días desde el 1 de enero del año 1, día de la semana→1‑7
    /// (lunes‑domingo, para agrupar por el día de la semana como patrón). Todo es el mismo
    /// tipo y cabe en 4 bytes en la instantánea.
    /// </summary>
    public static int Clave(string nivel, int dia)
    {
        // A negative day is treated as "no date" and maps to int.MinValue, which Etiqueta,
        // ClaveTexto and RangoDeClave all check for first.
        if (dia < 0) return int.MinValue;
        DateOnly d = DateOnly.FromDayNumber(dia);
        return nivel switch
        {
            "anio" => d.Year,
            "trimestre" => d.Year * 10 + (d.Month - 1) / 3 + 1,
            "mes" => d.Year * 100 + d.Month,
            // La semana se identifica por el lunes que la abre.
            "semana" => dia - DiaSemana(d) + 1,
            "diasemana" => DiaSemana(d),
            _ => dia,
        };
    }

    /// <summary>
    /// Turns a key produced by Clave into a short display label; the month key 202606 becomes "jun
    /// 2026", the quarter key 20262 becomes "T2 2026".
    /// </summary>
    public static string Etiqueta(string nivel, int clave)
    {
        if (clave == int.MinValue) return "(Sin fecha)";
        return nivel switch
        {
            "anio" => clave.ToString(CultureInfo.InvariantCulture),
            "trimestre" => "T" + (clave % 10) + " " + (clave / 10),
            "mes" => MesesCortos[clave % 100 - 1] + " " + (clave / 100),
            "semana" => "Sem " + DateOnly.FromDayNumber(clave).ToString("dd/MM", CultureInfo.InvariantCulture),
            "diasemana" => DiasCortos[Math.Clamp(clave, 1, 7) - 1],
            _ => DateOnly.FromDayNumber(clave).ToString("dd/MM/yy", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// El valor crudo del grupo como texto (no el rótulo): la clave interna en formato fijo,
    /// lo que ven las fórmulas y la función <c>Fecha()</c>. Trimestre como <c>AAAA-TN</c>, mes
    /// como <c>AAAA-MM</c>, día / semana como <c>yyyy-MM-dd</c>, día de la semana como su número
    /// <c>1‑7</c> (inverso de <see cref="ClaveDesdeTexto"/>).
    /// </summary>
    public static string ClaveTexto(string nivel, int clave)
    {
        // Week keys fall through to the default branch because a week key is already a day number
        // (its Monday).
        if (clave == int.MinValue) return string.Empty;
        return nivel switch
        {
            "anio" => clave.ToString(CultureInfo.InvariantCulture),
            "trimestre" => $"{clave / 10}-T{clave % 10}",
            "mes" => $"{clave / 100}-{clave % 100:00}",
            "diasemana" => clave.ToString(CultureInfo.InvariantCulture),
            _ => DateOnly.FromDayNumber(clave).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// La inversa textual de <see cref="ClaveTexto"/>: parsea el texto en formato fijo
    /// (<c>AAAA</c>, <c>AAAA-TN</c>, <c>AAAA-MM</c>, <c>yyyy-MM-dd</c>) y devuelve la clave del
    /// grupo en ese nivel, canonicalizada. Un texto vacío da la clave "sin fecha";
    /// <see langword="null"/> si no parsea. Base de las dimensiones derivadas de fecha
    /// (<c>Año</c>, <c>Trimestre</c>…).
    /// </summary>
    public static int? ClaveDesdeTexto(string nivel, string texto)
    {
        // Empty or blank text maps to the "no date" key rather than to null; null is reserved for
        // text that fails to parse.
        if (string.IsNullOrWhiteSpace(texto)) return int.MinValue;
        texto = texto.Trim();
        switch (nivel)
        {
            case "anio":
            case "diasemana":
                return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out int codigo)
                    ? codigo
                    : null;
            case "trimestre":
            {
                // The separator is the two-character string "-T", so "2026-T3" splits into exactly
                // two parts; a bare "2026-3" yields one part and is rejected.
                string[] partes = texto.Split("-T", StringSplitOptions.None);
                return partes.Length == 2
                    && int.TryParse(partes[0], out int anio)
                    && int.TryParse(partes[1], out int trimestre)
                    && trimestre is >= 1 and <= 4
                    ? anio * 10 + trimestre
                    : null;
            }
            case "mes":
            {
                // Only the first two parts are read, so a full "2026-06-15" date also parses as
                // month 202606; the day is ignored.
                string[] partes = texto.Split('-');
                return partes.Length >= 2
                    && int.TryParse(partes[0], out int anio)
                    && int.TryParse(partes[1], out int mes)
                    && mes is >= 1 and <= 12
                    ? anio * 100 + mes
                    : null;
            }
            // Day and week text go through the date parser and then Clave, so any date inside a
            // week canonicalises to that week's Monday.
            default:
                DateOnly? dia = Dia(texto);
                return dia is { } d ? Clave(nivel, d.DayNumber) : null;
        }
    }

    /// <summary>La fecha de un texto estándar AAAA-MM-DD; null si no parsea.</summary>
    public static DateOnly? Dia(string texto) =>
        string.IsNullOrWhiteSpace(texto)
            || !DateOnly.TryParseExact(
                texto.Trim(),
                new[] { "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy" },
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateOnly fecha)
            ? null
            : fecha;

    /// <summary>Rango [desde, hasta] cubierto por la clave <paramref name="clave"/> del nivel (por grupo).</summary>
    public static (DateOnly Desde, DateOnly Hasta)? RangoDeClave(string nivel, int clave)
    {
        if (clave == int.MinValue) return null;
        switch (nivel)
        {
            case "anio":
                return (new DateOnly(clave, 1, 1), new DateOnly(clave, 12, 31));
            case "trimestre":
            {
                // Quarter 3 of 2026 (key 20263) starts in month (3-1)*3+1 = 7, so the range runs
                // from 1 Jul to 30 Sep.
                DateOnly ini = new(clave / 10, (clave % 10 - 1) * 3 + 1, 1);
                return (ini, ini.AddMonths(3).AddDays(-1));
            }
            case "mes":
            {
                DateOnly ini = new(clave / 100, clave % 100, 1);
                return (ini, ini.AddMonths(1).AddDays(-1));
            }
            case "semana":
                return (DateOnly.FromDayNumber(clave), DateOnly.FromDayNumber(clave + 6));
            case "dia":
                return (DateOnly.FromDayNumber(clave), DateOnly.FromDayNumber(clave));
            default:
                return null;
        }
    }

    /// <summary>Número de orden consecutivo del grupo de un nivel, para saber si dos grupos son contiguos.</summary>
    public static int Ordinal(string nivel, int clave) => nivel switch
    {
        "trimestre" => clave / 10 * 4 + (clave % 10),
        "mes" => clave / 100 * 12 + (clave % 100),
        "semana" => clave / 7,
        _ => clave,
    };

    /// <summary>El nivel al que se baja con el "+" de la barra de herramientas.</summary>
    public static string? NivelSiguiente(string nivel) => nivel switch
    {
        "anio" => "trimestre",
        "trimestre" => "mes",
        "mes" => "dia",
        "semana" => "dia",
        _ => null, // Ya en día: nada más fino.
    };

    /// <summary>
    /// El rango que cada preajuste del pivote superior cubre, hasta hoy.
    /// <c>null</c> si el preajuste no se conoce. La semana empieza en lunes (ISO 8601).
    /// </summary>
    public static (DateOnly Desde, DateOnly Hasta)? Rango(string periodo, DateOnly hoy)
    {
        // Uses Monday-based weeks: on a Sunday (DiaSemana 7) this goes back 6 days.
        DateOnly lunes = hoy.AddDays(1 - DiaSemana(hoy));
        DateOnly inicioTrimestre = new(hoy.Year, (hoy.Month - 1) / 3 * 3 + 1, 1);
        switch (periodo)
        {
            case "hoy":             return (hoy, hoy);
            case "ayer":            return (hoy.AddDays(-1), hoy.AddDays(-1));
            // Semana que va: lunes a hoy.
            case "semana":          return (lunes, hoy);
            case "semana_anterior": return (lunes.AddDays(-7), lunes.AddDays(-1));
            case "mes":             return (new DateOnly(hoy.Year, hoy.Month, 1), hoy);
            // The previous month is computed from the first of the current month, so it is always
            // a complete month, whatever day today is.
            case "mes_anterior":    return (new DateOnly(hoy.Year, hoy.Month, 1).AddMonths(-1), new DateOnly(hoy.Year, hoy.Month, 1).AddDays(-1));
            case "trimestre":       return (inicioTrimestre, hoy);
            case "anio":            return (new DateOnly(hoy.Year, 1, 1), hoy);
            case "anio_anterior":   return (new DateOnly(hoy.Year - 1, 1, 1), new DateOnly(hoy.Year - 1, 12, 31));
            // These ranges include both ends, so "last 7" means today plus the 6 days before it.
            case "ult7":            return (hoy.AddDays(-6), hoy);
            case "ult30":           return (hoy.AddDays(-29), hoy);
            case "ult90":           return (hoy.AddDays(-89), hoy);
            case "ult365":          return (hoy.AddDays(-364), hoy);
            default:                return null;
        }
    }

    /// <summary>
    /// El período equivalente anterior para comparar: el mismo rango un año antes si se pide
    /// comparar con el año anterior; si no, el mes, trimestre, año o semana anterior según el
    /// preajuste. Un rango sin preajuste que sea un mes natural completo compara con el mes
    /// completo anterior; cualquier otro rango se corre hacia atrás con su misma duración en días.
    /// </summary>
    public static (DateOnly Desde, DateOnly Hasta) Anterior((DateOnly Desde, DateOnly Hasta) rango, string periodo, string comparar)
    {
        if (comparar == "anio_anterior")
        {
            // When comparing with the year before, the same dates are shifted; AddYears turns 29
            // Feb into 28 Feb.
            return (rango.Desde.AddYears(-1), rango.Hasta.AddYears(-1));
        }

        (DateOnly ini, DateOnly fin) = rango;
        switch (periodo)
        {
            case "mes":
            case "mes_anterior":
                // The month to date is compared with the same days of the previous month; an end
                // day of 31 is clamped to that month's length by MismoDiaDelMes.
                return (ini.AddMonths(-1), MismoDiaDelMes(ini.AddMonths(-1), fin.Day));
            case "trimestre":
                return (ini.AddMonths(-3), fin.AddMonths(-3));
            case "anio":
            case "anio_anterior":
                return (ini.AddYears(-1), fin.AddYears(-1));
            case "semana":
            case "semana_anterior":
                return (ini.AddDays(-7), fin.AddDays(-7));
            default:
                // Ya es un mes natural completo: su anterior es el mes anterior completo.
                if (ini.Day == 1 && fin == ini.AddMonths(1).AddDays(-1))
                {
                    return (ini.AddMonths(-1), ini.AddDays(-1));
                }
                // Shift by the range's length including both ends: 10–16 Jun (7 days) becomes 3–9
                // Jun, so the two ranges never overlap.
                int d = fin.DayNumber - ini.DayNumber + 1;
                return (ini.AddDays(-d), fin.AddDays(-d));
        }
    }

    /// <summary>
    /// El día del mes pedido dentro del mes que empieza en <paramref name="inicioMes"/>, sin
    /// pasarse del último día del mes (31 ene → 28/29 feb).
    /// </summary>
    private static DateOnly MismoDiaDelMes(DateOnly inicioMes, int dia) =>
        new(inicioMes.Year, inicioMes.Month, Math.Min(dia, DateTime.DaysInMonth(inicioMes.Year, inicioMes.Month)));

    /// <summary>El rango en cristiano para la cabecera: «jun 2026», «1–15 jun», «06/07/26».</summary>
    public static string Texto((DateOnly Desde, DateOnly Hasta) r)
    {
        var (ini, fin) = r;
        if (ini == fin) return ini.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
        // A full calendar month is tested before the same-month case so that it shows as "jun
        // 2026" rather than "1–30 jun".
        if (ini.Day == 1 && fin == ini.AddMonths(1).AddDays(-1)) return $"{MesesCortos[ini.Month - 1]} {ini.Year}";
        if (ini.Year == fin.Year && ini.Month == fin.Month) return $"{ini.Day}–{fin.Day} {MesesCortos[ini.Month - 1]}";
        // The full-year case is checked after the same-month case; the two never overlap, because
        // a full year spans different months.
        if (ini.Month == 1 && ini.Day == 1 && fin.Month == 12 && fin.Day == 31 && ini.Year == fin.Year) return ini.Year.ToString(CultureInfo.InvariantCulture);
        return ini.ToString("dd/MM", CultureInfo.InvariantCulture) + "–" + fin.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
    }
}
