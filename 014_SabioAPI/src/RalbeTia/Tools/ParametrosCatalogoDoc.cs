/*
 * Reads the parameter catalog markdown once and answers, for one parameter code, with bullet lines
 * of what that catalog says about it. `Cargar` walks the file line by line and tracks the current
 * `##` section and `###` subtitle. It sorts backtick-quoted codes into table rows, codes no
 * product code reads, warning notes and prefix families, all stored in one `Contenido`.
 * `Describir` looks the code up in each of those four stores and joins every match. A missing or
 * unreadable file gives empty content, so every lookup returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Toma lo que SABE de UN código —de la fuente verificada
/// (<c>Agente/ParametrosCatalogo.md</c>)— y lo formatea para sumárselo al resultado de
/// <c>radiografia_parametro</c>.
/// </summary>
internal static class ParametrosCatalogoDoc
{
    /// <summary>
    /// Group 1 is the text between a pair of backticks, so "`TIPR`, `TIPR##`" yields TIPR and
    /// TIPR##.
    /// </summary>
    private static readonly Regex Codigos = new("`([^`]+)`", RegexOptions.Compiled);

    /// <summary>Lo verificado del código, armado como viñetas; <c>null</c> si no hay nada.</summary>
    public static string? Describir(string codigo)
    {
        // Blank input returns before `Datos.Value`, so it never triggers loading the file.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        var c = Datos.Value;
        var sb = new StringBuilder();

        if (c.Filas.TryGetValue(codigo, out var fila))
        {
            sb.Append("- Sección: ").Append(fila.Seccion).Append('\n');
            sb.Append("- Qué hace: ").Append(fila.QueHace).Append('\n');
            if (!string.IsNullOrWhiteSpace(fila.Casilleros))
            {
                sb.Append("- Casilleros: ").Append(fila.Casilleros).Append('\n');
            }
        }

        // A code can sit both in a table row and in the unused list; the parts add up rather than
        // exclude each other.
        if (c.Fosiles.Contains(codigo))
        {
            sb.Append("- Es uno de los que ningún código del producto lee: cambiarlo no hace nada. ")
              .Append("Decilo antes de tocarlo; lo que el usuario quiere seguramente se llama distinto.\n");
        }

        if (c.Notas.TryGetValue(codigo, out var nota))
        {
            sb.Append("- Aviso: ").Append(nota).Append('\n');
        }

        // The length check keeps a code equal to the bare prefix out of its own family: with
        // prefix "MA", "MA01" matches but "MA" does not. Several families can match one code.
        foreach (var (prefijo, texto) in c.Familias)
        {
            if (codigo.Length > prefijo.Length &&
                codigo.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("- Es de la familia ").Append(prefijo).Append("…: ").Append(texto).Append('\n');
            }
        }

        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// `Lazy` parses the file on first use only and caches the result for the life of the process,
    /// so later edits to the file are not seen.
    /// </summary>
    private static readonly Lazy<Contenido> Datos = new(static () => Cargar(Path.Combine(
        AppContext.BaseDirectory, "SabioIA", "Docs", "Agente", "ParametrosCatalogo.md")));

    private static Contenido Cargar(string ruta)
    {
        var c = new Contenido();
        string[] lineas;
        try
        {
            if (!File.Exists(ruta))
            {
                return c;
            }

            lineas = File.ReadAllLines(ruta);
        }
        catch (IOException)
        {
            return c;
        }

        var seccion = string.Empty;
        var subTitulo = string.Empty;
        foreach (var linea in lineas)
        {
            var l = linea.Trim();
            if (l.StartsWith("### ", StringComparison.Ordinal))
            {
                subTitulo = Limpio(l[4..]);
                continue;
            }

            if (l.StartsWith("## ", StringComparison.Ordinal))
            {
                seccion = Limpio(l[3..]);
                // Clearing the subtitle makes rows under a new section take the section name until
                // another `###` appears.
                subTitulo = string.Empty;
                continue;
            }

            var codigos = Codigos.Matches(l).Select(static m => m.Groups[1].Value.Trim()).ToList();
            if (codigos.Count == 0)
            {
                continue;
            }

            // Any section whose heading contains "no hacen nada" is treated as the section of
            // unused codes.
            var eraFosiles = seccion.Contains("no hacen nada", StringComparison.OrdinalIgnoreCase);

            if (l.StartsWith('|'))
            {
                // Una fila de tabla, con los códigos encimados.
                //   | `TIPR`, `TIPR##`, … | qué hace | casilleros |
                var celdas = l.Trim('|').Split('|');
                // Only codes in the first cell become keys; every one of them shares the same
                // `Fila`, and `TryAdd` keeps the first row seen for a repeated code.
                var primeros = Codigos.Matches(celdas[0]).Select(static m => m.Groups[1].Value.Trim()).ToList();
                if (celdas.Length >= 2 && primeros.Count > 0)
                {
                    var fila = new Fila(
                        string.IsNullOrEmpty(subTitulo) ? seccion : subTitulo,
                        Limpio(celdas[1]),
                        celdas.Length > 2 ? Limpio(celdas[2]) : null);
                    foreach (var código in primeros)
                    {
                        c.Filas.TryAdd(código, fila);
                    }
                }

                continue;
            }

            // A line is a plain list when nothing but whitespace is left after removing codes,
            // middle dots and commas: "`LIMITE`, `MAXGIRO`, · `CANTODR`" adds all three.
            if (eraFosiles && Codigos.Replace(l, "").Replace("·", "").Replace(",", "").Trim().Length == 0)
            {
                // Lista corrida de fósiles: `LIMITE`, `MAXGIRO`, · `CANTODR`.
                foreach (var código in codigos)
                {
                    c.Fosiles.Add(código);
                }

                continue;
            }

            if (!l.StartsWith("- ", StringComparison.Ordinal) || codigos.Count == 0)
            {
                continue;
            }

            // Viñeta:  - `CODIGO` (familia) — texto.
            var codigo = codigos[0];
            // Drops "- ", the first quoted code and leading dashes or colons: "- `X` — text"
            // becomes "text".
            var texto = Limpio(l[2..]
                .Replace("`" + codigo + "`", "")
                .Trim().TrimStart('—', '-', ':').Trim());

            // Under a subtitle mentioning "sufijo", trailing '#', '…', '.' and spaces are
            // stripped: "MA##" gives "MA", "DATOS-PC#####" gives "DATOS-PC"; a code made only of
            // those characters is skipped.
            if (subTitulo.Contains("sufijo", StringComparison.OrdinalIgnoreCase))
            {
                // Familia por prefijo: `MA##`, `SA##`, `DATOS-PC#####`…
                var prefijo = codigo.TrimEnd('#', '…', '.', ' ');
                if (prefijo.Length > 0)
                {
                    c.Familias.Add((prefijo, texto));
                }
            }
            else if (eraFosiles)
            {
                c.Notas.TryAdd(codigo, texto);
                if (texto.Contains("fósil", StringComparison.OrdinalIgnoreCase))
                {
                    c.Fosiles.Add(codigo);
                }
            }
        }

        return c;
    }

    /// <summary>
    /// Removes bold markers so headings and cells compare and print as plain text.
    /// </summary>
    private static string Limpio(string texto) => texto.Replace("**", "").Trim();

    /// <summary>
    /// `Seccion` holds the subtitle when one is set, otherwise the section.
    /// </summary>
    private sealed record Fila(string Seccion, string QueHace, string? Casilleros);

    /// <summary>
    /// All lookups ignore case, so "tipr" finds entries written as TIPR.
    /// </summary>
    private sealed class Contenido
    {
        public Dictionary<string, Fila> Filas { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Fosiles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Notas { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<(string Prefijo, string Texto)> Familias { get; } = [];
    }
}
