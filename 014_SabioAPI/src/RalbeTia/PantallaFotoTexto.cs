/*
 * Turns the operator's screen snapshot into bounded plain text: up to five errors, ten filters, 25
 * labelled form fields and two grids of up to 15 rows by 12 columns. Sections are appended in that
 * order, each skipped when empty. Every value goes through Linea, which flattens it to one line
 * and cuts it, and the whole text is capped at MaxTotal characters.
 */
using System.Text;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Resume en texto acotado la foto de pantalla que manda el operador: errores vistos, filtros,
/// campos del formulario y grillas.
/// </summary>
public static class PantallaFotoTexto
{
    /// <summary>Tope del texto completo; lo que sobra se recorta.</summary>
    private const int MaxTotal = 6000;
    private const int MaxGrillas = 2;
    private const int MaxFilas = 15;
    private const int MaxColumnas = 12;
    private const int MaxCelda = 60;

    /// <summary>Null cuando no hay foto o no hay nada que resumir.</summary>
    public static string? Armar(AgentPantallaFotoDTO? foto)
    {
        if (foto is null) return null;
        var txt = new StringBuilder();

        foreach (var e in foto.Errores.Take(5))
        {
            // Only Tipo "aviso" is labelled Aviso; any other value is labelled Error.
            txt.Append("  · ").Append(e.Tipo == "aviso" ? "Aviso" : "Error").Append(" que vio a las ").Append(e.Hora.ToString("HH:mm")).Append(": ");
            if (!string.IsNullOrWhiteSpace(e.Titulo)) txt.Append(Linea(e.Titulo, 120)).Append(" — ");
            txt.Append('"').Append(Linea(e.Mensaje, 400)).Append('"');
            if (!string.IsNullOrWhiteSpace(e.Pantalla)) txt.Append(" (en ").Append(Linea(e.Pantalla, 20)).Append(')');
            txt.Append('\n');
        }

        // Blank filters are dropped before the first ten are taken.
        var filtros = foto.Filtros.Where(f => !string.IsNullOrWhiteSpace(f)).Take(10).Select(f => Linea(f, 120)).ToList();
        if (filtros.Count > 0)
            txt.Append("  · Filtros aplicados: ").Append(string.Join(" · ", filtros)).Append('\n');

        // Fields need only a label; an empty value is shown as "(vacío)".
        var camposConValor = foto.Campos.Where(c => !string.IsNullOrWhiteSpace(c.Etiqueta)).Take(25).ToList();
        if (camposConValor.Count > 0)
            txt.Append("  · Campos del formulario: ").Append(string.Join(" · ", camposConValor.Select(c =>
            {
                var entrada = Linea(c.Etiqueta, MaxCelda) + " = " + (string.IsNullOrWhiteSpace(c.Valor) ? "(vacío)" : Linea(c.Valor, 200));
                return string.IsNullOrWhiteSpace(c.Error) ? entrada : entrada + " [error: " + Linea(c.Error, 200) + "]";
            })))
            .Append('\n');

        // Grids with no columns do not count toward the two-grid limit.
        foreach (var g in foto.Grillas.Where(g => g.Columnas.Count > 0).Take(MaxGrillas))
        {
            txt.Append("  · Grilla: ").Append(g.Total).Append(" registros");
            if (g.Paginas > 1) txt.Append(", página ").Append(g.Pagina).Append(" de ").Append(g.Paginas);
            if (!string.IsNullOrWhiteSpace(g.Busqueda)) txt.Append(", buscando \"").Append(Linea(g.Busqueda, 80)).Append('"');
            if (!string.IsNullOrWhiteSpace(g.Orden)) txt.Append(", orden ").Append(Linea(g.Orden, MaxCelda));
            var filas = g.Filas.Take(MaxFilas).ToList();
            // For example, Total 120 with 15 rows shown appends " (se ven 15)".
            txt.Append(filas.Count < g.Total ? $" (se ven {filas.Count})" : "");
            txt.Append(":\n");
            txt.Append("    ").Append(string.Join(" | ", g.Columnas.Take(MaxColumnas).Select(c => Linea(c, 40)))).Append('\n');
            foreach (var fila in filas)
                txt.Append("    ").Append(string.Join(" | ", fila.Take(MaxColumnas).Select(v => Linea(v, MaxCelda)))).Append('\n');
        }

        if (txt.Length == 0) return null;
        // Over 6000 characters, the text is cut at exactly 6000, possibly in the middle of a line,
        // and a marker is added. Otherwise the trailing newline is trimmed.
        return txt.Length <= MaxTotal ? txt.ToString().TrimEnd() : txt.ToString(0, MaxTotal) + "\n  · (foto recortada)";
    }

    private static string Linea(string? valor, int tope)
    {
        // Line breaks become spaces and '|' becomes '/', so a value cannot break a grid row; for
        // example, "a|b" becomes "a/b".
        var s = (valor ?? string.Empty).ReplaceLineEndings(" ").Replace('|', '/').Trim();
        // A cut value keeps tope characters plus an ellipsis, so its length is tope + 1.
        return s.Length <= tope ? s : s[..tope] + "…";
    }
}
