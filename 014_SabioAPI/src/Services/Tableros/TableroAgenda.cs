using System.Globalization;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Calcula cuándo le toca a un tablero ejecutarse a partir de su configuración. Pura: no
/// consulta ni escribe nada, así que se prueba sin base de datos.
/// </summary>
internal static class TableroAgenda
{
    // Letras de cada día, en orden de la semana (L = lunes … D = domingo).
    private const string LetrasDias = "LMXJVSD";

    /// <summary>Cada cuántos minutos, nunca menos de 15.</summary>
    public static int Cada(TableroConsultaDTO c) => Math.Max(c.CadaMinutos, 15);

    /// <summary>Las horas de modo agenda del día, ya validadas.</summary>
    public static List<TimeOnly> Horas(TableroConsultaDTO c) =>
        c.Horas
            .Select(h => (TimeOnly?)(TimeOnly.TryParseExact(h?.Trim(), ["HH:mm", "H:mm", "HH"],
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null))
            .Where(t => t.HasValue)
            .Select(t => t!.Value)
            .Distinct()
            .OrderBy(t => t)
            .ToList();

    /// <summary>¿Es día de actualizar? (L `1`–D `7`);  vacío/null = todos los días.</summary>
    public static bool DiaHabil(TableroConsultaDTO c, DateTime momento)
    {
        // Empty means every day. Uppercasing lets lowercase letters match too.
        var dias = string.IsNullOrWhiteSpace(c.Dias) ? LetrasDias : c.Dias!.ToUpperInvariant();
        // The weekday number runs from Monday 1 to Sunday 7, so subtracting 1 indexes LetrasDias.
        return dias.Contains(LetrasDias[TableroFechas.DiaSemana(DateOnly.FromDateTime(momento)) - 1]);
    }

    /// <summary>¿Está dentro de la ventana horaria? `[D, H)`; fuera o en otro día espera.</summary>
    public static bool EnVentana(TableroConsultaDTO c, DateTime momento)
    {
        var (desde, hasta) = Ventana(c);
        return DiaHabil(c, momento) && momento.Hour >= desde && momento.Hour < hasta;
    }

    private static (int Desde, int Hasta) Ventana(TableroConsultaDTO c)
    {
        var desde = Math.Clamp(c.HoraDesde, 0, 23);
        // The end hour is always at least one hour after the start, so the window is never empty.
        // For example, from 23 to 5 becomes 23 to 24.
        return (desde, Math.Clamp(c.HoraHasta, desde + 1, 24));
    }

    /// <summary>
    /// Cuándo le toca la próxima vez que corra el servicio. Dentro de la ventana hay pasos
    /// exactos de `CadaMinutos`; fuera de ella (otro día o de noche) espera a que abra.
    /// </summary>
    public static DateTime Proxima(TableroConsultaDTO c, DateTime? ultima, DateTime ahora)
    {
        // A dashboard that has never run is due immediately.
        if (ultima is null) return ahora;

        var horas = Horas(c);
        if (horas.Count > 0)
        {
            // A horas fijas: la próxima que toque, de ese día o de los siguientes.
            var dia = DateOnly.FromDateTime(ultima.Value);
            // Nine days is more than a full week, so any allowed weekday is reached. If no letter
            // in Dias matches, it falls back to one day after the last run.
            for (var paso = 0; paso < 9; paso++, dia = dia.AddDays(1))
                foreach (var h in horas)
                {
                    var momento = dia.ToDateTime(h);
                    // The time must be strictly after the last run, so the same slot never fires
                    // twice.
                    if (momento > ultima.Value && DiaHabil(c, momento)) return momento;
                }
            return ultima.Value.AddDays(1);
        }

        // Example: last run at 17:50 every 30 minutes gives 18:20. With a window from 8 to 18, the
        // loop then moves it to 08:00 the next day.
        var paso2 = ultima.Value.AddMinutes(Cada(c));
        var (desde, hasta) = Ventana(c);
        // Each attempt jumps to a window opening. Nine attempts bound the loop when no weekday
        // matches, and the last candidate is returned even if it is outside the window.
        for (var intento = 0; intento < 9 && !EnVentana(c, paso2); intento++)
            paso2 = paso2 < paso2.Date.AddHours(desde)
                ? paso2.Date.AddHours(desde)   // su día aún no abre: empieza la ventana
                : paso2.Date.AddDays(1).AddHours(desde);

        return paso2;
    }

    /// <summary>¿Le toca ya a este tablero?</summary>
    public static bool Toca(TableroConsultaDTO c, DateTime? ultima, DateTime ahora) =>
        Proxima(c, ultima, ahora) <= ahora;
}
