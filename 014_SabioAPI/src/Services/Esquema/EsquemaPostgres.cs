/*
 * Builds a Postgres version of the schema that ModeloEnCodigo describes in Firebird terms, with no
 * network or disk access. Armar runs several passes over the same table list: column definitions,
 * then per-table keys and indexes, then every foreign key, then checks, then sequences. It
 * collects the SQL texts, the omitted objects and the warnings in one Modelo. ColumnaFirebird
 * turns each Firebird type string into a PlaygroundMigracion.Columna so the playground's
 * translators can produce the Postgres type and default. CrearTabla, DefinicionColumna and
 * Comentarios then render the collected tables as statements.
 */
using System.Text;
using System.Text.RegularExpressions;
using SabioAPI.Services.Playground.Fabrica;
using SabioDbContext.Esquema;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// El esquema de Sabio traducido a Postgres: de dialecto a dialecto, pieza por pieza.
///
/// Es puro: no toca la red ni el disco.
/// </summary>
public static partial class EsquemaPostgres
{
    /// <summary>El esquema entero, listo para armar en orden. Los omitidos dicen lo que se deja
    /// afuera y los avisos lo que no entró limpio.</summary>
    public static Modelo Armar()
    {
        var modelo = new Modelo();
        // The same table list is read by every pass below, so tables, indexes, foreign keys and
        // checks come out in one consistent order.
        var tablas = ModeloEnCodigo.Tablas();
        // Las tablas y columnas que alguna foránea referencia: el índice que las cubre se arma
        // sabiéndolo.
        var fkPorClave = tablas.SelectMany(t => t.ClavesForaneas)
            .Select(f => (f.TablaReferida.ToUpperInvariant(),
                          string.Join(",", f.ColumnasReferidas).ToUpperInvariant()))
            .ToHashSet();

        // A default that cannot be translated only adds a warning; the column is still added with
        // whatever DefaultPostgres returned.
        foreach (var t in tablas)
        {
            var columnas = new List<ColumnaPg>();
            foreach (var c in t.Columnas)
            {
                var equivalente = ColumnaFirebird(c);
                var defecto = PlaygroundMigracion.DefaultPostgres(equivalente, out var seTradujo);
                if (!seTradujo)
                    modelo.Avisos.Add($"{t.Nombre}.{c.Nombre}: el default «{c.Defecto}» no se pudo pasar a Postgres.");
                columnas.Add(new ColumnaPg(c.Nombre.ToLowerInvariant(),
                    PlaygroundMigracion.TipoPostgres(equivalente), defecto, c.NoNula,
                    c.TipoFirebird.Contains("IDENTITY", StringComparison.OrdinalIgnoreCase),
                    c.Descripcion));
            }
            modelo.Tablas.Add(new TablaPg(t.Nombre.ToLowerInvariant(), columnas, t.Descripcion));
        }

        // Indexes are built per table before any foreign key, and foreign keys come from a later
        // pass over all tables. As Postgres requires, a foreign key's referenced columns then
        // already carry their primary key or unique index.
        foreach (var t in tablas)
        {
            // Los índices ya armados para la tabla: las columnas en orden, el sentido, la
            // expresión y si son excluyentes (la llave primaria y los únicos).
            var hechos = new List<(List<string> cols, bool desc, string? expresion, bool excluyente)>();
            // With prefijo an index covers cols when its leading columns match them in order,
            // ignoring case; without it the length must match exactly. For example, a foreign key
            // on (CLIENTE) is covered by an index on (CLIENTE, FECHA), but not by (FECHA,
            // CLIENTE), a descending index or an expression index.
            bool Cubierto(IReadOnlyList<string> cols, bool prefijo) => hechos.Any(h => h.expresion is null
                && !h.desc
                && (prefijo ? h.cols.Count >= cols.Count : h.cols.Count == cols.Count)
                && h.cols.Take(cols.Count).SequenceEqual(cols, StringComparer.OrdinalIgnoreCase));

            if (t.NombreClavePrimaria is not null)
            {
                var cols = t.ClavePrimaria.ToList();
                modelo.Objetos.Add(Objeto("clave primaria", t.Nombre, t.NombreClavePrimaria, PlaygroundMigracion.SentenciaIndice(new PlaygroundMigracion.Indice
                {
                    Tabla = t.Nombre, Nombre = t.NombreClavePrimaria, Constraint = "PRIMARY KEY",
                    NombreConstraint = t.NombreClavePrimaria, Columnas = cols,
                }, false)));
                // The primary key counts as excluyente, so a later unique index on exactly its
                // columns is skipped as a repeat.
                hechos.Add((cols, false, null, true));
            }

            foreach (var u in t.ClavesUnicas)
            {
                // Uses the key's own index name when it has one, else the constraint name.
                var nombre = u.Indice ?? u.Nombre;
                var sql = PlaygroundMigracion.SentenciaIndice(new PlaygroundMigracion.Indice
                {
                    Tabla = t.Nombre, Nombre = nombre, Unico = true, Columnas = u.Columnas.ToList(),
                }, fkPorClave.Contains(
                    (t.Nombre.ToUpperInvariant(), string.Join(",", u.Columnas).ToUpperInvariant())));
                modelo.Objetos.Add(Objeto("clave única", t.Nombre, nombre, sql));
                hechos.Add((u.Columnas.ToList(), false, null, true));
            }

            // For example, with a non-unique index on (A) already built, a unique index on (A) is
            // still built, because only an excluyente entry can make a unique index redundant.
            foreach (var i in t.Indices)
            {
                if (i.Inactivo)
                {
                    modelo.Omitidos.Add($"Índice {i.Nombre} de {t.Nombre}: está inactivo en Firebird.");
                    continue;
                }
                // Un índice con las mismas columnas y el mismo sentido que otro ya armado sobra;
                // a uno único solo lo cubre otro excluyente.
                if (i.Expresion is null && hechos.Any(h => h.expresion is null && h.desc == i.Descendente
                    && (h.excluyente || !i.Unico)
                    && h.cols.SequenceEqual(i.Columnas, StringComparer.OrdinalIgnoreCase)))
                {
                    modelo.Omitidos.Add($"Índice {i.Nombre} de {t.Nombre}: repite otro índice con las mismas columnas.");
                    continue;
                }
                var sql = PlaygroundMigracion.SentenciaIndice(new PlaygroundMigracion.Indice
                {
                    Tabla = t.Nombre, Nombre = i.Nombre, Unico = i.Unico, Descendente = i.Descendente,
                    Columnas = i.Columnas.ToList(), Expresion = i.Expresion,
                }, fkPorClave.Contains(
                    (t.Nombre.ToUpperInvariant(), string.Join(",", i.Columnas).ToUpperInvariant())));
                if (sql is null) continue;   // la sentencia no se pudo armar
                modelo.Objetos.Add(Objeto("índice", t.Nombre, i.Nombre, sql));
                // Only statements that were actually built go into hechos, so a failed index never
                // hides a later one.
                hechos.Add((i.Columnas.ToList(), i.Descendente, i.Expresion, i.Unico));
            }

            // Firebird arma un índice propio por cada foránea; Postgres no. Se arma aparte,
            // salvo que ya lo cubra un índice que empiece por esas columnas.
            foreach (var f in t.ClavesForaneas)
            {
                // The index takes the foreign key's index name if it has one, otherwise the
                // constraint's name.
                var nombre = f.Indice ?? f.Nombre;
                if (Cubierto(f.Columnas, true))
                {
                    modelo.Omitidos.Add($"Índice de la foránea {f.Nombre} de {t.Nombre}: otro índice ya "
                        + $"empieza por {string.Join(", ", f.Columnas)}.");
                    continue;
                }
                modelo.Objetos.Add(Objeto("índice", t.Nombre, nombre,
                    PlaygroundMigracion.SentenciaIndice(new PlaygroundMigracion.Indice
                    {
                        Tabla = t.Nombre, Nombre = nombre, Columnas = f.Columnas.ToList(),
                    }, false)));
                // Recorded as non-excluyente, so a second foreign key on the same leading columns
                // is reported as covered.
                hechos.Add((f.Columnas.ToList(), false, null, false));
            }
        }

        // The fkPorClave key is order-sensitive: a reference to (A,B) does not match an index on
        // (B,A).
        foreach (var t in tablas)
        {
            foreach (var f in t.ClavesForaneas)
                modelo.Objetos.Add(Objeto("clave foránea", t.Nombre, f.Nombre, PlaygroundMigracion.SentenciaClaveForanea(new PlaygroundMigracion.ClaveForanea
                {
                    Nombre = f.Nombre, Tabla = t.Nombre, Columnas = f.Columnas.ToList(),
                    Referida = f.TablaReferida, ColumnasReferidas = f.ColumnasReferidas.ToList(),
                    AlBorrar = f.AlBorrar, AlModificar = f.AlActualizar,
                })));
        }

        foreach (var t in tablas)
        {
            foreach (var c in t.Chequeos)
                modelo.Objetos.Add(Objeto("chequeo", t.Nombre, c.Nombre, PlaygroundMigracion.SentenciaChequeo(
                    new PlaygroundMigracion.Chequeo { Tabla = t.Nombre, Nombre = c.Nombre, Fuente = c.Condicion })));
        }

        // Every generator becomes a sequence starting from value 0 with increment 1, and its table
        // is left empty.
        foreach (var g in EsquemaFirebird.Generadores)
            modelo.Secuencias.Add(new ObjetoPg("secuencia", "", g.ToLowerInvariant(),
                PlaygroundMigracion.SentenciaSecuencia(new PlaygroundMigracion.Generador { Nombre = g, Valor = 0, Incremento = 1 })));

        return modelo;
    }

    /// <summary>La sentencia CREATE de una tabla.</summary>
    public static string CrearTabla(TablaPg t)
        => $"CREATE TABLE {PostgresCrudo.Id(t.Nombre)} ({string.Join(", ", t.Columnas.Select(DefinicionColumna))})";

    /// <summary>Una columna como va adentro del CREATE: el nombre, el tipo, el default y lo que
    /// no admite nulo.</summary>
    public static string DefinicionColumna(ColumnaPg c)
    {
        // GENERATED BY DEFAULT y no ALWAYS: así el id se puede seguir insertando a mano.
        var definicion = new StringBuilder();
        definicion.Append(PostgresCrudo.Id(c.Nombre)).Append(' ').Append(c.Tipo);
        // Identity wins over a default: an identity column never gets a DEFAULT clause, even if it
        // has one.
        if (c.Identidad)
            definicion.Append(" GENERATED BY DEFAULT AS IDENTITY");
        else if (c.Defecto is not null)
            definicion.Append(" DEFAULT ").Append(c.Defecto);
        if (c.NoNula)
            definicion.Append(" NOT NULL");
        return definicion.ToString();
    }

    /// <summary>
    /// Lazy: the table comment, if any, comes first, then one statement per commented column in
    /// column order. Columns without a comment produce nothing.
    /// </summary>
    public static IEnumerable<string> Comentarios(TablaPg t)
    {
        if (t.Comentario is not null)
            yield return $"COMMENT ON TABLE {PostgresCrudo.Id(t.Nombre)} IS {PostgresCrudo.Literal(t.Comentario)}";
        foreach (var c in t.Columnas.Where(c => c.Comentario is not null))
            yield return $"COMMENT ON COLUMN {PostgresCrudo.Id(t.Nombre)}.{PostgresCrudo.Id(c.Nombre)} IS {PostgresCrudo.Literal(c.Comentario)}";
    }

    /// <summary>
    /// Both table and object names are lowercased and the name trimmed, matching the lowercased
    /// names given to tables and columns in Armar.
    /// </summary>
    private static ObjetoPg Objeto(string categoria, string tabla, string nombre, string sql)
        => new(categoria, tabla.ToLowerInvariant(), nombre.Trim().ToLowerInvariant(), sql);

    /// <summary>Una columna del modelo en código expresada como PlaygroundMigracion.Columna, para
    /// reutilizar su traductor a Postgres.</summary>
    internal static PlaygroundMigracion.Columna ColumnaFirebird(ColumnaFisica c)
    {
        // Strips a trailing identity clause so the rest can be matched against domains and the
        // type pattern; Armar detects identity separately from the raw type.
        var tipo = Regex.Replace(c.TipoFirebird.Trim(),
            @"\s+GENERATED\s+BY\s+DEFAULT\s+AS\s+IDENTITY\s*$", "", RegexOptions.IgnoreCase);
        var dominio = EsquemaFirebird.Dominios
            .FirstOrDefault(d => string.Equals(d.Nombre, tipo, StringComparison.OrdinalIgnoreCase));
        // A domain is matched by its full name, ignoring case. When none matches, the default
        // element's Nombre is null and the type is kept as written.
        if (dominio.Nombre is not null) tipo = dominio.Definicion;   // un dominio se cambia por su tipo

        var equivalente = new PlaygroundMigracion.Columna
        {
            Nombre = c.Nombre,
            NoNula = c.NoNula,
            // La migración del playground espera el default con «DEFAULT» delante.
            Default = c.Defecto is null ? null : "DEFAULT " + c.Defecto,
        };
        // The pattern only knows uppercase letters, so the type is uppercased first; for example
        // "varchar(40) character set octets" gives tipo VARCHAR, p 40 and juego OCTETS.
        var juego = TipoRegex().Match(tipo.ToUpperInvariant());
        if (!juego.Success)
            throw new InvalidOperationException($"{c.Nombre}: no entiendo el tipo «{c.TipoFirebird}».");
        // Collapses inner whitespace so "BLOB  SUB_TYPE   1" reaches the switch as "BLOB SUB_TYPE
        // 1".
        var nombreTipo = Regex.Replace(juego.Groups["tipo"].Value, @"\s+", " ");
        // Only an explicit OCTETS character set sets 1; any other set, or none, sets 0.
        equivalente.Charset = juego.Groups["juego"].Value == "OCTETS" ? 1 : 0;

        switch (nombreTipo)
        {
            // Each type name only sets the codes and sizes that the playground's Columna fields
            // carry; the Postgres type itself comes later from TipoPostgres.
            case "VARCHAR": equivalente.Tipo = 37; equivalente.Largo = Tamaño("p"); break;
            case "CHAR": equivalente.Tipo = 14; equivalente.Largo = Tamaño("p"); break;
            case "NUMERIC":
            case "DECIMAL":
                // Firebird los guarda según la precisión: hasta 4 dígitos en SMALLINT, hasta 9
                // en INTEGER y el resto en BIGINT.
                var digitos = Tamaño("p");
                // Example: NUMERIC(12,2) has 12 digits, more than 9, so it takes the BIGINT code
                // 16 with Subtipo 1 and Escala -2. DECIMAL(4) takes the SMALLINT code 7 with
                // Escala 0.
                equivalente.Tipo = digitos <= 4 ? 7 : digitos <= 9 ? 8 : 16;
                equivalente.Subtipo = nombreTipo == "NUMERIC" ? 1 : 2;
                // The scale is stored negated; a missing scale means 0.
                equivalente.Escala = juego.Groups["s"].Success ? -Tamaño("s") : 0;
                break;
            case "SMALLINT": equivalente.Tipo = 7; break;
            case "INTEGER": equivalente.Tipo = 8; break;
            case "BIGINT": equivalente.Tipo = 16; break;
            case "FLOAT": equivalente.Tipo = 10; break;
            case "DOUBLE PRECISION": equivalente.Tipo = 27; break;
            case "DATE": equivalente.Tipo = 12; break;
            case "TIME": equivalente.Tipo = 13; break;
            case "TIMESTAMP": equivalente.Tipo = 35; break;
            case "BOOLEAN": equivalente.Tipo = 23; break;
            case "BLOB SUB_TYPE 1":
            case "BLOB SUB_TYPE TEXT": equivalente.Tipo = 261; equivalente.Subtipo = 1; break;
            case "BLOB":
            case "BLOB SUB_TYPE 0": equivalente.Tipo = 261; equivalente.Subtipo = 0; break;
            // Any name the pattern accepts but the switch lacks, such as a bare word, stops the
            // whole build with this exception.
            default: throw new InvalidOperationException($"{c.Nombre}: el tipo «{c.TipoFirebird}» no tiene traducción a Postgres.");
        }
        return equivalente;

        // Reads a size group with invariant culture. A missing size, as in plain VARCHAR, leaves
        // the group empty and makes int.Parse throw.
        int Tamaño(string grupo) => int.Parse(juego.Groups[grupo].Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The multiword names are tried before the single-word alternative, so DOUBLE PRECISION and
    /// BLOB SUB_TYPE with a number or word are captured whole. Size, scale and character set are
    /// each optional.
    /// </summary>
    [GeneratedRegex(@"^(?<tipo>DOUBLE\s+PRECISION|BLOB\s+SUB_TYPE\s+\w+|[A-Z]+)\s*(\(\s*(?<p>\d+)\s*(,\s*(?<s>\d+))?\s*\))?(\s+CHARACTER\s+SET\s+(?<juego>\w+))?\s*$")]
    private static partial Regex TipoRegex();

    /// <summary>
    /// Tipo is already Postgres text and Defecto an already translated default, both taken straight
    /// into DefinicionColumna.
    /// </summary>
    public sealed record ColumnaPg(
        string Nombre,
        string Tipo,
        string? Defecto,
        bool NoNula,
        bool Identidad,
        string? Comentario);

    public sealed record TablaPg(string Nombre, IReadOnlyList<ColumnaPg> Columnas, string? Comentario);

    /// <summary>
    /// Sql is nullable, and Tabla is empty for sequences.
    /// </summary>
    public sealed record ObjetoPg(string Categoria, string Tabla, string Nombre, string? Sql);

    /// <summary>
    /// Only Armar fills these lists. Objetos holds per-table keys and indexes first, then all
    /// foreign keys, then all checks, and that order is kept when they are run.
    /// </summary>
    public sealed class Modelo
    {
        public List<TablaPg> Tablas { get; } = [];
        public List<ObjetoPg> Objetos { get; } = [];
        public List<ObjetoPg> Secuencias { get; } = [];
        /// <summary>
        /// Omitidos describes objects left out on purpose (inactive, repeated or already covered
        /// indexes); Avisos describes defaults that could not be translated.
        /// </summary>
        public List<string> Omitidos { get; } = [];
        public List<string> Avisos { get; } = [];
    }
}
