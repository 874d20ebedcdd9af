namespace QuataTia.DTOs.Exportaciones;

/// <summary>
/// La rejilla de un informe de ancho fijo.
///
/// Controla que las columnas, en su orden, vayan una detrás de otra sin huecos ni pisadas:
/// una columna pisada no da error, da un archivo que parece bien y se lee mal.
/// </summary>
public static class PosicionesDeTxt
{
    /// <summary>El problema, en una línea, o null si la rejilla cierra.</summary>
    public static string? Controlar(IEnumerable<SalidaExportacionDTO> salidas)
    {
        // A null list counts as empty; a missing Orden sorts as zero, and ties keep their input
        // order because OrderBy is stable.
        var ordenadas = (salidas ?? []).OrderBy(x => x.Orden ?? 0).ToList();

        // A report with no positions anywhere is not fixed-width, so there is nothing to check; an
        // empty list also ends here.
        if (ordenadas.All(s => (s.Desde ?? 0) == 0 && (s.Hasta ?? 0) == 0))
        {
            return null;
        }

        // Dónde terminó la columna anterior.
        int esperado = 0;

        // Positions are 1-based and inclusive, so each column has to start right after the
        // previous one ends. Example: the first one 1..10, the next one from 11.
        foreach (var s in ordenadas)
        {
            int desde = s.Desde ?? 0;
            int hasta = s.Hasta ?? 0;

            // Once any column has positions, all of them need them; one left at zero stops the
            // check.
            if (desde <= 0 || hasta <= 0)
            {
                return $"la columna {s.Campo} necesita desde y hasta mayores que cero.";
            }

            if (desde > hasta)
            {
                return $"en la columna {s.Campo}, desde no puede ser mayor que hasta.";
            }

            // With esperado = 10, a start of 13 is a gap covering 11 to 12, and a start of 9
            // overlaps the previous column.
            if (desde != esperado + 1)
            {
                return desde > esperado + 1
                    ? $"hay un hueco antes de {s.Campo}: posiciones {esperado + 1} a {desde - 1}."
                    : $"la columna {s.Campo} se pisa con la anterior: arranca en {desde} y la anterior termina en {esperado}.";
            }

            // Only the first problem is reported; the check stops there.
            esperado = hasta;
        }

        return null;
    }
}
