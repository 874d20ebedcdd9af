/*
 * Builds, once and on first use, a case-insensitive map from table name to its description and its
 * column descriptions by reading a C# model file line by line with regular expressions. Cargar
 * collects each run of /// lines in a buffer and attaches it to the next [Table] or [Column]
 * attribute; Texto turns that buffer into plain text. De looks a table up, and ParaBuscar
 * normalizes text for searches that ignore case and accents. If the file is missing the map is
 * empty, and if reading fails it keeps whatever was read before the error.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// El léxico de Selrovik: lo que cada columna significa, sacado del código.
    /// </summary>
    /// <remarks>
    /// Son los comentarios /// y los [Display(Name=...)] de DataModels.cs. Si una tabla aparece dos veces, gana la última.
    /// </remarks>
    public static class EsquemaDescripciones
    {
        /// <summary>
        /// Lazy with its default mode runs Cargar at most once, on the first access to Tablas, even
        /// from concurrent threads.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, TablaDoc>> Cache = new(Cargar);

        private static readonly Regex AtributoTabla = new("^\\[Table\\(\"([^\"]+)\"\\)\\]", RegexOptions.Compiled);
        private static readonly Regex AtributoColumna = new("^\\[Column\\(\"([^\"]+)\"", RegexOptions.Compiled);
        private static readonly Regex AtributoDisplay = new("\\[Display\\(Name\\s*=\\s*\"([^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// The first alternative keeps the name inside a cref; every other tag, including &lt;c&gt;
        /// and &lt;/c&gt;, is replaced by a space.
        /// </summary>
        private static readonly Regex Etiquetas = new("<see\\s+cref=\"([^\"]+)\"\\s*/>|<c>|</c>|<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex Boilerplate = new("Modelo que representa la tabla\\s+\\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Espacios = new("\\s+", RegexOptions.Compiled);

        public static IReadOnlyDictionary<string, TablaDoc> Tablas => Cache.Value;

        /// <summary>
        /// The name is trimmed before the lookup; a null or blank name returns null without
        /// touching the cache.
        /// </summary>
        public static TablaDoc? De(string tabla) => string.IsNullOrWhiteSpace(tabla) ? null : Tablas.GetValueOrDefault(tabla.Trim());

        /// <summary>
        /// Mayúsculas y sin acentos: "acción", "Acción" y "ACCION" quedan iguales para buscar.
        /// </summary>
        public static string ParaBuscar(string? texto)
        {
            if (string.IsNullOrEmpty(texto)) return string.Empty;
            // FormD splits a letter such as "ó" into "o" plus a combining accent, which the loop
            // drops, so "acción" becomes "accion" and then "ACCION".
            var sinAcentos = texto.Normalize(NormalizationForm.FormD);
            var b = new StringBuilder(sinAcentos.Length);
            foreach (var c in sinAcentos)
                if (CharUnicodeInfo.GetUnicodeCategory(c) is not UnicodeCategory.NonSpacingMark)
                    b.Append(c);
            return b.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }

        private static IReadOnlyDictionary<string, TablaDoc> Cargar()
        {
            var tablas = new Dictionary<string, TablaDoc>(StringComparer.OrdinalIgnoreCase);
            var ruta = Path.Combine(AppContext.BaseDirectory, "SabioIA", "Docs", "Esquema", "DataModels.cs");
            try
            {
                if (!File.Exists(ruta))
                    return tablas;
                var banda = new List<string>();          // comentarios /// acumulados hacia adelante
                string? ultimoDisplay = null;
                string? tablaActual = null;
                Dictionary<string, string>? columnasActual = null;
                bool descArriba = false;                 // el [Table] vino antes de la declaración de la clase

                foreach (var linea0 in File.ReadLines(ruta))
                {
                    var linea = linea0.Trim();
                    if (linea.StartsWith("///", StringComparison.Ordinal))
                    {
                        // Keeps the text after the slashes; its leading space is collapsed later
                        // by Texto.
                        banda.Add(linea[3..]);
                        continue;
                    }
                    var t = AtributoTabla.Match(linea);
                    if (t.Success)
                    {
                        tablaActual = t.Groups[1].Value.Trim();
                        columnasActual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // A repeated table name replaces the earlier entry with a new, empty
                        // column dictionary.
                        tablas[tablaActual] = new TablaDoc(Texto(banda), columnasActual);
                        banda.Clear();
                        ultimoDisplay = null;
                        // Tells the next "public class" line that this table belongs to it, so
                        // tablaActual is not reset there.
                        descArriba = true;
                        continue;
                    }
                    var d = AtributoDisplay.Match(linea);
                    // No continue here: a line with both Display and Column still reaches the
                    // column check below.
                    if (d.Success)
                        ultimoDisplay = d.Groups[1].Value.Trim();
                    var c = AtributoColumna.Match(linea);
                    if (c.Success)
                    {
                        //
                        // El comentario /// gana al Display.
                        //
                        var desc = Texto(banda) ?? (string.IsNullOrWhiteSpace(ultimoDisplay) ? null : ultimoDisplay);
                        // Columns with no table in scope, or with neither a comment nor a Display
                        // name, are skipped.
                        if (tablaActual is not null && columnasActual is not null && desc is not null)
                            columnasActual[c.Groups[1].Value.Trim()] = desc;
                        banda.Clear();
                        ultimoDisplay = null;
                        continue;
                    }
                    // Other attribute lines keep both the pending comment and the Display name.
                    if (linea.StartsWith('['))   // [DataType], [Display] encadenado, [Required]: la banda sigue siendo de la propiedad
                        continue;
                    //
                    // Una "public class" sin [Table] justo antes deja de sumar columnas a la tabla anterior.
                    //
                    if (linea.StartsWith("public class", StringComparison.Ordinal))
                    {
                        if (!descArriba)
                            tablaActual = null;
                        descArriba = false;
                    }
                    // Any other line, such as a property, brace or blank line, discards the
                    // pending comment so it does not attach to a later column.
                    banda.Clear();
                    ultimoDisplay = null;
                }
            }
            catch (Exception e)
            {
                // The catch returns the partial map built so far instead of failing the lazy load.
                Comunes.MyLogger.logger.Warning(e, "No se pudieron leer las descripciones de {Ruta}", ruta);
            }
            return tablas;
        }

        /// <summary>
        /// El comentario acumulado como una línea de texto plano, sin etiquetas y cortado a 300 caracteres.
        /// </summary>
        private static string? Texto(List<string> comentario)
        {
            if (comentario.Count is 0) return null;
            // For example, '<see cref="Cliente"/> del <c>pedido</c>' becomes 'Cliente del  pedido
            // ', and its extra spaces are collapsed on the next line.
            var t = Etiquetas.Replace(string.Join(' ', comentario), m => m.Groups[1].Success ? m.Groups[1].Value : " ");
            t = Espacios.Replace(Boilerplate.Replace(t, " "), " ").Trim();
            if (t.Length is 0) return null;
            // Longer text keeps its first 300 characters plus an ellipsis, so the result is at
            // most 301 characters.
            return t.Length <= 300 ? t : t[..300] + "…";
        }

        public sealed record TablaDoc(string? Descripcion, IReadOnlyDictionary<string, string> Columnas);
    }
}
