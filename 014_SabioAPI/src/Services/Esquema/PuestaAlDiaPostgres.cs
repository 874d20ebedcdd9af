using System.Text.RegularExpressions;

namespace SabioAPI.Services.Esquema;

using System.Text;

using Npgsql;
using NpgsqlTypes;
using SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// El paso <em>Actualizar</em> en Postgres: deja la base tal como la
/// biblioteca la declara, <strong>sin borrar y sin perder datos</strong>.
///
/// <para>Diferencia el modelo (lo que la biblioteca quiere) de la base (lo que
/// hay) y aplica solo lo que <em>falta</em>:</para>
/// <list type="bullet">
///   <item><description>una tabla que no existe se crea entera, con sus comentarios;</description></item>
///   <item><description>una columna nueva se agrega (<c>ADD COLUMN</c>), con su comentario;</description></item>
///   <item><description>un objeto o una secuencia que no está se crea; lo que ya existe <em>no se recrea</em>;</description></item>
///   <item><description>un tipo más grande que el actual se amplía (<c>x(200)</c> sobre un <c>x(100)</c>):
///   ampliar conserva todo lo que hay;</description></item>
///   <item><description>un tipo más chico, una columna que sobra, un tipo que cambia de familia
///   <em>no se toca</em> — perderían o reescribirían datos.</description></item>
/// </list>
/// </summary>
public static partial class PuestaAlDiaPostgres
{
    /// <summary>Una diferencia: categoría del objeto y la forma de subsanarla.</summary>
    /// <param name="Categoria">tabla · columna · tipo · restricción · índice · vista · función · comentario.</param>
    /// <param name="Objeto">El destino afectado.</param>
    /// <param name="Sql">La instrucción que lo deja como la biblioteca lo quiere.</param>
    public sealed record Cambio(string Categoria, string Objeto, string Sql);

    /// <summary>Resultado con diagnóstico de lo que se aplicó y lo que no pasó.</summary>
    /// <param name="Cambios">Cuántas diferencias se detectaron.</param>
    /// <param name="Aplicados">Cuántas se aplicaron.</param>
    /// <param name="Fallidos">Lo que no se pudo (por ej. un tipo que la base no acepta).</param>
    public sealed record Resultado(int Cambios, int Aplicados, List<string> Fallidos);

    /// <summary>
    /// Los scripts de la biblioteca (los recursos bajo <c>migracion-postgres/</c>)
    /// en orden ordinal de nombre.
    /// </summary>
    /// <returns>(nombre, contenido) de cada script.</returns>
    public static IReadOnlyList<(string Nombre, string Sql)> Biblioteca()
    {
        var asm = typeof(PuestaAlDiaPostgres).Assembly;
        return asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("migracion-postgres/", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(n =>
            {
                // The stream is assumed to exist because its name came from the same manifest
                // list.
                using var s = asm.GetManifestResourceStream(n)!;
                using var r = new StreamReader(s);
                // The returned name drops the resource prefix. Ordering by ordinal comparison of
                // the full name gives a fixed, culture-independent run order.
                return (n["migracion-postgres/".Length..], r.ReadToEnd());
            })
            .ToList();
    }

    /// <summary>
    /// Los cambios que harían falta para que la base quede como el modelo.
    /// No aplica nada: devuelve la lista, que el llamador muestra o aplica.
    /// El catálogo se lee completo en dos viajes, no uno por objeto.
    /// </summary>
    /// <param name="cn">Conexión abierta a la base.</param>
    /// <param name="modelo">El modelo que la biblioteca declara.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Los cambios pendientes, en orden de aplicación.</returns>
    public static async Task<List<Cambio>> PlanAsync(NpgsqlConnection cn, EsquemaPostgres.Modelo modelo, CancellationToken ct)
    {
        var cat = await LeerAsync(cn, ct);
        var cambios = new List<Cambio>();

        foreach (var t in modelo.Tablas)
        {
            // Tables are known only from their column rows in the catalog. The lookup is ordinal,
            // so the name must match the catalog's spelling exactly.
            if (!cat.Tablas.Contains(t.Nombre))
            {
                // Tabla nueva: entera (y sus comentarios)
                cambios.Add(new Cambio("tabla", t.Nombre, EsquemaPostgres.CrearTabla(t)));
                cambios.AddRange(EsquemaPostgres.Comentarios(t)
                    .Select(c => new Cambio("comentario", t.Nombre, c)));
                // A new table's columns already come from CrearTabla, so the column pass is
                // skipped for it.
                continue;
            }

            foreach (var c in t.Columnas)
            {
                // A column is "missing" by exact (table, column) name. The value found is its
                // current type in format_type form, which is what Crece compares.
                if (!cat.Columnas.TryGetValue((t.Nombre, c.Nombre), out var tipoActual))
                {
                    // Columna nueva: se agrega. Una columna NOT NULL sin valor
                    // por defecto ni identidad se crea admitiendo nulos: si no,
                    // `ADD COLUMN ... NOT NULL` falla apenas la tabla ya trae
                    // filas, que es el caso habitual.
                    var nueva = !c.NoNula || c.Defecto != null || c.Identidad
                        ? c : c with { NoNula = false };
                    cambios.Add(new Cambio("columna", $"{t.Nombre}.{c.Nombre}",
                        $"ALTER TABLE {PostgresCrudo.Id(t.Nombre)} ADD COLUMN " + EsquemaPostgres.DefinicionColumna(nueva)));
                    if (c.Comentario != null)
                        cambios.Add(new Cambio("comentario", $"{t.Nombre}.{c.Nombre}",
                            $"COMMENT ON COLUMN {PostgresCrudo.Id(t.Nombre)}.{PostgresCrudo.Id(c.Nombre)} IS {PostgresCrudo.Literal(c.Comentario)}"));
                }
                else if (Crece(tipoActual, c.Tipo))
                {
                    // Tipo más grande: ampliar conserva todo lo que hay
                    cambios.Add(new Cambio("tipo", $"{t.Nombre}.{c.Nombre}",
                        $"ALTER TABLE {PostgresCrudo.Id(t.Nombre)} ALTER COLUMN {PostgresCrudo.Id(c.Nombre)} TYPE {c.Tipo}"));
                }
                // El resto NO se toca: achicar un tipo, cambiar de familia una
                // columna o borrar las que le sobran perderían o reescribirían
                // datos.
            }
        }

        // Los objetos y las secuencias que faltan se crean; los que ya
        // existen no se recrean.
        foreach (var o in modelo.Objetos)
            if (!Existe(cat, o))
                cambios.Add(new Cambio(o.Categoria, o.Nombre, o.Sql));

        // A sequence is matched by name alone. An existing sequence is never altered.
        foreach (var s in modelo.Secuencias)
            if (!cat.Secuencias.Contains(s.Nombre))
                cambios.Add(new Cambio(s.Categoria, s.Nombre, s.Sql));

        // Order matters for application: tables and their columns come first, then objects, then
        // sequences.
        return cambios;
    }

    /// <summary>¿Ya existe el objeto de esa categoría? Un índice se busca entre
    /// los índices; una clave única, entre índices y restricciones; el resto,
    /// entre las restricciones.</summary>
    /// <param name="cat">El catálogo de la base ya leído.</param>
    /// <param name="o">El objeto del modelo.</param>
    /// <returns>Verdadero si ya está y no hay que hacer nada.</returns>
    private static bool Existe(Catalogo cat, EsquemaPostgres.ObjetoPg o) => o.Categoria switch
    {
        "índice" => cat.Indices.Contains(o.Nombre),
        // Un índice único o la restricción que lo respalda, según cómo se la
        // pidió la definición.
        "clave única" => cat.Indices.Contains(o.Nombre) || cat.Restricciones.Contains(o.Nombre),
        _ => cat.Restricciones.Contains(o.Nombre),
    };

    /// <summary>Aplica las diferencias, cada una por fuera de las demás.</summary>
    /// <param name="cn">Conexión abierta a la base.</param>
    /// <param name="cambios">Lo que devolvió <see cref="PlanAsync"/>.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Resultado con diagnóstico.</returns>
    public static async Task<Resultado> AplicarAsync(NpgsqlConnection cn, IReadOnlyList<Cambio> cambios, CancellationToken ct)
    {
        // Cada cambio se aplica por su cuenta: si una instrucción falla (p. ej.
        // un tipo que la base no acepta tal cual), las demás no se pierden, y
        // el resultado dice exactamente qué quedó pendiente.
        var fallidos = new List<string>();
        var aplicados = 0;
        foreach (var c in cambios)
        {
            try
            {
                // Each change runs as its own command. If the connection is outside a transaction,
                // every successful statement stays committed even when a later one fails.
                await using var cmd = new NpgsqlCommand(c.Sql, cn);
                await cmd.ExecuteNonQueryAsync(ct);
                // The counter rises only after the statement returns without error.
                aplicados++;
            }
            catch (PostgresException pe)
            {
                // Only server errors are collected. Cancellation or a broken connection propagates
                // and stops the loop, leaving later changes unattempted.
                fallidos.Add($"[{c.Categoria}] {c.Objeto}: {pe.MessageText}");
            }
        }
        // Cambios minus Aplicados equals the number of entries in Fallidos.
        return new Resultado(cambios.Count, aplicados, fallidos);
    }

    /// <summary>
    /// Aplica la biblioteca de objetos, script por script: las columnas de
    /// <c>PlaygroundMigracion.ColumnasConEscalaDeOrigen</c> conservan la escala que
    /// tienen hoy, y las vistas y funciones propias que dependen de las vistas de la
    /// biblioteca se vuelven a crear después.
    /// </summary>
    /// <param name="cn">Conexión abierta a la base.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>Lo que no entró, un renglón por script u objeto.</returns>
    public static async Task<List<string>> AplicarBibliotecaAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        var fallidos = new List<string>();
        var biblioteca = Biblioteca();
        var vistas = biblioteca.SelectMany(b => PlaygroundMigracion.Creados(b.Sql, "VIEW")).ToList();
        var deLaBiblioteca = vistas.Concat(biblioteca.SelectMany(b => PlaygroundMigracion.Creados(b.Sql, "FUNCTION"))).ToHashSet();
        var escalas = await EscalasActualesAsync(cn, ct);
        var propios = await PropiosQueDependenAsync(cn, vistas, deLaBiblioteca, ct);
        foreach (var (nombre, sql) in biblioteca)
        {
            var texto = escalas.Aggregate(sql, (s, e) => s.Replace(
                string.Format(System.Globalization.CultureInfo.InvariantCulture, e.Key, 2),
                string.Format(System.Globalization.CultureInfo.InvariantCulture, e.Key, e.Value)));
            try { await EjecutarAsync(cn, texto, ct); }
            catch (PostgresException pe) { fallidos.Add($"[biblioteca] {nombre}: {pe.MessageText}"); }
        }
        foreach (var (objeto, sql) in propios)
        {
            // Una vista propia que la biblioteca no tiró sigue en pie.
            try { await EjecutarAsync(cn, sql, ct); }
            catch (PostgresException pe) when (pe.SqlState != PostgresErrorCodes.DuplicateTable) { fallidos.Add($"[propio] {objeto}: {pe.MessageText}"); }
            catch (PostgresException) { }
        }
        return fallidos;
    }

    /// <summary>
    /// Las vistas y funciones que dependen de las vistas dadas y no son de la
    /// biblioteca, ordenadas por nivel de dependencia.
    /// </summary>
    /// <param name="cn">Conexión abierta.</param>
    /// <param name="vistas">Los nombres de las vistas de las que se parte.</param>
    /// <param name="deLaBiblioteca">Los nombres que declara la biblioteca, que se omiten.</param>
    /// <param name="ct">Cancelación.</param>
    /// <returns>(objeto, definición) de cada una.</returns>
    private static async Task<List<(string Objeto, string Sql)>> PropiosQueDependenAsync(
        NpgsqlConnection cn, IReadOnlyList<string> vistas, HashSet<string> deLaBiblioteca, CancellationToken ct)
    {
        var r = new List<(string, string)>();
        var oids = new List<uint>();
        await using (var cmd = new NpgsqlCommand(
            """
            WITH RECURSIVE base AS (SELECT c.oid FROM pg_class c
                WHERE c.relnamespace = 'public'::regnamespace AND c.relname = ANY(@v)),
            dep(oid, nivel) AS (
                SELECT r.ev_class, 1 FROM pg_depend d JOIN pg_rewrite r ON r.oid = d.objid
                 WHERE d.classid = 'pg_rewrite'::regclass AND d.refobjid IN (SELECT oid FROM base)
                   AND r.ev_class <> d.refobjid
                UNION
                SELECT r.ev_class, dep.nivel + 1 FROM dep
                  JOIN pg_depend d ON d.refobjid = dep.oid
                  JOIN pg_rewrite r ON r.oid = d.objid
                 WHERE d.classid = 'pg_rewrite'::regclass AND r.ev_class <> d.refobjid AND dep.nivel < 50)
            SELECT c.oid, c.relname, c.relkind::text, pg_get_viewdef(c.oid)
              FROM dep JOIN pg_class c ON c.oid = dep.oid
             GROUP BY c.oid, c.relname, c.relkind ORDER BY max(dep.nivel)
            """, cn))
        {
            cmd.Parameters.AddWithValue("v", vistas.ToArray());
            await using var lector = await cmd.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // Every oid is kept before the library filter. The function query then also
                // catches functions that depend on library views further down the chain.
                oids.Add(lector.GetFieldValue<uint>(0));
                var nombre = lector.GetString(1);
                // Library views still feed the oid list above but are not returned for recreation.
                if (deLaBiblioteca.Contains(nombre)) continue;
                // relkind 'm' is a materialized view. Every other kind returned here is recreated
                // as a plain view.
                var tipo = lector.GetString(2) == "m" ? "MATERIALIZED VIEW" : "VIEW";
                r.Add(($"{tipo} {nombre}",
                    $"CREATE {tipo} {PostgresCrudo.Id(nombre)} AS {lector.GetString(3)}"));
            }
        }
        await using (var cmd = new NpgsqlCommand(
            """
            WITH caen AS (SELECT c.oid, c.reltype FROM pg_class c
                WHERE (c.relnamespace = 'public'::regnamespace AND c.relname = ANY(@v)) OR c.oid = ANY(@o))
            SELECT DISTINCT p.proname, pg_get_functiondef(p.oid)
              FROM pg_proc p JOIN pg_depend d ON d.classid = 'pg_proc'::regclass AND d.objid = p.oid
             WHERE p.pronamespace = 'public'::regnamespace AND p.prokind = 'f'
               AND ((d.refclassid = 'pg_type'::regclass AND d.refobjid IN (SELECT reltype FROM caen))
                 OR (d.refclassid = 'pg_class'::regclass AND d.refobjid IN (SELECT oid FROM caen)))
            """, cn))
        {
            cmd.Parameters.AddWithValue("v", vistas.ToArray());
            // The oid array is typed explicitly so the parameter matches pg_class.oid. An empty
            // list still gives a typed empty array.
            cmd.Parameters.Add(new NpgsqlParameter("o", NpgsqlDbType.Array | NpgsqlDbType.Oid) { Value = oids.ToArray() });
            await using var lector = await cmd.ExecuteReaderAsync(ct);
            while (await lector.ReadAsync(ct))
            {
                // Functions declared by the library are skipped, matched by name only, without
                // their arguments.
                if (!deLaBiblioteca.Contains(lector.GetString(0)))
                    r.Add(($"FUNCTION {lector.GetString(0)}", lector.GetString(1)));
            }
        }
        return r;
    }

    /// <summary>Ejecuta una sentencia sobre el DESTINO, por su cuenta.</summary>
    /// <param name="cn">Conexión abierta al DESTINO.</param>
    /// <param name="sql">La sentencia.</param>
    /// <param name="ct">Cancelación.</param>
    private static async Task EjecutarAsync(NpgsqlConnection cn, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, cn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// La escala numérica que tiene hoy en la base cada columna de
    /// <c>PlaygroundMigracion.ColumnasConEscalaDeOrigen</c>, por molde; solo
    /// las que no son de escala 2.
    /// </summary>
    /// <param name="cn">Conexión abierta a la base.</param>
    /// <param name="ct">Cancelación.</param>
    private static async Task<System.Collections.Generic.Dictionary<string, int>> EscalasActualesAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        var escalas = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var (vista, columna, molde) in PlaygroundMigracion.ColumnasConEscalaDeOrigen)
        {
            await using var cmd = new NpgsqlCommand(
                """
                SELECT format_type(a.atttypid, a.atttypmod) FROM pg_attribute a
                  JOIN pg_class c ON c.oid = a.attrelid
                 WHERE c.relnamespace = 'public'::regnamespace AND c.relname = @v AND a.attname = @c
                """, cn);
            // Names are lowercased before the lookup because the catalog stores unquoted
            // identifiers in lowercase.
            cmd.Parameters.AddWithValue("v", vista.ToLowerInvariant());
            cmd.Parameters.AddWithValue("c", columna.ToLowerInvariant());
            // Only a numeric(p,s) type with a scale other than 2 is recorded. A missing column, or
            // any other type, leaves no entry for that mold. A later entry with the same mold
            // overwrites an earlier one.
            if (await cmd.ExecuteScalarAsync(ct) is string tipo
                && EscalaRegex().Match(tipo) is { Success: true } m
                && int.Parse(m.Groups[1].Value) != 2)

                escalas[molde] = int.Parse(m.Groups[1].Value);
        }
        return escalas;
    }

    /// <summary>
    /// ¿Hay que agrandar la columna de <paramref name="actual"/> para que
    /// quepa un valor de <paramref name="pedido"/>? Ampliar conserva todo
    /// lo que hay (el <c>x(200)</c> sobre un <c>x(100)</c>), a diferencia de
    /// achicar, que perdería o reescribiría datos. Compara los tipos en su
    /// forma canónica, con las dos grafías que pueden cruzarse
    /// (<c>character varying(100)</c> y <c>varchar(100)</c>).
    /// </summary>
    /// <param name="actual">El tipo que la base tiene hoy.</param>
    /// <param name="pedido">El que la biblioteca quiere.</param>
    internal static bool Crece(string actual, string pedido)
    {
        // Equal canonical forms mean there is nothing to widen, so "character varying(100)"
        // against "varchar(100)" yields no change. This check must run before the regex
        // comparison.
        if (Canonico(actual) == Canonico(pedido)) return false;

        // A missing precision or scale group counts as 0.
        int N(System.Text.RegularExpressions.Match m, string k) =>
            m.Groups[k].Success ? int.Parse(m.Groups[k].Value) : 0;

        var a = TipoRegex().Match(Canonico(actual));
        var p = TipoRegex().Match(Canonico(pedido));
        // A type the pattern cannot split into name, precision and scale is never widened.
        if (!a.Success || !p.Success) return false;

        var ta = a.Groups["t"].Value;
        var tp = p.Groups["t"].Value;

        // Texto del mismo tipo: crece si el largo pedido es mayor.
        if (ta == tp && (ta == "varchar" || ta == "char"))
            return N(p, "p") > N(a, "p");

        // A numeric only grows when the scale stays the same and the precision rises. For example,
        // numeric(15,2) to numeric(18,2) grows, while numeric(15,2) to numeric(18,4) returns false
        // and the column is left alone.
        if (ta == "numeric" && tp == "numeric")
            return N(p, "s") == N(a, "s") && N(p, "p") > N(a, "p");

        // Integer widening follows this ladder, so smallint to bigint grows and bigint to integer
        // does not. IndexOf gives -1 for a type outside the ladder. The check on the current type
        // makes any type outside the ladder return false, so no family change can be planned.
        string[] escala = ["smallint", "integer", "bigint"];
        return System.Array.IndexOf(escala, tp) > System.Array.IndexOf(escala, ta)
            && System.Array.IndexOf(escala, ta) >= 0;
    }

    /// <summary>Lleva un tipo a su forma canónica de catálogo.</summary>
    /// <param name="tipo">El tipo tal como figura en el catálogo o en el documento.</param>
    /// <returns>La forma canónica, en minúsculas y sin zona ni espacios de sobra.</returns>
    internal static string Canonico(string tipo) => tipo.Trim().ToLowerInvariant()
        .Replace("character varying", "varchar")
        .Replace("character(", "char(")
        .Replace(" without time zone", "")
        .Replace(", ", ",");

    /// <summary>
    /// The Catalogo holds a snapshot of the public schema taken once per plan. Changes applied
    /// afterwards are not reflected in it.
    /// </summary>
    private sealed class Catalogo
    {
        public HashSet<string> Tablas { get; } = new(StringComparer.Ordinal);
        public Dictionary<(string Tabla, string Columna), string> Columnas { get; } = new();
        public HashSet<string> Restricciones { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Indices { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Secuencias { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>El catálogo observado en dos consultas, no en miles.</summary>
    private static async Task<Catalogo> LeerAsync(NpgsqlConnection cn, CancellationToken ct)
    {
        // All sets compare names ordinally and case-sensitively, matching catalog names byte for
        // byte.
        var c = new Catalogo();
        await using (var cmd = new NpgsqlCommand(
            "SELECT c.relname, a.attname, format_type(a.atttypid, a.atttypmod) FROM pg_attribute a " +
            "JOIN pg_class c ON c.oid = a.attrelid JOIN pg_namespace n ON n.oid = c.relnamespace " +
            "WHERE n.nspname = 'public' AND c.relkind IN ('r','p') AND a.attnum > 0 AND NOT a.attisdropped", cn))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                c.Tablas.Add(r.GetString(0));
                // The type is stored as format_type prints it, for example "character
                // varying(100)". Canonico reconciles this spelling with the library's.
                c.Columnas[(r.GetString(0), r.GetString(1))] = r.GetString(2);
            }
        }
        // All three name lists come from one round trip, each row tagged with the kind of object
        // it belongs to.
        await using (var cmd = new NpgsqlCommand(
            "SELECT 'r', conname FROM pg_constraint co JOIN pg_namespace n ON n.oid = co.connamespace WHERE n.nspname='public' " +
            "UNION ALL SELECT 'i', indexname FROM pg_indexes WHERE schemaname = 'public' " +
            "UNION ALL SELECT 's', sequencename FROM pg_sequences WHERE schemaname = 'public'", cn))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                (r.GetString(0) switch
                {
                    "r" => c.Restricciones,
                    "i" => c.Indices,
                    _ => c.Secuencias,
                }).Add(r.GetString(1));
        }
        return c;
    }

    /// <summary>Patrón de un tipo: nombre, precisión y escala opcionales.</summary>
    [GeneratedRegex(@"^(?<t>[a-z ]+?)(\((?<p>\d+)(,(?<s>\d+))?\))?$")]
    private static partial Regex TipoRegex();

    /// <summary>Patrón del tipo y su escala: <c>numeric(15,2)</c> → 2.</summary>
    [GeneratedRegex(@"numeric\(\d+,(\d+)\)")]
    private static partial Regex EscalaRegex();
}
