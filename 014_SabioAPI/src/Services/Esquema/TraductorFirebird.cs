/*
 * Translates Firebird SQL into PostgreSQL along two paths. ParaPostgres relies on the UtilData
 * converter plus a rewrite of a trailing ROWS. Sql and Traducir instead split the text into tokens
 * with Fichas and walk them with a Traduccion cursor. A Contexto, read either from a source folder
 * or from a loaded schema, tells the walker which procedures return rows and the message of each
 * named exception. Anything the walker cannot express throws NoSeTraduce, which Traducir turns
 * into a warning and an empty Sql.
 */
using System.Text;
using System.Text.RegularExpressions;
using SabioAPI.Services.Consola.Estructura.Modelo;
using UtilData.SQL;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Traduce a Postgres el SQL escrito para Firebird: consultas sueltas y objetos enteros
/// (vistas, procedimientos, funciones y triggers, en PL/pgSQL).
/// </summary>
public static class TraductorFirebird
{
    /// <summary>
    /// SQL directo de Firebird, tal como lo traduce el motor Postgres de UtilData
    /// (FIRST/SKIP a LIMIT/OFFSET, backticks a comillas dobles), y el ROWS n del final a LIMIT n.
    /// </summary>
    public static string ParaPostgres(string sql) =>
        Regex.Replace(SQLPostgreSQL.ConvertFirebirdToPostgreSql(sql), @"\bROWS\s+(\d+)\s*$", "LIMIT $1", RegexOptions.IgnoreCase);

    /// <summary>Lo que la traducción necesita saber de la base: qué procedimientos devuelven filas y el texto de cada excepción.</summary>
    public sealed class Contexto
    {
        /// <summary>
        /// Procedure names, ignoring case. In Sentencia, such a name right after FROM or JOIN gets
        /// "()" appended.
        /// </summary>
        public HashSet<string> Seleccionables { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an exception name to its message, ignoring case. It is used when an EXCEPTION
        /// statement names an exception without giving its own text.
        /// </summary>
        public Dictionary<string, string> Excepciones { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Un objeto traducido. Sql vacío: no se pudo traducir (los avisos dicen por qué).</summary>
    public sealed record Objeto(string Clase, string Nombre, string Sql, List<string> Avisos);

    /// <summary>El contexto desde la carpeta de objetos del código (Procedimientos/*.sql y Excepciones.sql).</summary>
    public static Contexto Modelo(string carpeta)
    {
        Contexto c = new();
        string procedimientos = Path.Combine(carpeta, "Procedimientos");
        // A missing Procedimientos folder simply leaves the set empty. A procedure file is marked
        // when its text contains RETURNS followed by "(", and its file name without extension
        // becomes the key.
        if (Directory.Exists(procedimientos))
            foreach (string ruta in Directory.GetFiles(procedimientos, "*.sql"))
                if (Regex.IsMatch(File.ReadAllText(ruta), @"\bRETURNS\s*\(", RegexOptions.IgnoreCase))
                    c.Seleccionables.Add(Path.GetFileNameWithoutExtension(ruta));

        // Every statement is matched against CREATE [OR ALTER] EXCEPTION name 'text', and doubled
        // quotes in the text are undone. When a name is defined twice, the later definition wins.
        foreach (string s in ConstruccionFirebird.Sentencias(Path.Combine(carpeta, "Excepciones.sql")))
            if (Regex.Match(s, @"^\s*CREATE\s+(?:OR\s+ALTER\s+)?EXCEPTION\s+""?([\w$]+)""?\s+'((?:[^']|'')*)'", RegexOptions.IgnoreCase) is { Success: true } m)
                c.Excepciones[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");
        return c;
    }

    /// <summary>El contexto desde la estructura leída de una base.</summary>
    public static Contexto Modelo(DbSchemaModel modelo)
    {
        Contexto c = new();
        // Procedures with any parameter whose Direction is "2" are marked. A procedure listed
        // several times is stored once, because the set removes duplicates.
        foreach (ProcedimientoParametroInfo p in modelo.ProcedureParameters.Where(p => p.Direction == "2"))
            c.Seleccionables.Add(p.Procedure);
        foreach (ExcepcionInfo e in modelo.Exceptions)
            c.Excepciones[e.Name] = e.Message;
        return c;
    }

    /// <summary>Una consulta o sentencia suelta de Firebird en Postgres.</summary>
    public static string Sql(string sql, Contexto contexto)
    {
        // No routine name and empty parameter and local sets, so a ":x" variable becomes a bare
        // lowercase x. Statements are joined with ";\n", and nothing is appended after the last
        // one.
        Traduccion t = new(Fichas(sql), contexto, null, []);
        return string.Join(";\n", t.Sentencias().Select(t.Sentencia));
    }

    /// <summary>Un objeto de Firebird (CREATE [OR ALTER] VIEW/PROCEDURE/FUNCTION/TRIGGER) como objeto de Postgres.</summary>
    public static Objeto Traducir(string fuente, Contexto contexto)
    {
        List<string> avisos = [];
        // Drops SET TERM lines and trailing ^, ; and whitespace. This lets the header match and
        // the end-of-text check in Cuerpo see only the object itself.
        string texto = Regex.Replace(fuente, @"^\s*SET\s+TERM\s+.*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline).Trim().TrimEnd('^', ';', ' ', '\r', '\n');
        // Accepts CREATE OR ALTER, RECREATE, CREATE and ALTER. It captures the object kind and its
        // name, which may be quoted.
        Match m = Regex.Match(texto, @"^\s*(?:CREATE\s+OR\s+ALTER|RECREATE|CREATE|ALTER)\s+(PROCEDURE|FUNCTION|VIEW|TRIGGER)\s+""?([\w$]+)""?", RegexOptions.IgnoreCase);
        if (!m.Success)
            return new Objeto("", "", "", ["no empieza con CREATE de una vista, procedimiento, función o trigger"]);

        string clase = m.Groups[1].Value.ToUpperInvariant();
        string nombre = m.Groups[2].Value.ToUpperInvariant();
        try
        {
            // Only the tokens after the header are walked. The lowercased name becomes the
            // Postgres object name and also the prefix that qualifies parameters.
            Traduccion t = new(Fichas(texto[m.Length..]), contexto, nombre.ToLowerInvariant(), avisos);
            string sql = clase switch
            {
                "VIEW" => t.Vista(),
                "TRIGGER" => t.Trigger(),
                _ => t.Rutina(clase == "FUNCTION"),
            };
            return new Objeto(clase, nombre, sql, avisos);
        }
        catch (NoSeTraduce ex)
        {
            avisos.Add(ex.Message);
            return new Objeto(clase, nombre, "", avisos);
        }
    }

    private sealed class NoSeTraduce(string mensaje) : Exception(mensaje);

    /// <summary>Fichas del texto: palabras, números, textos entre comillas y signos; sin comentarios.</summary>
    private static List<string> Fichas(string sql)
        => Regex.Matches(sql, @"/\*.*?\*/|--[^\n]*|'(?:[^']|'')*'|""[^""]*""|[\w$]+|\|\||<>|!=|\^=|<=|>=|\S", RegexOptions.Singleline)
            .Select(x => x.Value)
            .Where(x => !x.StartsWith("/*") && !x.StartsWith("--"))
            .ToList();

    /// <summary>Une las fichas en texto, sin espacios alrededor de los puntos ni antes de comas y paréntesis de cierre.</summary>
    private static string Unir(IEnumerable<string> fichas)
    {
        // A space goes between tokens except after "(" or ".", and before ",", ")", "." or ";".
        // For example, a . b , f ( x ) becomes "a.b, f (x)".
        StringBuilder sb = new();
        string previa = "";
        foreach (string f in fichas)
        {
            if (sb.Length > 0 && previa is not ("(" or ".") && f is not ("," or ")" or "." or ";"))
                sb.Append(' ');
            sb.Append(f);
            previa = f;
        }
        return sb.ToString();
    }

    private static bool Igual(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Un tipo de Firebird en Postgres; los dominios pasan por su definición.</summary>
    private static string Tipo(List<string> fichas)
    {
        string texto = Unir(fichas);
        // TYPE OF COLUMN T.C becomes t.c%TYPE, in lowercase.
        if (Regex.Match(texto, @"^TYPE\s+OF\s+COLUMN\s+""?([\w$]+)""?\.""?([\w$]+)""?$", RegexOptions.IgnoreCase) is { Success: true } col)
            return $"{col.Groups[1].Value.ToLowerInvariant()}.{col.Groups[2].Value.ToLowerInvariant()}%TYPE";
        // Character set, collation and NOT NULL are dropped before the domain lookup, so they
        // never reach the Postgres type.
        texto = Regex.Replace(texto, @"\s+(CHARACTER\s+SET|COLLATE)\s+\w+|\s+NOT\s+NULL", "", RegexOptions.IgnoreCase).Trim();
        (string Nombre, string Definicion) dominio = global::SabioDbContext.Esquema.EsquemaFirebird.Dominios.FirstOrDefault(d => Igual(d.Nombre, texto));
        // The default tuple has a null Nombre, so a null here means no domain matched and the text
        // is kept as written.
        if (dominio.Nombre != null)
            texto = dominio.Definicion;
        string mayus = texto.ToUpperInvariant();
        // BLOB SUB_TYPE TEXT or 1 becomes text, and any other BLOB becomes bytea. FLOAT and DOUBLE
        // PRECISION become double precision. DECIMAL(15,2) keeps everything after its first 7
        // characters and becomes numeric(15,2). Anything else, such as VARCHAR(40), is just
        // lowercased.
        return mayus switch
        {
            _ when mayus.StartsWith("BLOB SUB_TYPE TEXT") || mayus.StartsWith("BLOB SUB_TYPE 1") => "text",
            _ when mayus.StartsWith("BLOB") => "bytea",
            "FLOAT" or "DOUBLE PRECISION" => "double precision",
            _ when mayus.StartsWith("DECIMAL") => "numeric" + texto[7..],
            _ => texto.ToLowerInvariant(),
        };
    }

    /// <summary>Recorre las fichas de un objeto y arma su texto en Postgres.</summary>
    private sealed class Traduccion(List<string> fichas, Contexto contexto, string? rutina, List<string> avisos)
    {
        public List<string> Fichas { get; } = fichas;
        /// <summary>
        /// The position of the next token. Every reader advances it, so the order of calls must
        /// follow the order of the source.
        /// </summary>
        private int i;
        /// <summary>
        /// Set by Trigger. EXIT then returns COALESCE(NEW, OLD) instead of a bare RETURN.
        /// </summary>
        private bool trigger;
        /// <summary>
        /// Names of the routine's parameters, ignoring case. Expresion prefixes them with the
        /// routine name, so that #variable_conflict use_column does not resolve them as columns.
        /// </summary>
        private readonly HashSet<string> parametros = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names of declared variables. Expresion writes them as v.name, using the
        /// &lt;&lt;v&gt;&gt; label that Cuerpo puts on the outer block.
        /// </summary>
        private readonly HashSet<string> locales = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null past the end, so Es is simply false there instead of failing.
        /// </summary>
        private string? Ver(int k = 0) => i + k < Fichas.Count ? Fichas[i + k] : null;
        private bool Es(string w, int k = 0) => Igual(Ver(k), w);
        /// <summary>
        /// Running out of tokens is a translation failure, not an index error.
        /// </summary>
        private string Tomar() => i < Fichas.Count ? Fichas[i++] : throw new NoSeTraduce("el texto termina antes de tiempo");

        private void Esperar(string w)
        {
            if (!Es(w))
                throw new NoSeTraduce($"se esperaba {w} y vino {Ver() ?? "el final"}");
            i++;
        }

        /// <summary>Las fichas hasta una de las palabras dadas, fuera de paréntesis (sin tomarla).</summary>
        private List<string> Hasta(params string[] fin)
        {
            List<string> r = [];
            int nivel = 0;
            // Counts parenthesis depth, so a stop word inside parentheses is taken as content. On
            // "f ( b ) )", Hasta(")") returns "f ( b )" and stops at the last ")". Reaching the
            // end of the tokens returns what was read, without an error.
            while (Ver() is { } f && !(nivel == 0 && fin.Any(x => Igual(f, x))))
            {
                nivel += f == "(" ? 1 : f == ")" ? -1 : 0;
                r.Add(Tomar());
            }
            return r;
        }

        /// <summary>Las sentencias de un texto suelto, separadas por punto y coma.</summary>
        public IEnumerable<List<string>> Sentencias()
        {
            while (Ver() != null)
            {
                // A last statement without a semicolon is still returned, and empty statements
                // such as ";;" are skipped.
                List<string> f = Hasta(";");
                if (Es(";")) i++;
                if (f.Count > 0) yield return f;
            }
        }

        /// <summary>Un grupo entre paréntesis, sin los paréntesis de afuera.</summary>
        private List<string> Grupo()
        {
            Esperar("(");
            List<string> r = Hasta(")");
            Esperar(")");
            return r;
        }

        private static List<List<string>> PorComas(List<string> f)
        {
            // Splits at top-level commas only and drops empty parts. For example, "a, f(b, c), d"
            // gives three parts.
            List<List<string>> r = [[]];
            int nivel = 0;
            foreach (string x in f)
            {
                nivel += x == "(" ? 1 : x == ")" ? -1 : 0;
                if (nivel == 0 && x == ",") r.Add([]);
                else r[^1].Add(x);
            }
            return r.Where(p => p.Count > 0).ToList();
        }

        public string Vista()
        {
            // An optional column list after the name is lowercased whole.
            string columnas = Es("(") ? "(" + Unir(Grupo().Select(c => c.ToLowerInvariant())) + ")" : "";
            Esperar("AS");
            return $"CREATE OR REPLACE VIEW {rutina}{columnas} AS\n{Sentencia(Hasta(";"))};\n";
        }

        /// <summary>Procedimiento o función: en Postgres, una función en PL/pgSQL (el procedimiento con salida, RETURNS TABLE).</summary>
        public string Rutina(bool funcion)
        {
            // Each input parameter is recorded in parametros as it is read, before the body is
            // translated.
            string entradas = Es("(") ? string.Join(", ", PorComas(Grupo()).Select(Parametro)) : "";
            string devuelve = "void";
            if (Es("RETURNS"))
            {
                i++;
                // A function reads its RETURNS type up to AS or DETERMINISTIC. A procedure's
                // output list becomes RETURNS TABLE, and those names are also recorded as
                // parameters. Without RETURNS the result is void.
                devuelve = funcion ? Tipo(Hasta("AS", "DETERMINISTIC")) : "TABLE (" + string.Join(", ", PorComas(Grupo()).Select(Parametro)) + ")";
                if (Es("DETERMINISTIC")) i++;
            }
            Esperar("AS");
            string cuerpo = Cuerpo();
            // use_column makes an ambiguous name mean the column. This is why Expresion qualifies
            // every parameter and local variable.
            return $"CREATE OR REPLACE FUNCTION {rutina}({entradas}) RETURNS {devuelve} AS $$\n#variable_conflict use_column\n{cuerpo}$$ LANGUAGE plpgsql;\n";
        }

        /// <summary>Trigger: su función más el CREATE TRIGGER de la tabla.</summary>
        public string Trigger()
        {
            trigger = true;
            Esperar("FOR");
            // The table name follows FOR and is unquoted and lowercased.
            string tabla = Tomar().Trim('"').ToLowerInvariant();
            bool inactivo = Es("INACTIVE");
            // ACTIVE or INACTIVE is optional. INACTIVE adds an ALTER TABLE ... DISABLE TRIGGER at
            // the end.
            if (Es("ACTIVE") || Es("INACTIVE")) i++;
            List<string> momento = Hasta("POSITION", "AS");
            // The timing must start with BEFORE or AFTER and have at least two tokens, such as
            // BEFORE INSERT OR UPDATE. Anything else is refused.
            if (momento.Count < 2 || !(Igual(momento[0], "BEFORE") || Igual(momento[0], "AFTER")))
                throw new NoSeTraduce("trigger de base o sin momento de tabla: " + Unir(momento));
            // POSITION and its number are skipped, so the firing order is not carried over.
            if (Es("POSITION")) { i += 2; }
            Esperar("AS");
            // The row trigger ends by returning NEW, or OLD when NEW is null.
            string cuerpo = Cuerpo("RETURN COALESCE(NEW, OLD);\n");
            return $"CREATE OR REPLACE FUNCTION {rutina}() RETURNS trigger AS $$\n#variable_conflict use_column\n{cuerpo}$$ LANGUAGE plpgsql;\n"
                + $"DROP TRIGGER IF EXISTS {rutina} ON {tabla};\n"
                + $"CREATE TRIGGER {rutina} {Unir(momento).ToUpperInvariant()} ON {tabla} FOR EACH ROW EXECUTE FUNCTION {rutina}();\n"
                + (inactivo ? $"ALTER TABLE {tabla} DISABLE TRIGGER {rutina};\n" : "");
        }

        private string Parametro(List<string> p)
        {
            string nombre = p[0].Trim('"').ToLowerInvariant();
            parametros.Add(nombre);
            // A default may follow = or DEFAULT. For example, "CANT INTEGER = 0" becomes "cant
            // integer DEFAULT 0".
            int defecto = p.FindIndex(x => x == "=" || Igual(x, "DEFAULT"));
            string tipo = Tipo(defecto < 0 ? p.Skip(1).ToList() : p.Skip(1).Take(defecto - 1).ToList());
            return defecto < 0 ? $"{nombre} {tipo}" : $"{nombre} {tipo} DEFAULT {Expresion(p.Skip(defecto + 1).ToList())}";
        }

        /// <summary>Las declaraciones y el bloque principal, con el cierre que el bloque necesita al final.</summary>
        private string Cuerpo(string final = "")
        {
            StringBuilder declaraciones = new();
            while (Es("DECLARE"))
            {
                i++;
                if (Es("VARIABLE")) i++;
                string nombre = Tomar().Trim('"').ToLowerInvariant();
                if (Es("CURSOR"))
                {
                    // Skips the CURSOR FOR tokens. The select inside the parentheses goes through
                    // Sentencia, and the cursor is not added to locales.
                    i += 2;
                    declaraciones.Append($"{nombre} CURSOR FOR {Sentencia(Grupo())};\n");
                    Esperar(";");
                    continue;
                }
                locales.Add(nombre);
                List<string> resto = Hasta(";");
                Esperar(";");
                // Same split as Parametro, but the default is written as ":= expression".
                int defecto = resto.FindIndex(x => x == "=" || Igual(x, "DEFAULT"));
                string tipo = Tipo(defecto < 0 ? resto : resto.Take(defecto).ToList());
                declaraciones.Append(defecto < 0 ? $"{nombre} {tipo};\n" : $"{nombre} {tipo} := {Expresion(resto.Skip(defecto + 1).ToList())};\n");
            }
            Esperar("BEGIN");
            string bloque = Bloque();
            // Any token left after the final END is refused, showing up to 8 of them.
            if (i < Fichas.Count)
                throw new NoSeTraduce("sobra texto después del END final: " + Unir(Fichas.Skip(i).Take(8)));
            // The <<v>> label makes v.name refer to locals. Handlers separated out by Sin go after
            // the trigger's final return, because PL/pgSQL wants the EXCEPTION section last in its
            // block.
            return "<<v>>\n" + (declaraciones.Length > 0 ? "DECLARE\n" + declaraciones : "") + "BEGIN\n" + Sin(bloque, out string? manejo) + final + (manejo ?? "") + "END;\n";
        }

        // El bloque trae sus manejadores (EXCEPTION ...) detrás de una marca; se separan para ponerlos al final.
        private const string Marca = "\u0001";

        private static string Sin(string bloque, out string? manejo)
        {
            // Everything after the first marker is the handler section. Without a marker, manejo
            // is null and the block is returned unchanged.
            int k = bloque.IndexOf(Marca, StringComparison.Ordinal);
            manejo = k < 0 ? null : bloque[(k + 1)..];
            return k < 0 ? bloque : bloque[..k];
        }

        /// <summary>Las sentencias hasta el END del bloque (ya leído su BEGIN), con los WHEN ... DO como EXCEPTION de Postgres.</summary>
        private string Bloque()
        {
            StringBuilder sb = new();
            StringBuilder manejo = new();
            while (!Es("END"))
            {
                if (Ver() == null)
                    throw new NoSeTraduce("falta el END de un bloque");
                if (Es("WHEN"))
                {
                    i++;
                    List<string> que = Hasta("DO");
                    Esperar("DO");
                    // WHEN ANY becomes OTHERS with no warning. WHEN EXCEPTION name becomes
                    // raise_exception, and any other form becomes OTHERS. Both of those add a
                    // warning.
                    string condicion = que.Count == 1 && Igual(que[0], "ANY") ? "OTHERS" : Igual(que.FirstOrDefault(), "EXCEPTION") ? "raise_exception" : "OTHERS";
                    if (!(que.Count == 1 && Igual(que[0], "ANY")))
                        avisos.Add($"WHEN {Unir(que)} se toma como WHEN {condicion} de Postgres");
                    // The first handler opens the section with EXCEPTION. Later ones only add
                    // their own WHEN.
                    manejo.Append(manejo.Length == 0 ? "EXCEPTION\n" : "").Append($"WHEN {condicion} THEN\n").Append(Compuesta());
                    continue;
                }
                sb.Append(Sentencia());
            }
            // Consumes END and an optional ";" after it.
            i++;
            if (Es(";")) i++;
            // The handlers go behind the marker so the caller can decide where to place them.
            return sb + (manejo.Length > 0 ? Marca + manejo : "");
        }

        /// <summary>El cuerpo de un IF, WHILE o FOR: un bloque se deja en línea (o como bloque si trae manejadores).</summary>
        private string Compuesta()
        {
            // A single statement is translated as is. A BEGIN ... END body is inlined, unless it
            // has handlers, in which case it stays a nested block so those handlers keep their
            // scope.
            if (!Es("BEGIN"))
                return Sentencia();
            i++;
            string cuerpo = Sin(Bloque(), out string? manejo);
            return manejo == null ? cuerpo : "BEGIN\n" + cuerpo + manejo + "END;\n";
        }

        private string Sentencia()
        {
            // A plain nested BEGIN always stays a block, and its own handlers go before its END.
            if (Es("BEGIN"))
            {
                i++;
                string adentro = Sin(Bloque(), out string? propio);
                return "BEGIN\n" + adentro + (propio ?? "") + "END;\n";
            }
            if (Es("IF"))
            {
                i++;
                string condicion = Expresion(Grupo());
                Esperar("THEN");
                string entonces = Compuesta();
                string sino = "";
                if (Es("ELSE")) { i++; sino = "ELSE\n" + Compuesta(); }
                return $"IF {condicion} THEN\n{entonces}{sino}END IF;\n";
            }
            if (Es("WHILE"))
            {
                i++;
                string condicion = Expresion(Grupo());
                Esperar("DO");
                return $"WHILE {condicion} LOOP\n{Compuesta()}END LOOP;\n";
            }
            // FOR SELECT ... INTO :a, :b DO becomes FOR a, b IN select LOOP. The INTO must be at
            // the top level, and AS CURSOR is refused.
            if (Es("FOR") && Es("SELECT", 1))
            {
                i++;
                List<string> consulta = Hasta("DO");
                Esperar("DO");
                int into = IndiceArriba(consulta, "INTO");
                if (into < 0 || consulta.Skip(into).Any(x => Igual(x, "CURSOR")))
                    throw new NoSeTraduce("FOR SELECT sin INTO o con AS CURSOR");
                string destinos = Destinos(consulta.Skip(into + 1).ToList());
                return $"FOR {destinos} IN {Sentencia(consulta.Take(into).ToList())} LOOP\n{Compuesta()}END LOOP;\n";
            }
            // Other FOR forms and IN AUTONOMOUS TRANSACTION have no translation and stop the
            // object.
            if (Es("FOR") || (Es("IN") && Es("AUTONOMOUS", 1)))
                throw new NoSeTraduce("sin traducción a Postgres: " + Unir(Fichas.Skip(i).Take(4)));

            List<string> f = Hasta(";");
            Esperar(";");
            string primera = f.FirstOrDefault() ?? "";
            switch (primera.ToUpperInvariant())
            {
                case "SUSPEND":
                    // Emits the current output row of a RETURNS TABLE function.
                    return "RETURN NEXT;\n";
                case "EXIT":
                    return trigger ? "RETURN COALESCE(NEW, OLD);\n" : "RETURN;\n";
                case "LEAVE":
                case "BREAK":
                    return "EXIT;\n";
                case "EXCEPTION":
                    // A bare EXCEPTION re-raises. EXCEPTION name uses the message from Contexto,
                    // falling back to the name itself, with its quotes doubled. EXCEPTION name
                    // expr uses the expression as the message.
                    if (f.Count == 1)
                        return "RAISE;\n";
                    string mensaje = f.Count > 2 ? Expresion(f.Skip(2).ToList()) : "'" + (contexto.Excepciones.GetValueOrDefault(f[1].Trim('"')) ?? f[1]).Replace("'", "''") + "'";
                    return $"RAISE EXCEPTION '%', {mensaje};\n";
                case "POST_EVENT":
                    return $"PERFORM pg_notify({Expresion(f.Skip(1).ToList())}, '');\n";
                // EXECUTE PROCEDURE p (args) becomes PERFORM p(args). With RETURNING_VALUES :a, :b
                // it becomes SELECT * INTO a, b FROM p(args). The outer parentheses around the
                // arguments are removed when present.
                case "EXECUTE" when f.Count > 2 && Igual(f[1], "PROCEDURE"):
                {
                    int devuelve = IndiceArriba(f, "RETURNING_VALUES");
                    List<string> llamada = devuelve < 0 ? f.Skip(3).ToList() : f.Skip(3).Take(devuelve - 3).ToList();
                    string argumentos = llamada.Count > 0 && llamada[0] == "(" && llamada[^1] == ")" ? Expresion(llamada.Skip(1).SkipLast(1).ToList()) : Expresion(llamada);
                    string proc = f[2].Trim('"').ToLowerInvariant();
                    return devuelve < 0 ? $"PERFORM {proc}({argumentos});\n" : $"SELECT * INTO {Destinos(f.Skip(devuelve + 1).ToList())} FROM {proc}({argumentos});\n";
                }
                case "EXECUTE" when f.Count > 1 && Igual(f[1], "STATEMENT"):
                {
                    avisos.Add("EXECUTE STATEMENT: el SQL armado como texto queda en el dialecto de Firebird");
                    // With a top-level INTO, the statement text is the tokens between STATEMENT
                    // and INTO.
                    int into = IndiceArriba(f, "INTO");
                    return into < 0 ? $"EXECUTE {Expresion(f.Skip(2).ToList())};\n" : $"EXECUTE {Expresion(f.Skip(2).Take(into - 2).ToList())} INTO {Destinos(f.Skip(into + 1).ToList())};\n";
                }
                case "DECLARE":
                    throw new NoSeTraduce("DECLARE dentro del cuerpo");
            }

            // Asignación: variable (o NEW.columna) = expresión.
            int igual = f.IndexOf("=");
            // Treated as an assignment when "=" sits in positions 1 to 4, only names, ":" and "."
            // come before it, and the statement is not an UPDATE. For example, NEW.TOTAL = :A + 1
            // becomes "NEW.total := v.a + 1;" when A is a local variable.
            if (igual is >= 1 and <= 4 && f.Take(igual).All(x => x is ":" or "." || Regex.IsMatch(x, @"^[\w$""]+$")) && !Igual(primera, "UPDATE"))
                return $"{Destinos(f.Take(igual).ToList())} := {Expresion(f.Skip(igual + 1).ToList())};\n";
            // Everything else is passed on as plain SQL.
            return Sentencia(f) + ";\n";
        }

        /// <summary>
        /// Returns the first top-level position of the word, or -1 when it is absent.
        /// </summary>
        private static int IndiceArriba(List<string> f, string palabra)
        {
            int nivel = 0;
            for (int k = 0; k < f.Count; k++)
            {
                nivel += f[k] == "(" ? 1 : f[k] == ")" ? -1 : 0;
                if (nivel == 0 && Igual(f[k], palabra)) return k;
            }
            return -1;
        }

        /// <summary>Los destinos de un INTO o RETURNING_VALUES: las variables sin los dos puntos.</summary>
        private static string Destinos(List<string> f)
            => Unir(f.Where(x => x != ":").Select(x => Igual(x, "NEW") || Igual(x, "OLD") ? x.ToUpperInvariant() : x.Trim('"').ToLowerInvariant()));

        /// <summary>Una sentencia SQL: FIRST/SKIP del SELECT de afuera a LIMIT/OFFSET, procedimientos que devuelven filas con sus paréntesis, y las expresiones.</summary>
        public string Sentencia(List<string> f)
        {
            string limite = "";
            // SELECT FIRST 10 SKIP 20 a FROM t becomes "SELECT a FROM t LIMIT 10 OFFSET 20". A
            // parenthesized value is read up to the first ")".
            if (f.Count > 2 && Igual(f[0], "SELECT") && (Igual(f[1], "FIRST") || Igual(f[1], "SKIP")))
            {
                // Works on a copy, so the caller's token list is not changed.
                f = [.. f];
                while (Igual(f[1], "FIRST") || Igual(f[1], "SKIP"))
                {
                    List<string> valor = f[2] == "(" ? f.Skip(3).TakeWhile(x => x != ")").ToList() : [f[2]];
                    limite += (Igual(f[1], "FIRST") ? " LIMIT " : " OFFSET ") + Expresion(valor);
                    f.RemoveRange(1, f[2] == "(" ? valor.Count + 3 : 2);
                }
            }
            List<string> r = [];
            for (int k = 0; k < f.Count; k++)
            {
                r.Add(f[k]);
                // A selectable procedure named right after FROM or JOIN without parentheses gets
                // "()" added, so Postgres calls it as a function.
                if (k > 0 && (Igual(f[k - 1], "FROM") || Igual(f[k - 1], "JOIN")) && contexto.Seleccionables.Contains(f[k].Trim('"')) && (k + 1 >= f.Count || f[k + 1] != "("))
                    r.AddRange(["(", ")"]);
            }
            return Expresion(r) + limite;
        }

        /// <summary>Una expresión: variables sin dos puntos (calificadas para no confundirse con columnas), IIF, GEN_ID e INSERTING/UPDATING/DELETING.</summary>
        private string Expresion(List<string> f)
        {
            List<string> r = [];
            for (int k = 0; k < f.Count; k++)
            {
                string x = f[k];
                if (x == ":" && k + 1 < f.Count)
                {
                    // The name after ":" is checked in order: NEW or OLD, then a parameter, then a
                    // local variable. It is written as NEW or OLD in capitals, as routine.name, as
                    // v.name, or as a lowercase name.
                    string v = f[++k].Trim('"');
                    r.Add(Igual(v, "NEW") || Igual(v, "OLD") ? v.ToUpperInvariant()
                        : parametros.Contains(v) ? $"{rutina}.{v.ToLowerInvariant()}"
                        : locales.Contains(v) ? "v." + v.ToLowerInvariant()
                        : v.ToLowerInvariant());
                }
                else if ((Igual(x, "IIF") || Igual(x, "GEN_ID")) && k + 1 < f.Count && f[k + 1] == "(")
                {
                    // Finds the ")" that matches the call. The arguments are the tokens between
                    // the call's parentheses, split at top-level commas.
                    int fin = k + 1, nivel = 0;
                    do { nivel += f[fin] == "(" ? 1 : f[fin] == ")" ? -1 : 0; fin++; } while (nivel > 0 && fin < f.Count);
                    List<List<string>> a = PorComas(f.Skip(k + 2).Take(fin - k - 3).ToList());
                    // IIF with three arguments becomes CASE WHEN ... THEN ... ELSE ... END.
                    // GEN_ID(g, 1) becomes nextval('g'). Any other argument shape fails the
                    // object.
                    if (Igual(x, "IIF") && a.Count == 3)
                        r.Add($"CASE WHEN {Expresion(a[0])} THEN {Expresion(a[1])} ELSE {Expresion(a[2])} END");
                    else if (Igual(x, "GEN_ID") && a.Count == 2 && Unir(a[1]) == "1")
                        r.Add($"nextval('{Unir(a[0]).Trim('"').ToLowerInvariant()}')");
                    else
                        throw new NoSeTraduce($"{x} sin traducción: {Unir(f.Skip(k).Take(fin - k))}");
                    k = fin - 1;
                }
                else if (x.ToUpperInvariant() is "INSERTING" or "UPDATING" or "DELETING")
                    r.Add($"(TG_OP = '{x.ToUpperInvariant() switch { "INSERTING" => "INSERT", "UPDATING" => "UPDATE", _ => "DELETE" }}')");
                else
                {
                    // These tokens are kept as written, and only a warning is recorded.
                    if (x.ToUpperInvariant() is "DATEADD" or "DATEDIFF" or "ROW_COUNT" or "SQLCODE" or "GDSCODE" or "LIST")
                        avisos.Add($"{x.ToUpperInvariant()} queda como en Firebird");
                    r.Add(x);
                }
            }
            return Unir(r);
        }
    }
}
