using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia.Documentos;

/// <summary>
/// El lector Markdown de documentos: el texto del modelo → bloques tipados.
///
/// El modelo escribe Markdown (títulos, listas, tablas, negrita, cursiva) y, para los datos que
/// se leen en un golpe de vista, un bloque con el lenguaje <c>sabio-view</c> — cifras, gráfico
/// o tabla —, que se lee con el contrato <c>QuataTia.DTOs.RalbeTia.AgentViewBlockDTO</c>.
/// El código con otro lenguaje se muestra como código; un diagrama en <c>```mermaid</c> se
/// dibuja (<see cref="DiagramaPng"/>) y va como imagen. Lo que no se puede representar se
/// anota en la lista de problemas.
/// </summary>
public static class DocumentoMarkdown
{
    /// <param name="anchoGrafico">
    /// El ancho al que se dibujan los gráficos y los diagramas.
    /// </param>
    public static List<BloqueDoc> Leer(string markdown, List<string> problemas, float anchoGrafico = 900f)
    {
        var lineas = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var bloques = new List<BloqueDoc>();
        var i = 0;

        while (i < lineas.Length)
        {
            var linea = lineas[i];
            var arranque = linea.Trim();

            // En blanco no dice nada: cada bloque deja su propio espacio.
            if (arranque.Length == 0) { i++; continue; }

            if (arranque.StartsWith("```", StringComparison.Ordinal) || arranque.StartsWith("~~~", StringComparison.Ordinal))
            { i = LeerValla(lineas, i, bloques, problemas, anchoGrafico); continue; }

            if (Salto.IsMatch(arranque)) { bloques.Add(new SaltoDePaginaDoc()); i++; continue; }

            var tit = Titulo.Match(arranque);
            if (tit.Success)
            {
                bloques.Add(new TituloDoc(Math.Min(tit.Groups[1].Value.Length, 4), Tramos(tit.Groups[2].Value)));
                i++;
                continue;
            }

            if (Divisoria.IsMatch(arranque)) { bloques.Add(new SeparadorDoc()); i++; continue; }

            // Tabla: renglón con <c>|</c> seguido de su separador (<c>| --- | --- |</c>).
            if (arranque.Contains('|') && i + 1 < lineas.Length && SeparadorDeTabla.IsMatch(lineas[i + 1]))
            { i = LeerTabla(lineas, i, bloques); continue; }

            // Cita; la marca <c>> [!tipo]</c> de una admonición se omite.
            if (arranque.StartsWith('>')) { i = LeerCita(lineas, i, bloques); continue; }

            // La casilla de marcar (<c>- [ ]</c>) entra como cualquier item.
            if (ItemDeLista.IsMatch(linea)) { i = LeerLista(lineas, i, bloques); continue; }

            i = LeerParrafo(lineas, i, bloques);
        }

        return bloques;
    }

    // Empieza otra cosa: el párrafo se corta antes. Los blancos, las listas, las citas y el
    // resto de los títulos son los que interrumpen un párrafo en CommonMark.
    private static bool EmpiezaOtraCosa(string[] lineas, int i)
    {
        var arranque = lineas[i].Trim();
        return arranque.Length == 0
            || arranque.StartsWith("```", StringComparison.Ordinal) || arranque.StartsWith("~~~", StringComparison.Ordinal)
            || arranque.StartsWith('>') || Titulo.IsMatch(arranque) || Divisoria.IsMatch(arranque)
            || Salto.IsMatch(arranque) || ItemDeLista.IsMatch(lineas[i])
            || arranque.Contains('|') && i + 1 < lineas.Length && SeparadorDeTabla.IsMatch(lineas[i + 1]);
    }

    private static int LeerParrafo(string[] lineas, int i, List<BloqueDoc> bloques)
    {
        var acum = new StringBuilder();

        // The first line is always taken even if it would start something else, so a paragraph
        // always consumes at least one line and the main loop cannot stall on it.
        while (i < lineas.Length && (acum.Length == 0 || !EmpiezaOtraCosa(lineas, i)))
        {
            var raw = lineas[i];
            // Dos espacios (o <c>\</c>) al final: renglones separados dentro del mismo párrafo.
            var separar = raw.EndsWith("  ", StringComparison.Ordinal) || raw.TrimEnd().EndsWith('\\');
            var parte = raw.Trim().TrimEnd('\\').TrimEnd();

            // A space joins wrapped lines, but not after a hard break, which already ended the
            // text with a newline.
            if (acum.Length > 0 && acum[acum.Length - 1] != '\n') acum.Append(' ');
            acum.Append(parte);
            if (separar) acum.Append('\n');
            i++;
        }

        // Trailing newlines are dropped so a hard break on the last line adds no empty line.
        bloques.Add(new ParrafoDoc(Tramos(acum.ToString().TrimEnd('\n'))));
        return i;
    }

    private static int LeerCita(string[] lineas, int i, List<BloqueDoc> bloques)
    {
        var parrafos = new List<IReadOnlyList<Tramo>>();
        var acum = new StringBuilder();
        void Cerrar() { if (acum.Length > 0) parrafos.Add(Tramos(acum.ToString())); acum.Clear(); }

        while (i < lineas.Length && lineas[i].TrimStart().StartsWith('>'))
        {
            var contenido = lineas[i].TrimStart()[1..].Trim();
            if (Regex.IsMatch(contenido, @"^\[!\w+\]$")) { i++; continue; }   // el tipo de la admonición

            if (contenido.Length == 0) Cerrar();
            else
            {
                if (acum.Length > 0) acum.Append(' ');
                acum.Append(contenido);
            }
            i++;
        }
        Cerrar();

        if (parrafos.Count > 0) bloques.Add(new CitaDoc(parrafos));
        return i;
    }

    private static int LeerLista(string[] lineas, int i, List<BloqueDoc> bloques)
    {
        var items = new List<ItemLista>();
        var primerNumero = 1;
        var base0 = -1;     // la sangría de primer nivel: las niveladas se miden desde ahí

        while (i < lineas.Length)
        {
            var match = ItemDeLista.Match(lineas[i]);

            // Un renglón con sangría y sin marca continúa el ítem anterior; un blanco entre
            // ítems no corta la lista.
            if (!match.Success)
            {
                var rest = lineas[i].Trim();
                // A continuation needs leading whitespace and must not start another block; its
                // text is appended to the last item after a space.
                if (rest.Length > 0 && items.Count > 0 && char.IsWhiteSpace(lineas[i][0]) && !EmpiezaOtraCosa(lineas, i))
                { var u = items[^1]; items[^1] = u with { Texto = u.Texto.Concat(new Tramo[] { new(" ") }).Concat(Tramos(rest)).ToArray() }; i++; continue; }

                // A blank line is skipped only when the very next line is another item; otherwise
                // the list ends.
                if (rest.Length == 0 && i + 1 < lineas.Length && ItemDeLista.IsMatch(lineas[i + 1])) { i++; continue; }

                break;
            }

            var indent = match.Groups["sangria"].Value.Replace("\t", "    ").Length;
            base0 = base0 < 0 ? indent : base0;
            // Tres espacios por nivel, hasta tres niveles.
            var nivel = Math.Clamp((indent - base0 + 1) / 3, 0, 2);
            var ordenada = match.Groups["num"].Success;
            // The start number comes only from the first item; later numbers are ignored.
            if (items.Count == 0 && ordenada) primerNumero = int.Parse(match.Groups["num"].Value, CultureInfo.InvariantCulture);

            var texto = match.Groups["texto"].Value.Trim();
            var casilla = Casilla.Match(texto);
            var prefijo = casilla.Success ? (casilla.Groups[1].Value == " " ? "[ ] " : "[x] ") : string.Empty;
            if (casilla.Success) texto = texto[casilla.Length..];

            items.Add(new ItemLista(nivel, ordenada, prefijo.Length == 0 ? Tramos(texto) : new[] { new Tramo(prefijo) }.Concat(Tramos(texto)).ToArray()));
            i++;
        }

        bloques.Add(new ListaDoc(primerNumero, items));
        return i;
    }

    private static int LeerTabla(string[] lineas, int i, List<BloqueDoc> bloques)
    {
        var cabecera = Celdas(lineas[i]).Select(c => TextoPlano(Tramos(c))).ToList();
        var alineaciones = Celdas(lineas[i + 1]).Select(c => c.StartsWith(':') && c.EndsWith(':') ? Alineacion.Centro : c.EndsWith(':') ? Alineacion.Derecha : Alineacion.Izquierda).ToList();
        i += 2;

        var filas = new List<List<string>>();
        while (i < lineas.Length && lineas[i].Trim().Length > 0 && lineas[i].Contains('|')) { filas.Add(Celdas(lineas[i])); i++; }

        // Sin `:`, una columna que es toda de cifras se alinea a la derecha.
        var n = cabecera.Count;
        while (alineaciones.Count < n) alineaciones.Add(Alineacion.Izquierda);
        for (var c = 0; c < n; c++)
            if (alineaciones[c] == Alineacion.Izquierda && filas.Count > 0 && filas.All(f => c >= f.Count || f[c].Trim().Length == 0 || PareceNumero(f[c])))
                alineaciones[c] = Alineacion.Derecha;

        // Rows are padded with empty cells or truncated to the header's column count.
        var cuerpo = filas.Select(f => Enumerable.Range(0, n).Select(c => c < f.Count ? Tramos(f[c]) : Array.Empty<Tramo>()).ToList()).ToList();
        bloques.Add(new TablaDoc(null, cabecera, alineaciones.Take(n).ToList(), cuerpo, cuerpo.Select(_ => (string?)null).ToList(), null, null));
        return i;
    }

    private static List<string> Celdas(string linea)
    {
        var t = linea.Trim();
        if (t.StartsWith('|')) t = t[1..];
        // A trailing escaped bar is cell content, not the row's closing border.
        if (t.EndsWith('|') && !t.EndsWith("\\|", StringComparison.Ordinal)) t = t[..^1];

        var cortes = new List<string>();
        var actual = new StringBuilder();
        for (var x = 0; x < t.Length; x++)
        {
            if (t[x] == '\\' && x + 1 < t.Length && t[x + 1] == '|') { actual.Append('|'); x++; continue; }   // <c>\|</c> es una barra dentro de la celda
            if (t[x] == '|') { cortes.Add(actual.ToString().Trim()); actual.Clear(); continue; }
            actual.Append(t[x]);
        }
        cortes.Add(actual.ToString().Trim());
        return cortes;
    }

    private static bool PareceNumero(string texto)
    {
        // Currency and percent signs and bold asterisks are stripped before parsing, and es-AR
        // rules apply, so "$ 1.234,5" counts as a number.
        var t = texto.Trim().Replace("$", string.Empty).Replace("%", string.Empty).Replace("USD", string.Empty).Replace("*", string.Empty).Trim();
        return t.Length > 0 && decimal.TryParse(t, NumberStyles.Number, Ar, out _);
    }

    // ---------- la valla (las comillas invertidas en bloque)

    private static int LeerValla(string[] lineas, int i, List<BloqueDoc> bloques, List<string> problemas, float anchoGrafico)
    {
        var abre = lineas[i].Trim();
        var vallas = abre[..3];                                    // ``` o ~~~
        var lenguaje = abre[3..].Trim();
        var codigo = new StringBuilder();
        i++;
        // Only the opening three characters are compared, so a longer closing fence also closes; a
        // ``` fence is not closed by ~~~.
        while (i < lineas.Length && !lineas[i].Trim().StartsWith(vallas, StringComparison.Ordinal)) { codigo.Append(lineas[i]).Append('\n'); i++; }
        i++;                                                       // la valla de cierre; si no la hubo, el código llega hasta el final igual

        var texto = codigo.ToString().TrimEnd();
        // A fence with no language that holds a JSON object with a "type" key is also read as a
        // view.
        var esVista = lenguaje.StartsWith("sabio-view", StringComparison.OrdinalIgnoreCase)
                      || (lenguaje.Length == 0 && texto.TrimStart().StartsWith('{') && texto.Contains("\"type\"", StringComparison.Ordinal));

        if (esVista)
        {
            var llave = texto.IndexOf('{');
            var vista = llave < 0 ? null : LeerVista(texto[llave..], problemas, anchoGrafico);
            if (vista is not null) bloques.Add(vista);
        }
        else if (lenguaje.StartsWith("sabio-", StringComparison.OrdinalIgnoreCase)) { /* un dialecto que este documento no trae: se omite */ }
        else if (lenguaje.Equals("mermaid", StringComparison.OrdinalIgnoreCase))
        {
            // Un diagrama mermaid va como imagen.
            var diagrama = Diagrama(texto, problemas, anchoGrafico);
            if (diagrama is not null) bloques.Add(diagrama);
        }
        else if (texto.Length > 0) bloques.Add(new CodigoDoc(texto));

        return i;
    }

    private static GraficoDoc? Diagrama(string texto, List<string> problemas, float anchoGrafico)
    {
        if (texto.Length == 0) return null;
        try
        {
            // The diagram width scales with the chart width, 482 at the default of 900; a wider
            // chart gets a proportionally wider diagram.
            var (bytes, alto, ancho, vuelo) = DiagramaPng.Dibujar(texto, anchoGrafico / 900f * 482f);
            return new GraficoDoc(null, bytes, alto, ancho, null, vuelo);
        }
        catch (InvalidOperationException ex) { problemas.Add("un diagrama (```mermaid) no se pudo dibujar (" + ex.Message + "). Corregí la sintaxis."); return null; }
        catch (Exception ex) { MyLogger.logger.Warning("Selrovik: no se pudo dibujar un diagrama para un documento: " + ex.Message); problemas.Add("un diagrama (```mermaid) no se pudo dibujar. Simplificalo."); return null; }
    }

    private static BloqueDoc? LeerVista(string json, List<string> problemas, float anchoGrafico)
    {
        AgentViewBlockDTO? vista;
        try
        {
            // The text goes through AgentViewJson.Reparar before parsing, and the options accept
            // trailing commas, comments and numbers as strings.
            vista = JsonSerializer.Deserialize<AgentViewBlockDTO>(AgentViewJson.Reparar(json), Json);
        }
        catch (JsonException ex)
        {
            // Only the first sentence of the parser message is kept for the problem note.
            problemas.Add("un bloque sabio-view no es JSON válido (" + ex.Message.Split('.')[0] + "). Revisá comillas y comas; los números van con punto decimal.");
            return null;
        }
        if (vista is null) return null;

        var titulo = string.IsNullOrWhiteSpace(vista.Title) ? vista.Label : vista.Title;

        // An unknown type yields no block and records no problem.
        switch (vista.Type.Trim().ToLowerInvariant())
        {
            case "stat":
            case "kpi":
                var cifras = (vista.Items ?? new List<AgentViewItemDTO>())
                    .Where(x => !string.IsNullOrWhiteSpace(x.Label) && (x.Number.HasValue || !string.IsNullOrWhiteSpace(x.Value)))
                    .Select(x => Cifra(x, vista.Format)).ToList();
                if (cifras.Count == 0) problemas.Add("las cifras «" + titulo + "» no traen ningún ítem con label y number.");
                return cifras.Count == 0 ? null : new CifrasDoc(titulo, cifras);

            case "table":
                var tabla = Tabla(vista, titulo);
                if (tabla is null) problemas.Add("la tabla «" + titulo + "» no trae columnas o filas.");
                return tabla;

            case "chart":
            case "bars":
            case "area":
                try
                {
                    var png = GraficoPng.Dibujar(vista, anchoGrafico);
                    if (png is null) problemas.Add("el gráfico «" + titulo + "» no trae categorías o series con valores.");
                    return png is null ? null : new GraficoDoc(titulo, png.Value.Png, png.Value.Alto, png.Value.Ancho, vista.Note);
                }
                catch (Exception ex) { MyLogger.logger.Warning("Selrovik: no se pudo dibujar un gráfico para un documento: " + ex.Message); problemas.Add("el gráfico «" + titulo + "» no se pudo dibujar."); return null; }

            default:
                return null;
        }
    }

    private static CifraDoc Cifra(AgentViewItemDTO x, string? formatoDelBloque)
    {
        // An item's own format wins over the block's format.
        var valor = x.Number.HasValue ? Formatear(x.Number.Value, x.Format ?? formatoDelBloque, false) : x.Value.Trim();

        string? cambio = null, tono = x.Tone is "ok" or "danger" or "warn" ? x.Tone : null;
        if (x.Delta.HasValue)
        {
            var d = x.Delta.Value;
            var signo = d > 0 ? "+" : d < 0 ? "-" : string.Empty;
            cambio = signo + Math.Abs(d).ToString("0.#", Ar) + " %" + (string.IsNullOrWhiteSpace(x.DeltaLabel) ? string.Empty : " " + x.DeltaLabel.Trim());
            // Un cambio se muestra del color de si fue bueno o no: `goodWhen: "down"` (bajar la
            // morosidad, bajar la inflación) invierte qué color le pinta el mismo signo.
            var buena = string.Equals(x.GoodWhen, "down", StringComparison.OrdinalIgnoreCase);
            // The tone is "ok" when the sign agrees with the good direction: a delta of +3 is ok
            // by default but danger with goodWhen "down". A zero delta keeps the tone the item
            // brought.
            if (d != 0) tono = (d > 0) != buena ? "ok" : "danger";
        }
        if (!string.IsNullOrWhiteSpace(x.Meta)) cambio = cambio is null ? x.Meta.Trim() : cambio + " · " + x.Meta.Trim();

        return new CifraDoc(x.Label.Trim(), valor, cambio, tono);
    }

    private static TablaDoc? Tabla(AgentViewBlockDTO v, string titulo)
    {
        var columnas = (v.Columns ?? new()).Where(c => !string.IsNullOrWhiteSpace(c.Key)).ToList();
        var filas = v.Rows ?? new List<Dictionary<string, JsonElement>>();
        if (columnas.Count == 0 || filas.Count == 0) return null;

        // Alineadas como en la pantalla: texto a la izquierda, las cifras (money / number /
        // percent) a la derecha.
        var alineaciones = columnas.Select(c => EsNumerica(c.Format) ? Alineacion.Derecha : Alineacion.Izquierda).ToList();
        var cuerpo = filas.Select(fila => (IReadOnlyList<IReadOnlyList<Tramo>>)columnas.Select(c =>
            (IReadOnlyList<Tramo>)new Tramo[] { new(Celda(fila.TryGetValue(c.Key, out var valor) ? valor : default, c.Format)) }).ToList()).ToList();
        // El tono por fila viene en filas._tone.
        var tonos = filas.Select(fila => fila.TryGetValue("_tone", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null).ToList();
        // El encabezado de cada columna: su label o, si no lo trae, su clave.
        var columnaIds = columnas.Select(c => string.IsNullOrWhiteSpace(c.Label) ? c.Key : c.Label.Trim()).ToList();

        // The totals row is built only when Totals has at least one entry, with the same columns
        // and formats as the body.
        return new TablaDoc(titulo, columnaIds, alineaciones, cuerpo, tonos, v.Totals is { Count: > 0 } total ? columnas.Select(c =>
            (IReadOnlyList<Tramo>)new Tramo[] { new(Celda(total.TryGetValue(c.Key, out var valor) ? valor : default, c.Format)) }).ToList() : null, v.Note);
    }

    private static bool EsNumerica(string? formato) { var f = formato?.Trim().ToLowerInvariant(); return f is "money" or "number" or "percent"; }

    /// <summary>El valor de una celda, ya formateado; lo que no es número, texto ni booleano va como su JSON.</summary>
    private static string Celda(JsonElement v, string? formato)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Undefined or JsonValueKind.Null:
                return string.Empty;
            case JsonValueKind.Number:
                // A number too large for decimal falls through to its raw JSON text.
                if (v.TryGetDecimal(out var numero)) return Formatear(numero, formato, false, true);
                break;
            case JsonValueKind.True:
                return "Sí";
            case JsonValueKind.False:
                return "No";
            case JsonValueKind.String:
                var texto = v.GetString() ?? string.Empty;
                // Una fecha sigue siendo una fecha aunque venga envuelta (2026-05-07T00:00:00Z).
                if (string.Equals(formato, "date", StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParse(texto, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal, out var fecha))
                    return fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                // A numeric column whose value came as a string is still formatted when it parses
                // with invariant culture, a dot as decimal.
                if (EsNumerica(formato) && decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var cifra))
                    return Formatear(cifra, formato, false, true);
                return texto;
        }
        return v.GetRawText();
    }

    /// <param name="compacto">Abreviado: “$ 912,06 M”, “1,34 mil M”, “46,3 %”.</param>
    /// <param name="tabla">Una celda conserva los centavos del dinero.</param>
    internal static string Formatear(decimal n, string? formato, bool compacto, bool tabla = false)
    {
        var f = formato?.Trim().ToLowerInvariant();

        // Percents use a no-break space before the sign so it never wraps away from the number.
        if (f == "percent") return n.ToString(compacto ? "0.#" : "0.##", Ar) + '\u00A0' + '%';

        var entero = n == Math.Round(n);
        var texto = compacto
            ? Compacto(n)
            : f == "money"
                ? n.ToString(tabla || !entero && Math.Abs(n) < 1000 ? "N2" : "N0", Ar)
                : n.ToString(entero ? "N0" : "N2", Ar);

        if (f != "money") return texto;

        // El signo va delante de los pesos: “-$ 1.234”.
        return n < 0 ? "-$\u00A0" + texto.TrimStart('-') : "$\u00A0" + texto;
    }

    // Las cifras grandes se abrevian con un decimal (“912,1 mil M”); por debajo de diez se
    // conservan los decimales.
    private static string Compacto(decimal n)
    {
        var a = Math.Abs(n);
        // Thresholds are on the absolute value so negatives abbreviate too: 1_340_000_000 gives
        // "1,3 mil M" and 912_060_000 gives "912,1 M". Below 10_000 the number is printed whole
        // with thousand separators, except non-whole values under 10, which keep two decimals.
        return a >= 1_000_000_000 ? (n / 1_000_000_000m).ToString("0.#", Ar) + " mil M"
             : a >= 1_000_000 ? (n / 1_000_000m).ToString("0.#", Ar) + " M"
             : a >= 10_000 ? (n / 1_000m).ToString("0.#", Ar) + " mil"
             : n.ToString(a < 10 && n != Math.Round(n) ? "0.##" : "N0", Ar);
    }

    // ---------- texto en línea

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };
    /// <summary>
    /// Levels beyond 4 are folded into 4 when the heading is built; a closing run of # is dropped.
    /// </summary>
    private static readonly Regex Titulo = new(@"^(#{1,6})\s+(.*?)\s*#*\s*$", RegexOptions.Compiled);
    private static readonly Regex Divisoria = new(@"^\s{0,3}([-*_])(\s*\1){2,}\s*$", RegexOptions.Compiled);
    private static readonly Regex SeparadorDeTabla = new(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Items are matched on the raw line so the leading indent is kept for the nesting level;
    /// ordered numbers have at most three digits.
    /// </summary>
    private static readonly Regex ItemDeLista = new(@"^(?<sangria>[ \t]*)(?<marca>[-*+•]|(?<num>\d{1,3})[.)])\s+(?<texto>.*)$", RegexOptions.Compiled);
    private static readonly Regex Casilla = new(@"^\[( |x|X)\]\s+", RegexOptions.Compiled);
    /// <summary>
    /// The whole trimmed line must be the marker; text around it makes it an ordinary paragraph.
    /// </summary>
    private static readonly Regex Salto = new(@"^(<!--\s*(salto|pagebreak|page-break)[^>]*-->|\\pagebreak|\\newpage|\[salto de p[aá]gina\])$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // el orden de las alternativas importa: el asterisco doble se prueba antes que el simple.
    private static readonly Regex EnLinea = new(
        @"(\*\*|__)(?=\S)(.+?)(?<=\S)\1" +                       // **fuerte** / __fuerte__
        @"|(?<![\w*\\])\*(?=\S)(.+?)(?<=\S)\*(?!\*)" +           // *cursiva*
        @"|(?<![\w\\])_(?=\S)(.+?)(?<=\S)_(?!\w)" +              // _cursiva_
        @"|`([^`]+)`" +                                          // `código`
        @"|\[([^\]]+)\]\(([^)\s]+)\)" +                          // [texto](url)
        @"|~~(.+?)~~",                                           // ~~tachado~~
        RegexOptions.Compiled);

    /// <summary>El Markdown de un bloque en línea, en sus tramos con formato.</summary>
    public static IReadOnlyList<Tramo> Tramos(string texto)
    {
        var salida = new List<Tramo>();
        Agregar(salida, texto, false, false);
        return salida;
    }

    private static void Agregar(List<Tramo> salida, string s, bool negrita, bool cursiva)
    {
        var ultimo = 0;
        foreach (Match m in EnLinea.Matches(s))
        {
            if (m.Index > ultimo) Texto(salida, s[ultimo..m.Index], negrita, cursiva);

            // Nested markup is parsed again with the inherited bold and italic flags, so bold
            // inside italic keeps both.
            if (m.Groups[2].Success) Agregar(salida, m.Groups[2].Value, true, cursiva);
            else if (m.Groups[3].Success) Agregar(salida, m.Groups[3].Value, negrita, true);
            else if (m.Groups[4].Success) Agregar(salida, m.Groups[4].Value, negrita, true);
            else if (m.Groups[5].Success) salida.Add(new Tramo(m.Groups[5].Value, negrita, cursiva, Codigo: true));
            else if (m.Groups[6].Success)
            {
                var destino = m.Groups[7].Value;
                // Solo los enlaces web se vuelven vínculo: una ruta de archivo (o algo sin
                // esquema reconocible) se muestra como texto.
                var conLink = destino.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || destino.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || destino.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
                // El texto del enlace pierde los escapes.
                salida.Add(new Tramo(SinEscapes(m.Groups[6].Value), negrita, cursiva, Link: conLink ? destino : null));
            }
            else if (m.Groups[8].Success) Agregar(salida, m.Groups[8].Value, negrita, cursiva);

            ultimo = m.Index + m.Length;
        }

        if (ultimo < s.Length) Texto(salida, s[ultimo..], negrita, cursiva);
    }

    // Las barras invertidas escapan el carácter de marcado que sigue (<c>\*</c>) y se quitan;
    // sobre un tramo de código el escape se conserva.
    private static void Texto(List<Tramo> salida, string s, bool negrita, bool cursiva)
    {
        var limpio = SinEscapes(s);
        if (limpio.Length == 0) return;
        // Merging stops at code or link spans so their formatting does not spread to plain text.
        if (salida.Count > 0 && !salida[^1].Codigo && salida[^1].Link is null && salida[^1].Negrita == negrita && salida[^1].Cursiva == cursiva)
        { salida[^1] = salida[^1] with { Texto = salida[^1].Texto + limpio }; return; }   // lo adyacente con el mismo formato va junto
        salida.Add(new Tramo(limpio, negrita, cursiva));
    }

    private static string SinEscapes(string s) => Regex.Replace(s, @"\\([\\`*_{}\[\]()#+\-.!|>~])", "$1");

    // ---------- apoyo

    /// <summary>El texto de un puñado de tramos, sin formato — para un título o una celda que no lo llevan.</summary>
    public static string TextoPlano(IEnumerable<Tramo> tramos) => string.Concat(tramos.Select(t => t.Texto));
}
