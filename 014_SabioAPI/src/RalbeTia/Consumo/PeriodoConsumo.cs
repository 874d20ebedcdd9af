using System.Globalization;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Un tramo de días, de un día a otro y ambos incluidos, para mirar el consumo.
/// </summary>
public readonly record struct PeriodoConsumo(DateOnly Desde, DateOnly Hasta)
{
    /// <summary>Cuántos meses atrás se puede mirar.</summary>
    public const int MesesAtras = 12;

    /// <summary>Hoy, en UTC.</summary>
    public static DateOnly Hoy() => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>El día 1 del mes en curso hasta hoy.</summary>
    public static PeriodoConsumo MesEnCurso()
    {
        DateOnly hoy = Hoy();
        // On the first day of a month this period is a single day, so Dias is 1.
        return new(new DateOnly(hoy.Year, hoy.Month, 1), hoy);
    }

    /// <summary>El día más atrás que se puede mirar: el 1 del mes, doce meses antes.</summary>
    public static DateOnly Primero()
    {
        DateOnly hoy = Hoy();
        // The window starts on day 1 of a month, so it always holds twelve whole months plus the
        // current one.
        return new DateOnly(hoy.Year, hoy.Month, 1).AddMonths(-MesesAtras);
    }

    /// <summary>
    /// Both ends count: Desde equal to Hasta gives 1, and Anterior for a ten-day period is the ten
    /// days ending the day before Desde.
    /// </summary>
    public int Dias => Hasta.DayNumber - Desde.DayNumber + 1;

    /// <summary>El tramo de la misma cantidad de días, justo antes de este.</summary>
    public PeriodoConsumo Anterior => new(Desde.AddDays(-Dias), Desde.AddDays(-1));

    public bool EnCurso => Hasta >= Hoy();

    /// <summary>
    /// Lee el tramo pedido por la URL. Sin hasta, es hoy; sin desde, los treinta días que
    /// terminan en hasta (o en hoy, si hasta es posterior). Un hasta que llega al día de hoy
    /// en UTC-3 se lleva al hoy UTC. Nulo si una fecha no se lee, si el tramo está al revés o
    /// si empieza antes de <see cref="Primero"/>.
    /// </summary>
    public static PeriodoConsumo? Leer(string? desde, string? hasta)
    {
        DateOnly hoyUtc = Hoy();
        DateOnly hoyAr = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-3));
        // The default start is 29 days before the end, so 30 days with both ends counted. An end
        // later than today anchors those 30 days on today instead.
        if (!Fecha(hasta, hoyUtc, out DateOnly c) ||
            !Fecha(desde, (c > hoyUtc ? hoyUtc : c).AddDays(-29), out DateOnly d))
        {
            return null;
        }

        // The UTC-3 date can lag the UTC date by a day. An end that is today (or later) there
        // becomes the UTC today, so usage already recorded under the next UTC day is included and
        // future ends are capped.
        if (c >= hoyAr)
        {
            c = hoyUtc;
        }

        // Checked after the end is adjusted, so a start later than the adjusted end is rejected.
        return d <= c && d >= Primero() ? new(d, c) : null;
    }

    static bool Fecha(string? texto, DateOnly siFalta, out DateOnly fecha)
    {
        // fecha is preset to the fallback for a blank text. A failed TryParseExact overwrites it,
        // but false is returned then.
        fecha = siFalta;
        return string.IsNullOrWhiteSpace(texto)
            || DateOnly.TryParseExact(
                texto.Trim(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out fecha);
    }

    public override string ToString() =>
        Desde.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        + ".."
        + Hasta.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
