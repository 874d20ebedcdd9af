using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;
using NpgsqlTypes;
using SabioDbContext.Esquema;

namespace SabioAPI.Services.Playground.Fabrica;

/// <summary>
/// Migrador de Firebird a Postgres para un juego de datos desechable.
///
/// Lee el catálogo de Firebird (tablas, índices, claves foráneas, chequeos, generadores, triggers y
/// excepciones) con consultas de solo lectura, y genera las sentencias Postgres equivalentes.
/// </summary>
public sealed partial class PlaygroundMigracion : IProcesoLargo
{
    /// <summary>
    /// Columnas que forman parte de alguna clave (PK, UNIQUE, FK, en los dos extremos), como «Tabla.Columna»,
    /// tanto del catálogo leído como del modelo en código.
    /// </summary>
    private static HashSet<string> ColumnasClave(Catalogo cat)
    {
        HashSet<string> columnas = new(StringComparer.OrdinalIgnoreCase);
        // Both UNIQUE indexes and indexes backing any constraint count as key columns, including a
        // foreign key's own index.
        foreach (Indice ix in cat.Indices.Where(x => x.Unico || x.Constraint.Length > 0))
        {
            foreach (string c in ix.Columnas)
            {
                columnas.Add($"{ix.Tabla}.{c}");
            }
        }
        foreach (ClaveForanea fk in cat.ClavesForaneas)
        {
            foreach (string c in fk.Columnas)
            {
                columnas.Add($"{fk.Tabla}.{c}");
            }
            // The referenced side is added too, so both ends of each foreign key are covered.
            foreach (string c in fk.ColumnasReferidas)
            {
                columnas.Add($"{fk.Referida}.{c}");
            }
        }
        // Claves del modelo en código.
        foreach (TablaFisica tb in SabioDbContext.Esquema.ModeloEnCodigo.Tablas())
        {
            // Keys from the code model are merged with the catalog ones, and the case-insensitive
            // set absorbs duplicates.
            foreach (string c in tb.ClavePrimaria.Concat(tb.ClavesUnicas.SelectMany(u => u.Columnas)).Concat(tb.ClavesForaneas.SelectMany(f => f.Columnas)))
            {
                columnas.Add($"{tb.Nombre}.{c}");
            }
            // Destinos de sus claves foráneas.
            foreach (ClaveForaneaFisica f in tb.ClavesForaneas)
            {
                foreach (string c in f.ColumnasReferidas)
                {
                    columnas.Add($"{f.TablaReferida}.{c}");
                }
            }
        }
        return columnas;
    }

    /// <summary>
    /// Escribe el campo actual del reader en la línea del importador, con el tipo del campo destino:
    /// el driver devuelve decimal/double/etc. según el tipo Firebird, no el de Postgres.
    /// Devuelve si el texto traía caracteres NUL, que se quitan.
    /// </summary>
    private static bool Escribir(NpgsqlBinaryImporter w, FbDataReader r, int i, Clase clase, bool recortar)
    {
        switch (clase)
        {
            case Clase.Smallint:
                // Convert is used because the driver's CLR type follows the Firebird type, which
                // may be wider than the Postgres target.
                w.Write(Convert.ToInt16(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Smallint);
                break;
            case Clase.Integer:
                w.Write(Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Integer);
                break;
            case Clase.Bigint:
                w.Write(Convert.ToInt64(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Bigint);
                break;
            case Clase.Numeric:
                // Going through Decimal covers values that arrive as strings.
                w.Write(Decimal(r.GetValue(i)), NpgsqlDbType.Numeric);
                break;
            case Clase.Real:
                // El driver puede devolver float o double: Convert cubre los dos.
                w.Write(Convert.ToSingle(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Real);
                break;
            case Clase.Doble:
                w.Write(Convert.ToDouble(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Double);
                break;
            case Clase.Fecha:
                // Only the date part of the DateTime is kept.
                w.Write(DateOnly.FromDateTime(r.GetDateTime(i)), NpgsqlDbType.Date);
                break;
            case Clase.Hora:
                // El driver trae time como TimeSpan; si no, se toma la hora de un DateTime.
                w.Write(r.GetValue(i) is TimeSpan ts ? ts : r.GetDateTime(i).TimeOfDay, NpgsqlDbType.Time);
                break;
            case Clase.Momento:
                // timestamp sin zona: el DateTime se escribe sin Kind.
                w.Write(DateTime.SpecifyKind(r.GetDateTime(i), DateTimeKind.Unspecified), NpgsqlDbType.Timestamp);
                break;
            case Clase.Bytes:
                // Lo binario llega como byte[]; si llega como texto, se pasa a bytes en latin1.
                w.Write(r.GetValue(i) is byte[] crudo ? crudo : Encoding.Latin1.GetBytes(Convert.ToString(r.GetValue(i)) ?? ""), NpgsqlDbType.Bytea);
                break;
            case Clase.Booleano:
                w.Write(Convert.ToBoolean(r.GetValue(i), CultureInfo.InvariantCulture), NpgsqlDbType.Boolean);
                break;
            default:
                // Texto: los blancos de relleno de CHAR se recortan si se pide; los NUL se quitan.
                {
                    string dato = Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
                    if (recortar)
                    {
                        // Only the spaces of CHAR padding are trimmed; any other trailing
                        // whitespace stays.
                        dato = dato.TrimEnd(' ');
                    }
                    // Postgres text cannot hold NUL characters, so they are removed, and the
                    // caller is told that this happened.
                    bool tenia = dato.Contains('\0');
                    w.Write(tenia ? dato.Replace("\0", "") : dato, NpgsqlDbType.Text);
                    // Only text can report removed NULs; every other type returns false.
                    return tenia;
                }
        }
        return false;
    }

    /// <summary>El numeric/decimal de Firebird puede llegar como string: se parsea a la invariante.</summary>
    private static decimal Decimal(object valor)
    {
        return valor is decimal d ? d : decimal.Parse(Convert.ToString(valor, CultureInfo.InvariantCulture)!, NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lee el catálogo de Firebird con consultas de solo lectura sobre las tablas del sistema: columnas e
    /// índices de las tablas de usuario, claves foráneas, chequeos, generadores con su valor actual,
    /// triggers de usuario y excepciones.
    /// </summary>
    private static async Task<Catalogo> LeerCatalogoAsync(FirebirdCrudo fb, CancellationToken ct)
    {
        // {0} is the relation-name column of each query. Only persistent user tables are kept;
        // system relations, other relation types and views are left out.
        const string FiltroUsuario = "JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = {0} WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 " +
            "AND COALESCE(r.RDB$RELATION_TYPE, 0) = 0 AND r.RDB$VIEW_BLR IS NULL";

        Catalogo cat = new();
        Dictionary<string, Tabla> porTabla = new(StringComparer.Ordinal);

        // Columnas: tipo, subtipo, largo, escala, charset, nulidad, calculada, default.
        foreach (object?[] f in await fb.ValoresAsync(
            "SELECT TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME), f.RDB$FIELD_TYPE, COALESCE(f.RDB$FIELD_SUB_TYPE, 0), " +
            "COALESCE(f.RDB$CHARACTER_LENGTH, f.RDB$FIELD_LENGTH, 0), COALESCE(f.RDB$FIELD_SCALE, 0), COALESCE(f.RDB$CHARACTER_SET_ID, 0), " +
            "IIF(COALESCE(rf.RDB$NULL_FLAG, 0) = 1 OR COALESCE(f.RDB$NULL_FLAG, 0) = 1, 1, 0), IIF(f.RDB$COMPUTED_BLR IS NULL, 0, 1), " +
            "COALESCE(rf.RDB$DEFAULT_SOURCE, f.RDB$DEFAULT_SOURCE) " +
            "FROM RDB$RELATION_FIELDS rf JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE " +
            string.Format(CultureInfo.InvariantCulture, FiltroUsuario, "rf.RDB$RELATION_NAME") +
            " ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION", ct))
        {
            string tabla = Texto(f[0]);
            // Rows arrive ordered by table, and the dictionary keeps a single Tabla per name in
            // first-seen order.
            if (!porTabla.TryGetValue(tabla, out Tabla? dueño))
            {
                cat.Tablas.Add(dueño = porTabla[tabla] = new Tabla { Nombre = tabla });
            }
            dueño.Columnas.Add(new Columna
            {
                Nombre = Texto(f[1]), Tipo = Entero(f[2]), Subtipo = Entero(f[3]), Largo = Entero(f[4]),
                Escala = Entero(f[5]), Charset = Entero(f[6]), NoNula = Entero(f[7]) == 1, Calculada = Entero(f[8]) == 1,
                Default = f[9] == null ? null : Texto(f[9]),
            });
        }

        // Índices: una fila por segmento (orden por posición). Las PK y UNIQUE las respalda el propio índice.
        Dictionary<string, Indice> porIndice = new(StringComparer.Ordinal);
        foreach (object?[] f in await fb.ValoresAsync(
            "SELECT TRIM(i.RDB$RELATION_NAME), TRIM(i.RDB$INDEX_NAME), COALESCE(i.RDB$UNIQUE_FLAG, 0), COALESCE(i.RDB$INDEX_TYPE, 0), " +
            "COALESCE(i.RDB$INDEX_INACTIVE, 0), COALESCE(TRIM(rc.RDB$CONSTRAINT_TYPE), ''), COALESCE(TRIM(rc.RDB$CONSTRAINT_NAME), ''), " +
            "i.RDB$EXPRESSION_SOURCE, i.RDB$CONDITION_SOURCE, TRIM(s.RDB$FIELD_NAME) " +
            "FROM RDB$INDICES i LEFT JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = i.RDB$INDEX_NAME " +
            "LEFT JOIN RDB$RELATION_CONSTRAINTS rc ON rc.RDB$INDEX_NAME = i.RDB$INDEX_NAME " +
            string.Format(CultureInfo.InvariantCulture, FiltroUsuario, "i.RDB$RELATION_NAME") +
            " AND COALESCE(i.RDB$SYSTEM_FLAG, 0) = 0 ORDER BY i.RDB$INDEX_NAME, s.RDB$FIELD_POSITION", ct))
        {
            string nombre = Texto(f[1]);
            // There is one row per segment, ordered by index name and then position, so the first
            // row creates the index and later rows only add columns.
            if (!porIndice.TryGetValue(nombre, out Indice? indice))
            {
                cat.Indices.Add(indice = porIndice[nombre] = new Indice
                {
                    Tabla = Texto(f[0]), Nombre = nombre, Unico = Entero(f[2]) == 1, Descendente = Entero(f[3]) == 1, Inactivo = Entero(f[4]) == 1,
                    Constraint = Texto(f[5]), NombreConstraint = Texto(f[6]), Expresion = f[7] == null ? null : Texto(f[7]), Condicion = f[8] == null ? null : Texto(f[8]),
                });
            }
            // Because of the LEFT JOIN, an expression index with no segments comes back with a
            // null column name. Nothing is added for it.
            if (f[9] != null)
            {
                indice.Columnas.Add(Texto(f[9]));
            }
        }

        // Claves foráneas (PK/UNIQUE se representan por su índice): columnas de cada extremo.
        foreach (object?[] f in await fb.ValoresAsync(
            "SELECT TRIM(rc.RDB$CONSTRAINT_NAME), TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$INDEX_NAME), " +
            "TRIM(ref.RDB$UPDATE_RULE), TRIM(ref.RDB$DELETE_RULE), " +
            "TRIM(uq.RDB$RELATION_NAME), TRIM(uq.RDB$INDEX_NAME) " +
            "FROM RDB$RELATION_CONSTRAINTS rc JOIN RDB$REF_CONSTRAINTS ref ON ref.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME " +
            "JOIN RDB$RELATION_CONSTRAINTS uq ON uq.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ " +
            "WHERE rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY' ORDER BY rc.RDB$CONSTRAINT_NAME", ct))
        {
            // The foreign key's columns are taken from the segments of its backing indexes on both
            // sides. If either index was not read, for instance because it belongs to a view or a
            // system table, the key is skipped.
            Indice? lado = porIndice.GetValueOrDefault(Texto(f[2]));
            Indice? destino = porIndice.GetValueOrDefault(Texto(f[6]));
            if (lado != null && destino != null)
            {
                cat.ClavesForaneas.Add(new ClaveForanea
                {
                    Nombre = Texto(f[0]), Tabla = Texto(f[1]), Columnas = lado.Columnas,
                    Referida = Texto(f[5]), ColumnasReferidas = destino.Columnas, AlModificar = Regla(f[3]), AlBorrar = Regla(f[4]),
                });
            }
        }

        // Chequeos: tabla, nombre y fuente del trigger que los respalda.
        foreach (object?[] f in await fb.ValoresAsync(
            "SELECT DISTINCT TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$CONSTRAINT_NAME), CAST(t.RDB$TRIGGER_SOURCE AS VARCHAR(8000)) " +
            "FROM RDB$RELATION_CONSTRAINTS rc JOIN RDB$CHECK_CONSTRAINTS cc ON cc.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME " +
            "JOIN RDB$TRIGGERS t ON t.RDB$TRIGGER_NAME = cc.RDB$TRIGGER_NAME " +
            "WHERE rc.RDB$CONSTRAINT_TYPE = 'CHECK'", ct))
        {
            // Un CHECK puede salir en varias filas (uno por trigger que lo respalda): se toma una sola vez.
            if (!cat.Chequeos.Any(x => x.Nombre == Texto(f[1])))
            {
                cat.Chequeos.Add(new Chequeo { Tabla = Texto(f[0]), Nombre = Texto(f[1]), Fuente = Texto(f[2]) });
            }
        }

        // Secuencias (generadores de usuario) y su valor actual, leído en tandas de 100 por consulta.
        List<object?[]> generadores = await fb.ValoresAsync("SELECT TRIM(RDB$GENERATOR_NAME), COALESCE(RDB$GENERATOR_INCREMENT, 1) FROM RDB$GENERATORS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", ct);
        // An increment of 0 is replaced by 1 because Postgres rejects INCREMENT BY 0.
        List<Generador> lista = generadores.Select(f => new Generador { Nombre = Texto(f[0]), Incremento = Largo(f[1]) == 0 ? 1 : Largo(f[1]) }).ToList();
        foreach (Generador[] tanda in lista.Chunk(100))
        {
            object?[] valores = (await fb.ValoresAsync("SELECT " +
                string.Join(", ", tanda.Select(g => $"GEN_ID({FirebirdCrudo.Id(g.Nombre)}, 0)")) + " FROM RDB$DATABASE", ct)).Single();
            for (int i = 0; i < tanda.Length; i++)
            {
                // Value i of the row belongs to tanda[i], because the SELECT list was built in
                // that same order.
                tanda[i].Valor = Largo(valores[i]);
            }
        }
        cat.Generadores = lista;

        // Triggers de usuario y excepciones.
        foreach (object?[] f in await fb.ValoresAsync("SELECT TRIM(RDB$TRIGGER_NAME), TRIM(RDB$RELATION_NAME), COALESCE(RDB$TRIGGER_INACTIVE, 0), RDB$TRIGGER_SOURCE, RDB$TRIGGER_TYPE, COALESCE(RDB$TRIGGER_SEQUENCE, 0) FROM RDB$TRIGGERS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", ct))
        {
            cat.Disparadores.Add(new Disparador { Nombre = Texto(f[0]), Tabla = f[1] == null ? null : Texto(f[1]), Inactivo = Entero(f[2]) == 1,
                SinCuerpo = SinCuerpo(f[3] == null ? "" : Texto(f[3])), Tipo = (int)Largo(f[4]), Posicion = Entero(f[5]) });
        }
        foreach (object?[] f in await fb.ValoresAsync("SELECT TRIM(RDB$EXCEPTION_NAME), RDB$MESSAGE FROM RDB$EXCEPTIONS", ct))
        {
            // If an exception has no message, its name is used as the text.
            cat.Excepciones[Texto(f[0])] = f[1] == null ? Texto(f[0]) : Texto(f[1]);
        }
        return cat;
    }

    /// <summary>
    /// Trigger sin sentencias de verdad: su fuente, sin comentarios /*…*/ ni -- y sin blancos, es solo
    /// «AS BEGIN END».
    /// </summary>
    private static bool SinCuerpo(string fuente)
    {
        string desnudo = Regex.Replace(Regex.Replace(fuente, @"/\*.*?\*/", " ", RegexOptions.Singleline), @"--[^\n]*", " ");
        return Regex.Replace(desnudo, @"\s+", "").Equals("ASBEGINEND", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Regla referencial: texto recortado de CHAR, en mayúsculas; vacía, RESTRICT.</summary>
    private static string Regla(object? valor)
    {
        string texto = Texto(valor);
        return texto.Length > 0 ? texto.ToUpperInvariant() : "RESTRICT";
    }

    /// <summary>Lectura tolerante de una columna: blancos de CHAR fuera; un nulo da texto vacío.</summary>
    private static string Texto(object? valor) => (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "").Trim();

    /// <summary>
    /// A null gives 0, which callers read as "flag not set".
    /// </summary>
    private static int Entero(object? valor) => valor == null ? 0 : Convert.ToInt32(valor, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parsing through text accepts values that arrive as integers, decimals or strings alike. A
    /// null gives 0.
    /// </summary>
    private static long Largo(object? valor) => valor == null ? 0 : long.Parse(Texto(valor), CultureInfo.InvariantCulture);

    /// <summary>
    /// Tipo Postgres de una columna según su tipo Firebird (RDB$FIELD_TYPE): los enteros con escala
    /// negativa o subtipo numeric/decimal pasan a numeric(p,s); CHAR/VARCHAR con charset OCTETS, a bytea;
    /// el resto a su equivalente natural.
    /// </summary>
    internal static string TipoPostgres(Columna c)
    {
        // 14 CHAR, 37 VARCHAR.
        if (c.Charset == 1 && (c.Tipo is 14 or 37))
        {
            // Charset 1 (OCTETS) holds raw bytes, so it maps to bytea rather than text.
            return "bytea";
        }
        // 7 SMALLINT, 8 INTEGER, 16 BIGINT, 26 INT128.
        if (c.Tipo is 7 or 8 or 16 or 26 && (c.Escala < 0 || c.Subtipo is 1 or 2))
        {
            // The precision is the maximum number of decimal digits of the underlying integer
            // type.
            int digitos = c.Tipo switch { 7 => 5, 8 => 10, 16 => 19, _ => 39 };
            return $"numeric({digitos},{-c.Escala})";
        }
        return c.Tipo switch
        {
            7 => "smallint",
            8 => "integer",
            16 => "bigint",
            26 => "numeric(39,0)",
            10 => "real",
            27 => "double precision",
            12 => "date",
            13 => "time",
            28 => "time with time zone",
            35 => "timestamp",
            29 => "timestamp with time zone",
            14 => $"char({Math.Max(c.Largo, 1)})",
            37 => $"varchar({Math.Max(c.Largo, 1)})",
            261 => c.Subtipo == 1 ? "text" : "bytea",
            23 => "boolean",
            // DECFLOAT(16) y DECFLOAT(34).
            24 or 25 => "numeric",
            _ => "text",
        };
    }

    /// <summary>
    /// Expresión DEFAULT de la columna pasada a Postgres: NULL, fechas y horas actuales, usuario,
    /// booleanos, números y literales de texto. Lo demás no se traduce (<paramref name="traducido"/> a false).
    /// </summary>
    internal static string? DefaultPostgres(Columna c, out bool traducido)
    {
        traducido = true;
        if (string.IsNullOrWhiteSpace(c.Default))
        {
            return null;
        }
        string expresion = Regex.Replace(c.Default.Trim(), @"^DEFAULT\s+", "", RegexOptions.IgnoreCase).Trim();
        // Un único valor, con un comentario opcional detrás.
        Match m = Regex.Match(expresion, @"^('(?:[^']|'')*'|[^\s']+)\s*(?<comentario>(--|/\*).*)?$", RegexOptions.Singleline);
        if (!m.Success)
        {
            traducido = false;
            return null;
        }
        string valor = m.Groups[1].Value;
        string tipo = TipoPostgres(c);
        switch (valor.ToUpperInvariant())
        {
            case "NULL":
                return null;
            // 'TODAY' and 'NOW' arrive quoted, so they are compared against the uppercased value
            // with their quotes included.
            case "CURRENT_DATE" or "'TODAY'":
                return "current_date";
            case "CURRENT_TIME":
                return "localtime(0)";
            case "CURRENT_TIMESTAMP" or "'NOW'":
                // Según el tipo de la columna.
                return tipo switch { "date" => "current_date", "time" => "localtime(0)", _ => "localtimestamp(3)" };
            case "USER" or "CURRENT_USER":
                return "current_user";
            case "TRUE" or "FALSE":
                return valor.ToLowerInvariant();
            default:
                // Plain numbers and quoted literals are copied as they are, because both dialects
                // write them the same way.
                if (Regex.IsMatch(valor, @"^[-+]?\d+(\.\d+)?$") || Regex.IsMatch(valor, @"^'([^']|'')*'$"))
                {
                    return valor;
                }
                traducido = false;
                return null;
        }
    }

    /// <summary>
    /// CREATE TABLE de todas las tablas según el catálogo. Las calculadas se saltan (ya no son columnas);
    /// cada omisión queda anotada. Las constraints se añaden aparte.
    /// </summary>
    private static string CrearTablas(Catalogo cat, List<string> avisos)
    {
        StringBuilder sb = new();
        foreach (Tabla tabla in cat.Tablas)
        {
            List<string> defs = new();
            // Computed columns are left out of the table and only noted in the warnings.
            foreach (Columna c in tabla.Columnas.Where(c => !c.Calculada))
            {
                string? def = DefaultPostgres(c, out bool traducido);
                if (!traducido)
                {
                    avisos.Add($"{tabla.Nombre}.{c.Nombre}: el default «{c.Default}» no se pudo pasar a Postgres.");
                }
                // A default that cannot be translated is dropped, leaving the column with no
                // DEFAULT.
                defs.Add(PostgresCrudo.Id(c.Nombre) + " " + TipoPostgres(c) + (def == null ? "" : " DEFAULT " + def));
            }
            foreach (Columna c in tabla.Columnas.Where(c => c.Calculada))
            {
                avisos.Add(tabla.Nombre + "." + c.Nombre + ": es calculada (COMPUTED BY) y no se pasa.");
            }
            sb.Append("CREATE TABLE ").Append(PostgresCrudo.Id(tabla.Nombre)).Append(" (").Append(string.Join(", ", defs)).AppendLine(");");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sentencia de un índice: la PK como constraint; un índice de expresión (<c>COMPUTED BY (e)</c>) con la
    /// expresión entre paréntesis; las columnas con NULLS FIRST, o DESC NULLS LAST si es descendente. Los
    /// únicos de varias columnas van NULLS NOT DISTINCT y, si no son destino de una clave foránea ni tienen
    /// condición propia, parciales sobre las filas con alguna columna no nula. Sin columnas ni expresión, null.
    /// </summary>
    internal static string? SentenciaIndice(Indice ix, bool referida)
    {
        string tabla = PostgresCrudo.Id(ix.Tabla);
        string idx = PostgresCrudo.Id(ix.Nombre);
        // The primary key is created as a constraint; UNIQUE constraints are created as unique
        // indexes, like other indexes.
        if (ix.Constraint == "PRIMARY KEY")
        {
            return $"ALTER TABLE {tabla} ADD CONSTRAINT {PostgresCrudo.Id(ix.NombreConstraint)} PRIMARY KEY ({Lista(ix.Columnas)})";
        }
        // The same null ordering is applied to every column or expression of the index.
        string orden = ix.Descendente ? " DESC NULLS LAST" : " NULLS FIRST";
        string objetivo;
        string cond;
        if (ix.Expresion != null)
        {
            string expr = Regex.Replace(ix.Expresion.Trim(), @"^COMPUTED\s+BY\s*", "", RegexOptions.IgnoreCase);
            // Postgres requires an index expression to be in parentheses, so one pair is added if
            // it is missing.
            objetivo = (expr.StartsWith('(') ? expr : $"({expr})") + orden;
        }
        else if (ix.Columnas.Count > 0)
        {
            objetivo = string.Join(", ", ix.Columnas.Select(c => PostgresCrudo.Id(c) + orden));
        }
        else
        {
            return null;
        }
        // A leading WHERE is written in canonical case, and a condition is appended only if one
        // exists.
        cond = ix.Condicion == null ? "" : " " + Regex.Replace(ix.Condicion.Trim(), @"^WHERE\s+", "WHERE ", RegexOptions.IgnoreCase);
        if (!ix.Unico)
        {
            return $"CREATE INDEX {idx} ON {tabla} ({objetivo}){cond}";
        }
        // Single-column and expression unique indexes keep the default null behaviour.
        if (ix.Columnas.Count > 1 && ix.Expresion == null)
        {
            // With NULLS NOT DISTINCT, two rows whose key columns are all null would collide. The
            // partial WHERE leaves those all-null rows out of the index. It is dropped when the
            // index is the target of a foreign key, because Postgres only accepts a non-partial
            // unique index as a referenced key. It is also dropped when the index has its own
            // condition, which is used instead.
            string parcial = referida || cond.Length > 0 ? "" : " WHERE " + string.Join(" OR ", ix.Columnas.Select(c => PostgresCrudo.Id(c) + " IS NOT NULL"));
            // An index's own condition replaces the generated partial one, so there is only ever
            // one WHERE clause.
            return $"CREATE UNIQUE INDEX {idx} ON {tabla} ({objetivo}) NULLS NOT DISTINCT{(cond.Length > 0 ? cond : parcial)}";
        }
        return $"CREATE UNIQUE INDEX {idx} ON {tabla} ({objetivo}){cond}";
    }

    /// <summary>Sentencia de una clave foránea, con sus reglas ON UPDATE y ON DELETE.</summary>
    internal static string SentenciaClaveForanea(ClaveForanea fk) => $"ALTER TABLE {PostgresCrudo.Id(fk.Tabla)} ADD CONSTRAINT {PostgresCrudo.Id(fk.Nombre)} " +
        $"FOREIGN KEY ({Lista(fk.Columnas)}) REFERENCES {PostgresCrudo.Id(fk.Referida)} ({Lista(fk.ColumnasReferidas)}) ON UPDATE {fk.AlModificar} ON DELETE {fk.AlBorrar}";

    /// <summary>
    /// Sentencia de una secuencia para un generador: su incremento y su valor actual en Firebird;
    /// <c>is_called=true</c> para que el siguiente nextval dé el valor que sigue al actual.
    /// </summary>
    internal static string SentenciaSecuencia(Generador g)
    {
        string nombre = PostgresCrudo.Id(g.Nombre);
        // START WITH plus setval(..., true) marks the current value as already used, so the next
        // nextval returns Valor + Incremento. For example, Valor 41 and Incremento 1 give 42.
        // MINVALUE is long.MinValue so that a negative current value is still accepted as START
        // WITH.
        return FormattableString.Invariant($"CREATE SEQUENCE {nombre} AS bigint INCREMENT BY {g.Incremento} MINVALUE {long.MinValue} MAXVALUE {long.MaxValue} START WITH {g.Valor}; ") + FormattableString.Invariant(
            $"SELECT setval({PostgresCrudo.Literal(nombre)}, {g.Valor}, true)");
    }
}
