using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.Esquema;

// Comparación del esquema exportado de dos entornos, colección por colección.
// La salida de Firebird, MSSQL y PostgreSQL tiene la misma forma, así que un
// mismo criterio sirve en todos.
public static partial class ComparacionEsquemas
{
    // Colecciones que sólo describen las APIs y tipos de una base concreta.
    private static readonly HashSet<string> Ignoradas = new(StringComparer.OrdinalIgnoreCase)
    {
        "MetaDataCollections", "DataSourceInformation", "DataTypes", "ReservedWords",
        "Restrictions", "CharacterSets", "Collations", "Roles"
    };

    // Columnas que cambian entre ejecuciones pese a no haber cambiado el esquema.
    private static readonly HashSet<string> Volatiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "GENERATOR_ID"
    };

    // Columnas con texto fuente: si sólo difieren en espacios o saltos de línea,
    // la diferencia se marca como de formato.
    private static readonly HashSet<string> ConFuente = new(StringComparer.OrdinalIgnoreCase)
    {
        "SOURCE", "DEFINITION", "CHECK_CLAUSULE", "DEFAULT_SOURCE",
        "COLUMN_DEFAULT", "EXPRESSION_SOURCE", "DESCRIPTION"
    };

    // Claves por colección. Lo que no figura aquí se coteja fila a fila por la
    // firma de todas sus columnas.
    private static readonly Dictionary<string, string[]> Claves = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Tables"] = new[] { "TABLE_NAME" },
        ["Columns"] = new[] { "TABLE_NAME", "COLUMN_NAME" },
        ["Views"] = new[] { "VIEW_NAME" },
        ["ViewColumns"] = new[] { "VIEW_NAME", "COLUMN_NAME" },
        ["PrimaryKeys"] = new[] { "TABLE_NAME", "COLUMN_NAME" },
        ["ForeignKeys"] = new[] { "CONSTRAINT_NAME" },
        ["ForeignKeyColumns"] = new[] { "CONSTRAINT_NAME", "COLUMN_NAME" },
        ["UniqueKeys"] = new[] { "UK_NAME", "COLUMN_NAME" },
        ["Indexes"] = new[] { "INDEX_NAME" },
        ["IndexColumns"] = new[] { "INDEX_NAME", "COLUMN_NAME" },
        ["Generators"] = new[] { "GENERATOR_NAME" },
        ["Domains"] = new[] { "DOMAIN_NAME" },
        ["Procedures"] = new[] { "PROCEDURE_NAME" },
        ["ProcedureParameters"] = new[] { "PROCEDURE_NAME", "PARAMETER_NAME", "PARAMETER_DIRECTION" },
        ["Functions"] = new[] { "FUNCTION_NAME" },
        ["FunctionArguments"] = new[] { "FUNCTION_NAME", "ORDINAL_POSITION" },
        ["Triggers"] = new[] { "TRIGGER_NAME" },
        ["CheckConstraints"] = new[] { "CONSTRAINT_NAME" },
        ["CheckConstraintsByTable"] = new[] { "CONSTRAINT_NAME" },
        ["TableConstraints"] = new[] { "TABLE_NAME", "CONSTRAINT_NAME" },
        ["EXCEPTIONS"] = new[] { "RDB$EXCEPTION_NAME" }
    };

    // En las vistas, el dominio y el tamaño los deriva cada servidor a su gusto:
    // no se comparan en las columnas de vista.
    private static readonly string[] DerivadosDeVista =
    {
        "COLUMN_DATA_TYPE", "COLUMN_SUB_TYPE", "COLUMN_SIZE", "NUMERIC_PRECISION",
        "NUMERIC_SCALE", "CHARACTER_SET_NAME", "COLLATION_NAME",
        "CHARACTER_OCTET_LENGTH", "IS_NULLABLE", "DOMAIN_NAME"
    };

    public sealed record Diferencia(string Coleccion, string Objeto, string Detalle, bool SoloFormato);

    // Compara dos esquemas exportados: por clave y campo a campo donde la
    // colección tiene clave, y por firma de fila donde no.
    public static List<Diferencia> Comparar(System.Data.DataSet a, System.Data.DataSet b)
    {
        List<Diferencia> difs = [];
        // Collection names are merged case-insensitively, and the spelling seen first is kept.
        // Filas looks tables up case-insensitively as well.
        IEnumerable<string> colecciones = a.Tables.Cast<System.Data.DataTable>().Select(t => t.TableName)
            .Union(b.Tables.Cast<System.Data.DataTable>().Select(t => t.TableName), StringComparer.OrdinalIgnoreCase)
            .Where(n => !Ignoradas.Contains(n))
            // Orden ordinal, no el cultural, para que el informe salga estable.
            .OrderBy(n => n, StringComparer.Ordinal);

        foreach (string nombre in colecciones)
        {
            List<Dictionary<string, string>> filasA = Filas(a, nombre);
            List<Dictionary<string, string>> filasB = Filas(b, nombre);
            if (Claves.TryGetValue(nombre, out string[]? clave))
                CompararPorClave(nombre, clave, filasA, filasB, difs);
            else
                CompararPorFila(nombre, filasA, filasB, difs);
        }
        return difs;
    }

    public static string Informe(IReadOnlyList<Diferencia> difs, string titulo)
    {
        StringBuilder sb = new();
        sb.AppendLine($"# {titulo}").AppendLine();
        // The header splits the total into content and format-only differences. The two figures
        // always add up to difs.Count.
        int contenido = difs.Count(d => !d.SoloFormato);
        sb.AppendLine($"Diferencias de contenido: {contenido}. Sólo de formato (espacios o " +
                      $"saltos de línea): {difs.Count - contenido}.").AppendLine();
        // Collections are ordered with the default string comparer here, not the ordinal one used
        // in Comparar.
        foreach (IGrouping<string, Diferencia> grupo in difs.GroupBy(d => d.Coleccion).OrderBy(g => g.Key))
        {
            sb.AppendLine($"## {grupo.Key}: {grupo.Count(d => !d.SoloFormato)} de contenido, " +
                          $"{grupo.Count(d => d.SoloFormato)} de formato");
            // Within a collection, content differences come before format-only ones, because false
            // sorts before true. Each kind is then ordered by object.
            foreach (Diferencia d in grupo.OrderBy(d => d.SoloFormato).ThenBy(d => d.Objeto))
                sb.AppendLine($"- {(d.SoloFormato ? "(formato) " : "")}{d.Objeto}: {d.Detalle}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static void CompararPorClave(string coleccion, string[] clave,
        List<Dictionary<string, string>> filasA, List<Dictionary<string, string>> filasB,
        List<Diferencia> difs)
    {
        // Rows are grouped by key. When a key repeats on either side, its rows are matched by
        // whole-row signature below, under the name "collection/key".
        var A = filasA.GroupBy(f => Clave(f, clave)).ToDictionary(g => g.Key, g => g.ToList());
        var B = filasB.GroupBy(f => Clave(f, clave)).ToDictionary(g => g.Key, g => g.ToList());
        // Keys and fields are sorted ordinally, so the report order does not depend on culture.
        foreach (string k in A.Keys.Union(B.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            List<Dictionary<string, string>> fa = A.GetValueOrDefault(k) ?? [];
            List<Dictionary<string, string>> fb = B.GetValueOrDefault(k) ?? [];
            // "sobra" means the key exists only in b, and "falta" means it exists only in a. The
            // count is the number of rows under that key.
            if (fa.Count == 0) difs.Add(new(coleccion, k, $"sobra ({fb.Count})", false));
            else if (fb.Count == 0) difs.Add(new(coleccion, k, $"falta ({fa.Count})", false));
            else if (fa.Count == 1 && fb.Count == 1) CompararCampos(coleccion, k, fa[0], fb[0], difs);
            else CompararPorFila(coleccion + "/" + k, fa, fb, difs);
        }
    }

    private static void CompararCampos(string coleccion, string objeto,
        Dictionary<string, string> fa, Dictionary<string, string> fb, List<Diferencia> difs)
    {
        foreach (string campo in fa.Keys.Union(fb.Keys).OrderBy(c => c, StringComparer.Ordinal))
        {
            // A column missing on one side reads as "". A column that is absent on one side and
            // empty on the other is not reported.
            string va = fa.GetValueOrDefault(campo) ?? "";
            string vb = fb.GetValueOrDefault(campo) ?? "";
            if (va == vb) continue;
            // Only columns listed in ConFuente can be marked as format-only. Any other differing
            // value is content.
            bool soloFormato = ConFuente.Contains(campo)
                ? Norm(va) == Norm(vb) : false;
            difs.Add(new(coleccion, objeto, $"{campo}: «{Corto(va)}» → «{Corto(vb)}»", soloFormato));
        }
    }

    private static void CompararPorFila(string coleccion,
        List<Dictionary<string, string>> filasA, List<Dictionary<string, string>> filasB,
        List<Diferencia> difs)
    {
        // Cada fila de un lado ha de estar en el otro, contando las repeticiones.
        Dictionary<string, int> restantes =
            filasB.Select(Firma).GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
        foreach (Dictionary<string, string> f in filasA)
        {
            string firma = Firma(f);
            if (restantes.TryGetValue(firma, out int n) && n > 0) restantes[firma] = n - 1;
            else difs.Add(new(coleccion, Corto(firma, 160), "falta", false));
        }
        // Any signature left with a positive count exists in b more times than in a, and it is
        // reported once with that surplus.
        foreach ((string firma, int n) in restantes.Where(p => p.Value > 0))
            difs.Add(new(coleccion, Corto(firma, 160), $"sobra ({n})", false));
    }

    // Las filas de una colección, sin columnas volátiles ni objetos del sistema.
    private static List<Dictionary<string, string>> Filas(System.Data.DataSet ds, string coleccion)
    {
        System.Data.DataTable? tabla =
            ds.Tables.Cast<System.Data.DataTable>().FirstOrDefault(t =>
                string.Equals(t.TableName, coleccion, StringComparison.OrdinalIgnoreCase));
        if (tabla == null) return [];

        List<Dictionary<string, string>> filas = [];
        HashSet<string> vistas = Vistas(ds);
        // Posición relativa dentro de la tabla o vista, no la absoluta.
        Dictionary<System.Data.DataRow, int> posicion = [];
        // Only Columns and ViewColumns are renumbered, and only when they carry ORDINAL_POSITION.
        // Within each owner the positions become 0, 1, 2… in their original order, so positions 3,
        // 5, 9 become 0, 1, 2. A gap left by a dropped column then does not show up as a
        // difference on every later column.
        string? dueno = coleccion switch { "Columns" => "TABLE_NAME", "ViewColumns" => "VIEW_NAME", _ => null };
        if (dueno != null && tabla.Columns.Contains("ORDINAL_POSITION"))
            foreach (IGrouping<string, System.Data.DataRow> grupo in
                     tabla.Rows.Cast<System.Data.DataRow>().GroupBy(r => Valor(r[dueno])))
            {
                int siguiente = 0;
                // A position that does not parse sorts as 0. Rows with equal positions keep their
                // order in the table.
                foreach (System.Data.DataRow r in grupo.OrderBy(r =>
                             int.TryParse(Valor(r["ORDINAL_POSITION"]), out int o) ? o : 0))
                    posicion[r] = siguiente++;
            }

        foreach (System.Data.DataRow r in tabla.Rows)
        {
            Dictionary<string, string> f = new(StringComparer.OrdinalIgnoreCase);
            foreach (System.Data.DataColumn c in tabla.Columns)
                if (!Volatiles.Contains(c.ColumnName)) f[c.ColumnName] = Valor(r[c]);
            // This overwrites the exported position with the relative one computed above.
            if (posicion.TryGetValue(r, out int pos))
                f["ORDINAL_POSITION"] = pos.ToString(CultureInfo.InvariantCulture);
            // System rows are filtered on the raw values, before Equivalencias rewrites any field.
            if (!EsDelSistema(f) && Cuenta(coleccion, f))
            {
                Equivalencias(coleccion, f, vistas);
                filas.Add(f);
            }
        }
        return filas;
    }

    private static HashSet<string> Vistas(System.Data.DataSet ds)
    {
        HashSet<string> set = new(StringComparer.OrdinalIgnoreCase);
        // Views are recognised only by TABLE_TYPE exactly "VIEW" in the Tables collection. Without
        // that collection the set is empty, and only ViewColumns lose their derived fields.
        if (ds.Tables.Contains("Tables"))
            foreach (System.Data.DataRow r in ds.Tables["Tables"].Rows)
                if (Valor(r["TABLE_TYPE"]) == "VIEW") set.Add(Valor(r["TABLE_NAME"]));
        return set;
    }

    // Lo que se retira entero antes de comparar.
    private static bool Cuenta(string coleccion, Dictionary<string, string> f)
    {
        // Las restricciones NOT NULL no cuentan.
        if (f.TryGetValue("CONSTRAINT_TYPE", out string? tipo) && tipo == "NOT NULL") return false;
        // A check constraint with an empty clause is dropped, so it is never reported as missing
        // or extra.
        if (coleccion == "CheckConstraints" &&
            f.GetValueOrDefault("CHECK_CLAUSULE", "").Length == 0) return false;
        // Los generadores GEN_TAL* no cuentan.
        if (coleccion == "Generators" &&
            f.GetValueOrDefault("GENERATOR_NAME", "").StartsWith("GEN_TAL", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    // Iguala lo que cada motor expresa de distinta manera.
    private static void Equivalencias(string coleccion, Dictionary<string, string> f, HashSet<string> vistas)
    {
        // Firebird cuenta con el subtipo del tipo de dato y el tipo del índice,
        // donde Postgres no modela ninguno de los dos.
        foreach (string campo in f.Keys.ToList())
            if ((campo.EndsWith("SUB_TYPE", StringComparison.OrdinalIgnoreCase)
                 || campo == "INDEX_TYPE" || campo == "FUNCTION_TYPE") && f[campo] == "")
                f[campo] = "0";
        // Si un parámetro o argumento admite nulos no se compara.
        if (coleccion == "ProcedureParameters" || coleccion == "FunctionArguments")
            f.Remove("IS_NULLABLE");
        // Los dominios anónimos —RDB$3, RDB$4, ...— dependen de la historia de la
        // base y no se pueden igualar.
        if (f.TryGetValue("DEFAULT_SOURCE", out string? fuente))
            f["DEFAULT_SOURCE"] = DominioImplicitoRegex().Replace(fuente, "RDB$*");
        // Los derivados de una columna de vista: nacen del motor al consultarla.
        if (coleccion == "ViewColumns" ||
            (coleccion == "Columns" && vistas.Contains(f.GetValueOrDefault("TABLE_NAME", ""))))
            foreach (string campo in DerivadosDeVista) f.Remove(campo);
        // Los nombres de restricción generados (INTEG_n) dependen de la historia
        // de la base.
        foreach (string campo in f.Keys.Where(k => k.EndsWith("CONSTRAINT_NAME", StringComparison.OrdinalIgnoreCase)).ToList())
            if (f[campo].StartsWith("INTEG_", StringComparison.OrdinalIgnoreCase)) f[campo] = "INTEG_*";
    }

    // Nombres de dominio implícitos de Firebird (RDB$n).
    [GeneratedRegex(@"RDB\$\d+")]
    private static partial Regex DominioImplicitoRegex();

    // Objetos del sistema: marcados IS_SYSTEM o con nombre RDB$, MON$ o SEC$.
    private static bool EsDelSistema(Dictionary<string, string> f)
    {
        // A row is treated as system if any IS_SYSTEM* field is "1" or "true", or if a name field
        // starts with RDB$, MON$ or SEC$. The prefix check is case-sensitive. Constraint name
        // fields are excluded, so constraints on user tables are kept.
        foreach ((string campo, string valor) in f)
        {
            if (campo.StartsWith("IS_SYSTEM", StringComparison.OrdinalIgnoreCase)
                && (valor == "1" || valor == "true")) return true;
            if ((campo.EndsWith("_NAME", StringComparison.OrdinalIgnoreCase)
                 || campo.EndsWith("$EXCEPTION_NAME", StringComparison.OrdinalIgnoreCase))
                && !campo.Contains("CONSTRAINT", StringComparison.OrdinalIgnoreCase)
                && (valor.StartsWith("RDB$", StringComparison.Ordinal)
                    || valor.StartsWith("MON$", StringComparison.Ordinal)
                    || valor.StartsWith("SEC$", StringComparison.Ordinal)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Text is reduced to a canonical form before any comparison. Line endings become "\n",
    /// trailing spaces go from every line, and the whole is trimmed. For example "a  \r\nb "
    /// becomes "a\nb", so differences of that kind never appear in the report at all. Null and
    /// DBNull become "", the same as an empty string.
    /// </summary>
    private static string Valor(object? v) => v switch
    {
        null or DBNull => "",
        // Booleanos en minúsculas, igual en todos los motores.
        bool b => b ? "true" : "false",
        _ => string.Join("\n", (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
                 .Replace("\r\n", "\n").Replace('\r', '\n')
                 .Split('\n').Select(l => l.TrimEnd())).Trim()
    };

    private static string Clave(Dictionary<string, string> f, string[] clave) =>
        string.Join(".", clave.Select(c => f.GetValueOrDefault(c) ?? ""));

    /// <summary>
    /// Fields are sorted by name, so column order in the export does not affect the signature.
    /// </summary>
    private static string Firma(Dictionary<string, string> f) =>
        string.Join("|", f.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.Key + "=" + p.Value));

    /// <summary>
    /// Case and runs of whitespace are ignored here, so "select a\n  from t" and "SELECT A FROM T"
    /// count as format-only. A change of case in source text is therefore reported as formatting,
    /// not content.
    /// </summary>
    private static string Norm(string s) => EspaciosRegex().Replace(s, " ").Trim().ToUpperInvariant();

    /// <summary>
    /// The text is cut to max characters before newlines are shown as ⏎, so the ellipsis counts
    /// against nothing. Signatures are cut at 160 characters.
    /// </summary>
    private static string Corto(string s, int max = 120) =>
        (s.Length <= max ? s : s[..max] + "…").Replace("\n", "⏎");

    [GeneratedRegex(@"\s+")]
    private static partial Regex EspaciosRegex();
}
