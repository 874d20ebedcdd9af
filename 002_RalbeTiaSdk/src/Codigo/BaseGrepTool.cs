/*
 * Answers grep-style queries over the stored procedures, triggers, views and functions of the
 * current company's database. ExecuteAsync loads every object with its text through
 * LogicaDeLaBase, narrows the objects by type, name and table, then scans the lines of each
 * remaining object in memory with the compiled pattern. Results come back either as a list of
 * objects with counts (Objetos) or as matching lines with their context (Lineas). Both page with
 * desde and max and report how many results remain, so the caller can continue. With no pattern
 * and no narrowing, only a count per type is returned.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RalbeTia.Sdk.Sql;
using RalbeTia.Sdk.Tools;

namespace RalbeTia.Sdk.Codigo;

/// <summary>
/// Busca en la lógica que vive en la base de esta empresa: procedimientos almacenados,
/// triggers, vistas y funciones.
///
///   base_grep tabla="DETMOVNOCONART"   → los triggers de la tabla y los objetos que la nombran
///   base_grep nombre="P_DETSALDOS*"    → los objetos con ese nombre
///
/// Los objetos con su texto los trae <see cref="LogicaDeLaBase"/>, y a partir de ahí todo se
/// busca en memoria con <see cref="Regex"/>, línea por línea. El patrón no se pasa a la base.
/// </summary>
public sealed class BaseGrepTool : IAgentTool
{
    /// <summary>
    /// Upper bound for the contexto argument; the value is clamped to 0..20 before use.
    /// </summary>
    const int MaxContexto = 20;
    /// <summary>
    /// Upper bound for max; a request for more than 500 matches or objects is clamped to 500.
    /// </summary>
    const int MaxResultados = 500;
    /// <summary>
    /// Character budget for the line listing. Once a match's block would push the output past this,
    /// the listing stops, but the first match is always kept, so a call never returns only the
    /// header.
    /// </summary>
    const int TopeCaracteres = 36_000;
    /// <summary>
    /// Source lines longer than this are cut to 400 characters and marked with an ellipsis, so one
    /// huge line cannot use up the budget.
    /// </summary>
    const int LargoMaxLinea = 400;
    readonly IReadOnlySqlExecutor _sql;
    readonly LogicaDeLaBase _logica;

    public BaseGrepTool(IReadOnlySqlExecutor sql, LogicaDeLaBase logica)
    {
        _sql = sql;
        _logica = logica;
    }

    public ToolDescriptor Descriptor { get; } = new ToolDescriptor
    {
        Name = "base_grep",
        Description = """
            Busca en la lógica que vive en la base de ESTA empresa: procedimientos almacenados, triggers, vistas y
            funciones, en la versión instalada acá (puede no ser la del código del producto). Es grep: expresión regular
            línea por línea, sin cupo.

            Para qué: buena parte de lo que hace el escritorio pasa adentro de la base (el saldo pendiente de un
            comprobante, el stock que mueve un trigger, una vista que arma un informe). Cuando el código o el
            investigador nombran un procedimiento, una vista o un trigger, o cuando un número no cierra, mirá acá cómo
            está en esta base antes de concluir.

            Cómo:
            - patron: regex .NET en el fuente ("ORICON\s*=\s*1", "DETCONXNOCONXART", "UPDATE\s+STOCK"). literal=true
              para texto tal cual. No distingue mayúsculas salvo mayusculas=true.
            - tabla: los triggers de esa tabla y los objetos que la nombran (con tipo=trigger, sólo sus triggers: qué
              pasa al grabar en ella).
            - nombre: por nombre, separados por coma ("P_DETSALDOS*", "V_SALDOS"). tipo: procedimiento, trigger, vista o
              funcion.
            - Sin patrón devuelve la lista de objetos (con cuándo corre cada trigger y los parámetros de cada
              procedimiento). Después leé el que importa con base_leer.

            Lo que leés es para entender: no pegues el fuente en la respuesta. Contá qué hace con las palabras del
            sistema (la tabla, la columna, el valor que mira).
            """,
        ParametersSchema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["patron"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Expresión regular (.NET) que se busca en cada línea del fuente, o el texto tal cual con literal=true. Sin patrón, lista los objetos.",
                },
                ["literal"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true busca el patrón tal cual (sin regex). Default false.",
                },
                ["mayusculas"] = new JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "true distingue mayúsculas de minúsculas. Default false.",
                },
                ["tipo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] = "Sólo estos tipos, separados por coma: procedimiento, trigger, vista, funcion.",
                },
                ["nombre"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Sólo los objetos con este nombre, separados por coma: \"P_DETSALDOS*\", \"V_SALDOS\". Sin comodines, el nombre lo contiene.",
                },
                ["tabla"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "Los triggers de esta tabla y los objetos que la nombran (DETMOVNOCONART).",
                },
                ["modo"] = new JsonObject
                {
                    ["type"] = "string",
                    ["enum"] = new JsonArray { "lineas", "objetos" },
                    ["description"] =
                        "lineas (default con patrón): cada coincidencia con su contexto. objetos (default sin patrón): sólo qué objetos y cuántas veces.",
                },
                ["contexto"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Líneas de contexto antes y después de cada coincidencia (0 a 20). Default 2.",
                },
                ["max"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Tope de coincidencias (u objetos) que se muestran, hasta 500. Default 80.",
                },
                ["desde"] = new JsonObject
                {
                    ["type"] = "integer",
                    ["description"] = "Saltea las primeras N, para seguir donde cortó la llamada anterior. Default 0.",
                },
            },
        },
        Category = ToolCategory.Lectura,
        RequiredCapability = "agent.sql.libre",
        RequiereAlcanceEmpresa = true,
        Limits = new ToolLimits(40_000, 120),
    };

    /// <summary>
    /// Builds a short label for the call. A pattern takes priority over a table, and a pattern
    /// longer than 60 characters is shown as its first 60 characters plus an ellipsis.
    /// </summary>
    public string DescribeCall(JsonElement arguments)
    {
        var patron = ToolArguments.GetString(arguments, "patron")?.Trim();
        var tabla = ToolArguments.GetString(arguments, "tabla")?.Trim();
        if (!string.IsNullOrEmpty(patron))
            return $"Buscando «{(patron.Length > 60 ? patron[..60] + "…" : patron)}» en la lógica de la base";
        if (!string.IsNullOrEmpty(tabla))
            return $"Mirando qué hace la base con {tabla}";
        return "Mirando la lógica de la base";
    }

    /// <summary>
    /// Runs in this order: load all objects, read the arguments and build the regexes, filter, scan
    /// the lines, then render. A failed load, an invalid regex or a regex that is too slow ends in
    /// ToolResult.Error. Every other outcome is Ok, with details holding the total and filtered
    /// object counts.
    /// </summary>
    public async Task<ToolResult> ExecuteAsync(
        JsonElement arguments,
        ToolExecutionContext context,
        CancellationToken cancellationToken)
    {
        var reloj = System.Diagnostics.Stopwatch.StartNew();

        // Reads the whole set of objects with their text at once, using the caller's principal;
        // all later filtering works on this in-memory list.
        var lectura = await _logica.LeerAsync(_sql, context.Principal, cancellationToken)
                              .ConfigureAwait(false);
        if (lectura.Error != null)
            return ToolResult.Error($"No se pudo leer la lógica de la base: {lectura.Error}");

        var patronTexto = ToolArguments.GetString(arguments, "patron");
        var tabla = ToolArguments.GetString(arguments, "tabla")?.Trim();
        // Normalizes the types so that "sp", "proc" or "view" compare against o.Tipo as the
        // canonical names. An empty set means no type filter.
        var tipos = Partes(ToolArguments.GetString(arguments, "tipo"))
                                    .Select(NormalizarTipo).ToHashSet(StringComparer.Ordinal);
        var deNombre = CopiaDeCodigo.FiltroDeArchivos(ToolArguments.GetString(arguments, "nombre"));
        // Defaults are 2 context lines, 80 results and a start at 0. A negative desde becomes 0,
        // and max is at least 1.
        var contexto = Math.Clamp(ToolArguments.GetInt(arguments, "contexto") ?? 2, 0, MaxContexto);
        var max = Math.Clamp(ToolArguments.GetInt(arguments, "max") ?? 80, 1, MaxResultados);
        var desde = Math.Max(0, ToolArguments.GetInt(arguments, "desde") ?? 0);
        // The mode defaults to objetos without a pattern and to lineas with one. When there is a
        // pattern, any value other than "objetos" renders lines.
        var modo = (ToolArguments.GetString(arguments, "modo")
                    ?? (string.IsNullOrEmpty(patronTexto) ? "objetos" : "lineas")).Trim().ToLowerInvariant();

        Regex? patron = null;
        if (!string.IsNullOrEmpty(patronTexto))
        {
            try
            {
                // With literal=true the text is escaped, so characters like ( or * are matched as
                // they are.
                var fuente = ToolArguments.GetBool(arguments, "literal") == true
                    ? Regex.Escape(patronTexto)
                    : patronTexto;
                // Matching ignores case unless mayusculas=true. The one-second timeout applies to
                // each match attempt; going over it throws RegexMatchTimeoutException, which the
                // scan loop below catches.
                patron = new Regex(fuente, RegexOptions.CultureInvariant
                                           | (ToolArguments.GetBool(arguments, "mayusculas") == true
                                               ? RegexOptions.None
                                               : RegexOptions.IgnoreCase),
                    TimeSpan.FromSeconds(1));
            }
            catch (ArgumentException ex)
            {
                return ToolResult.Error(
                    $"La expresión regular no es válida: {ex.Message}. Escapá los símbolos o pasá literal=true.");
            }
        }

        // Límite de palabra: WORDSTOCK no tiene que aparecer cuando se busca por STOCK.
        Regex? deLaTabla = string.IsNullOrEmpty(tabla)
            ? null
            : new Regex(@"(?<![\w$])" + Regex.Escape(tabla) + @"(?![\w$])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // An object passes the table filter if its own Tabla equals the name, ignoring case, or if
        // its text contains the name as a whole word. OrderBy is a stable sort, so each group
        // keeps the original order of the list; without a table every key is 1 and the order does
        // not change.
        var filtrados = lectura.Objetos
            .Where(o => tipos.Count == 0 || tipos.Contains(o.Tipo))
            .Where(o => deNombre(o.Nombre))
            .Where(o => deLaTabla == null
                        || string.Equals(o.Tabla, tabla, StringComparison.OrdinalIgnoreCase)
                        || deLaTabla.IsMatch(o.Texto))
            // Primero los que son de la tabla y después los que sólo la nombran.
            .OrderBy(o => deLaTabla != null && string.Equals(o.Tabla, tabla, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ToList();

        var detalles = new Dictionary<string, object?> { ["objetos"] = lectura.Objetos.Count, ["filtrados"] = filtrados.Count };
        if (lectura.Objetos.Count == 0)
            return ToolResult.Ok(string.Empty, detalles);
        // With no pattern, no table, and type and name filters that removed nothing, the answer is
        // just the summary per type rather than a full listing.
        if (patron == null && filtrados.Count == lectura.Objetos.Count && deLaTabla == null)
            return ToolResult.Ok(Resumen(lectura.Objetos), detalles);
        if (filtrados.Count == 0)
            return ToolResult.Ok(string.Empty, detalles);

        // Each entry pairs an object with the zero-based indexes of its matching lines. Without a
        // pattern, every filtered object is added with an empty array, so Objetos lists it without
        // a match count.
        var coincidencias = new List<(ObjetoDeBase Objeto, int[] Lineas)>();
        try
        {
            foreach (var objeto in filtrados)
            {
                // Cancellation is checked once per object, not once per line.
                cancellationToken.ThrowIfCancellationRequested();
                if (patron == null)
                {
                    coincidencias.Add((objeto, Array.Empty<int>()));
                    continue;
                }

                var donde = new List<int>();
                for (var i = 0; i < objeto.Lineas.Length; i++)
                    if (patron.IsMatch(objeto.Lineas[i]))
                        donde.Add(i);
                if (donde.Count > 0)
                    coincidencias.Add((objeto, donde.ToArray()));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            return ToolResult.Error(
                "La expresión regular tardó demasiado. Simplificala o acotá con nombre, tipo o tabla.");
        }

        // Only reachable with a pattern, because without one every filtered object was added.
        if (coincidencias.Count == 0)
        {
            detalles["durationMs"] = reloj.ElapsedMilliseconds;
            return ToolResult.Ok(
                $"Sin coincidencias para «{patronTexto}» en {filtrados.Count} objetos de la base. Probá otra forma del nombre de la tabla o la columna, o literal=true.",
                detalles);
        }

        var salida = new StringBuilder();
        // Object mode is forced when there is no pattern, since there are no lines to show. The
        // returned flag says whether results were left out and is passed on to ToolResult.Ok.
        var cortado = patron == null || modo == "objetos"
            ? Objetos(salida, coincidencias, conPatron: patron != null, desde, max)
            : Lineas(salida, coincidencias, desde, max, contexto);

        // The total counts every matching line, not only the ones shown.
        detalles["coincidencias"] = coincidencias.Sum(c => c.Lineas.Length);
        detalles["durationMs"] = reloj.ElapsedMilliseconds;
        return ToolResult.Ok(salida.ToString().TrimEnd(), detalles, cortado);
    }

    /// <summary>
    /// Builds a sentence such as "En esta base hay 12 procedimientos, 3 triggers" from the count of
    /// each Tipo, in the order the types first appear in the list.
    /// </summary>
    static string Resumen(IReadOnlyList<ObjetoDeBase> objetos)
    {
        var grupos = objetos.GroupBy(o => o.Tipo)
                            .Select(g => $"{g.Count()} {Plural(g.Key, g.Count())}");
        return $"En esta base hay {string.Join(", ", grupos)}. Buscá con patron (lo que hacen), tabla (qué pasa al grabar en ella) o nombre, y leé el que importa con base_leer.";
    }

    /// <summary>
    /// Pages over objects rather than lines. The header gives the total, then up to max objects
    /// from position desde, each with its detail, its line count and, when there is a pattern, its
    /// match count.
    /// </summary>
    static bool Objetos(
        StringBuilder salida,
        List<(ObjetoDeBase Objeto, int[] Lineas)> coincidencias,
        bool conPatron,
        int desde,
        int max)
    {
        salida.Append(coincidencias.Count).Append(coincidencias.Count == 1 ? " objeto:\n" : " objetos:\n");
        foreach (var (o, donde) in coincidencias.Skip(desde).Take(max))
        {
            salida.Append("- ").Append(o.Tipo).Append(' ').Append(o.Nombre);
            if (o.Detalle.Length > 0)
                salida.Append(" (").Append(o.Detalle).Append(')');
            salida.Append(" — ").Append(o.Lineas.Length).Append(" líneas");
            if (conPatron)
                salida.Append(", ").Append(donde.Length).Append(donde.Length == 1 ? " coincidencia" : " coincidencias");
            salida.Append('\n');
        }

        // For example, 120 objects with desde=0 and max=80 leave 40 and suggest desde=80. If desde
        // is past the end, the value is negative and nothing is suggested.
        var quedan = coincidencias.Count - desde - max;
        if (quedan > 0)
            salida.Append("Quedan ").Append(quedan).Append(": seguí con desde=").Append(desde + max).Append('.');
        return quedan > 0;
    }

    /// <summary>
    /// Pages over single matches across all objects, so desde and max count matching lines, not
    /// objects. Each object shown gets a heading with its type in upper case, then its lines
    /// numbered in grep style. Returns true when matches remain unshown.
    /// </summary>
    static bool Lineas(
        StringBuilder salida,
        List<(ObjetoDeBase Objeto, int[] Lineas)> coincidencias,
        int desde,
        int max,
        int contexto)
    {
        var hay = coincidencias.Sum(c => c.Lineas.Length);
        salida.Append(hay).Append(hay == 1 ? " coincidencia en " : " coincidencias en ")
              .Append(coincidencias.Count).Append(coincidencias.Count == 1 ? " objeto.\n" : " objetos.\n");

        var emitidas = 0; // coincidencias ya dichas, para que desde/max sean parejos
        var saltadas = 0;
        var cortado = false;
        foreach (var (objeto, donde) in coincidencias)
        {
            if (emitidas >= max || cortado)
                break;

            // Skips whole objects whose matches all fall before desde, adding their matches to
            // saltadas.
            if (saltadas + donde.Length <= desde)
            {
                saltadas += donde.Length;
                continue;
            }

            // The first object that straddles desde skips only the rest of the offset. With
            // desde=5 and objects of 3 and 4 matches, the first object is skipped (saltadas=3) and
            // the second starts at its third match. Setting saltadas to desde makes later objects
            // skip nothing.
            var respetar = donde.Skip(desde - saltadas).Take(max - emitidas).ToArray();
            saltadas = desde;

            var bloque = new StringBuilder()
                .Append('\n').Append(objeto.Tipo.ToUpperInvariant()).Append(' ').Append(objeto.Nombre);
            if (objeto.Detalle.Length > 0)
                bloque.Append(" (").Append(objeto.Detalle).Append(')');
            bloque.Append('\n');

            var marcadas = respetar.ToHashSet();
            var hasta = -1; // última línea ya puesta, para no repetir con el contexto superpuesto
            var dichas = 0;
            foreach (var linea in respetar)
            {
                var largo = bloque.Length;
                var desdeLinea = Math.Max(0, linea - contexto);
                if (hasta >= 0 && desdeLinea > hasta + 1)
                    bloque.Append("--\n");

                // Starting at hasta+1 avoids repeating lines already printed as context of the
                // previous match. The window is clipped to the object's last line.
                for (var i = Math.Max(desdeLinea, hasta + 1); i <= Math.Min(objeto.Lineas.Length - 1, linea + contexto); i++)
                {
                    var texto = objeto.Lineas[i].TrimEnd();
                    if (texto.Length > LargoMaxLinea)
                        texto = texto[..LargoMaxLinea] + " …";
                    // Line numbers are printed one-based, followed by ':' for a match shown and
                    // '-' for a context line.
                    bloque.Append(i + 1).Append(marcadas.Contains(i) ? ':' : '-').Append(texto).Append('\n');
                    hasta = i;
                }

                // If this match pushes the total past TopeCaracteres, the block is rolled back to
                // its length before this match and the listing stops. The check is skipped until
                // one match has been kept, so the first match always appears even when it is over
                // budget. The summary line and the object heading count against the budget too.
                if (salida.Length + bloque.Length > TopeCaracteres && emitidas + dichas > 0)
                {
                    bloque.Length = largo;
                    cortado = true;
                    break;
                }

                dichas++;
            }

            // An object whose first match was rolled back adds nothing, not even its heading.
            if (dichas > 0)
                salida.Append(bloque);
            emitidas += dichas;
        }

        // For example, 300 matches with desde=80 and 80 shown leave 140 and suggest desde=160.
        var quedan = hay - desde - emitidas;
        if (quedan > 0)
            salida.Append("\nQuedan ").Append(quedan).Append(" coincidencias sin mostrar")
                  .Append(cortado ? " (se cortó por tamaño)" : string.Empty)
                  .Append(": seguí con desde=").Append(desde + emitidas).Append(", o acotá con nombre, tipo o tabla.");
        return quedan > 0;
    }

    /// <summary>
    /// Maps loose spellings to the canonical type names: a value starting with "proc", or equal to
    /// "sp", becomes procedimiento; "trig" becomes trigger; "vist" or "view" becomes vista; "fun"
    /// becomes funcion. Other values come back trimmed and lowercased, and then match only objects
    /// whose Tipo is exactly that text.
    /// </summary>
    internal static string NormalizarTipo(string tipo)
    {
        var t = tipo.Trim().ToLowerInvariant();
        return t switch
        {
            _ when t.StartsWith("proc", StringComparison.Ordinal) || t == "sp" => "procedimiento",
            _ when t.StartsWith("trig", StringComparison.Ordinal) => "trigger",
            _ when t.StartsWith("vist", StringComparison.Ordinal) || t.StartsWith("view", StringComparison.Ordinal) => "vista",
            _ when t.StartsWith("func", StringComparison.Ordinal) || t.StartsWith("fun", StringComparison.Ordinal) => "funcion",
            _ => t,
        };
    }

    /// <summary>
    /// Returns the Spanish plural of a canonical type name for any count other than one; names it
    /// does not know stay as they are.
    /// </summary>
    static string Plural(string tipo, int n) => n == 1
        ? tipo
        : tipo switch
        {
            "procedimiento" => "procedimientos",
            "trigger" => "triggers",
            "vista" => "vistas",
            "funcion" => "funciones",
            _ => tipo,
        };

    /// <summary>
    /// Splits a comma-separated argument, trimming each part and dropping empty ones; null gives no
    /// parts.
    /// </summary>
    static IEnumerable<string> Partes(string? texto) =>
        (texto ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
