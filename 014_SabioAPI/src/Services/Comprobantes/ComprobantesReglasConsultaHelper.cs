/*
 * Reads a rules text of semicolon-separated "ORIGIN->DEST" pairs, trimmed and compared
 * case-insensitively, to find the destinations of one origin, the origins of one destination, or
 * whether one pair exists. Destination codes are cut to their first three characters before
 * comparing or returning. HayReglaCon reuses the destination lookup instead of parsing the text
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SabioAPI.Services.Comprobantes;

public static class ComprobantesReglasConsultaHelper
{
    /// <summary>
    /// Returns the distinct upper-cased destinations for the origin, or an empty list when either
    /// input is blank. Example: "fca-&gt;rem;FCA-&gt;REMITO;X-&gt;Y" with origin "fca" yields
    /// ["REM"], because "REMITO" is cut to "REM" and dropped as a duplicate.
    /// </summary>
    public static List<string> ObtenerReglasDestino(string? reglasTexto, string? comproOrigen)
    {
        var lista = new List<string>();
        if (string.IsNullOrWhiteSpace(reglasTexto) || string.IsNullOrWhiteSpace(comproOrigen))
        {
            return lista;
        }

        var origen = comproOrigen.Trim().ToUpperInvariant();
        var partes = reglasTexto.Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var parte in partes)
        {
            var limpio = parte.Trim().ToUpperInvariant();
            int idx = limpio.IndexOf("->", StringComparison.Ordinal);
            // An index of -1 (no arrow) or 0 (nothing before the arrow) makes the part unusable,
            // so it is skipped.
            if (idx <= 0)
            {
                continue;
            }

            var left = limpio.Substring(0, idx).Trim();
            // The left side is not cut to three characters here, so the origin must match the
            // whole left side.
            if (!left.Equals(origen, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var right = limpio[(idx + 2)..].Trim();
            if (right.Length >= 3)
            {
                right = right[..3];
            }

            if (!string.IsNullOrEmpty(right) && !lista.Contains(right, StringComparer.OrdinalIgnoreCase))
            {
                lista.Add(right);
            }
        }

        return lista;
    }

    public static List<string> ObtenerReglasOrigen(string? reglasTexto, string? comproDestino)
    {
        var lista = new List<string>();
        if (string.IsNullOrWhiteSpace(reglasTexto) || string.IsNullOrWhiteSpace(comproDestino))
        {
            return lista;
        }

        var destino = comproDestino.Trim().ToUpperInvariant();
        // Cut so it can match right sides, which are also cut to three characters.
        if (destino.Length > 3)
        {
            destino = destino[..3];
        }

        var partes = reglasTexto.Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var parte in partes)
        {
            var limpio = parte.Trim().ToUpperInvariant();
            int idx = limpio.IndexOf("->", StringComparison.Ordinal);
            if (idx <= 0)
            {
                continue;
            }

            var right = limpio[(idx + 2)..].Trim();
            if (right.Length >= 3)
            {
                right = right[..3];
            }

            if (!right.Equals(destino, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var left = limpio.Substring(0, idx).Trim();
            // Unlike in ObtenerReglasDestino, origins are cut to three characters before they are
            // returned.
            if (left.Length >= 3)
            {
                left = left[..3];
            }

            if (!string.IsNullOrEmpty(left) && !lista.Contains(left, StringComparer.OrdinalIgnoreCase))
            {
                lista.Add(left);
            }
        }

        return lista;
    }

    /// <summary>
    /// Returns false when the destination is blank. A blank rules text or origin gives an empty
    /// list and so also returns false.
    /// </summary>
    public static bool HayReglaCon(string? reglasTexto, string? comproOrigen, string? comproDestino)
    {
        if (string.IsNullOrWhiteSpace(comproDestino))
        {
            return false;
        }

        var dest = comproDestino.Trim().ToUpperInvariant();
        if (dest.Length > 3)
        {
            dest = dest[..3];
        }

        var reglas = ObtenerReglasDestino(reglasTexto, comproOrigen);
        return reglas.Any(d => d.Equals(dest, StringComparison.OrdinalIgnoreCase));
    }
}
