/*
 * Turns physical table descriptions into Firebird DDL as a flat list of statements, each tagged
 * with a stage label. Tablas adds all domains and sequences first, then every CREATE TABLE, and
 * only after that the primary keys, unique keys, foreign keys, indexes, checks and comments, one
 * pass over the tables per stage. Because constraints come after every table exists, a foreign key
 * may reference a table listed later. The other public methods each build one statement and are
 * called by Tablas.
 */
using SabioDbContext.Esquema;
using System.Text;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Genera el SQL de la engine Firebird a partir de las tablas físicas,
/// como una secuencia de sentencias agrupadas por etapas.
/// </summary>
public static class DdlFirebird
{
    /// <summary>
    /// Etapa holds one of the fixed labels set in Tablas, such as "claves foráneas", with accents
    /// exactly as written.
    /// </summary>
    public sealed record Sentencia(string Etapa, string Sql);

    public static List<Sentencia> Tablas(IReadOnlyList<TablaFisica> tablas)
    {
        List<Sentencia> sql = [];

        foreach ((string, string) d in EsquemaFirebird.Dominios)
        {
            sql.Add(new("dominios", $"CREATE DOMAIN {d.Item1} AS {d.Item2}"));
        }

        foreach (string g in EsquemaFirebird.Generadores)
        {
            sql.Add(new("generadores", $"CREATE SEQUENCE {g}"));
        }

        foreach (TablaFisica t in tablas)
        {
            sql.Add(new("tablas", CrearTabla(t)));
        }

        // Tables whose NombreClavePrimaria is null get no primary key statement.
        foreach (TablaFisica t in tablas.Where(t => t.NombreClavePrimaria != null))
        {
            sql.Add(new(
                "claves primarias",
                $"ALTER TABLE {t.Nombre} ADD CONSTRAINT {t.NombreClavePrimaria} " +
                    $"PRIMARY KEY ({string.Join(", ", t.ClavePrimaria)})"));
        }

        foreach (TablaFisica t in tablas)
        {
            foreach (ClaveUnicaFisica u in t.ClavesUnicas)
            {
                sql.Add(new(
                    "claves únicas",
                    $"ALTER TABLE {t.Nombre} ADD CONSTRAINT {u.Nombre} " +
                        $"UNIQUE ({string.Join(", ", u.Columnas)})" +
                        (u.Indice != null ? " USING INDEX " + u.Indice : "")));
            }
        }

        foreach (TablaFisica t in tablas)
        {
            foreach (ClaveForaneaFisica f in t.ClavesForaneas)
            {
                sql.Add(new("claves foráneas", ClaveForanea(t.Nombre, f)));
            }
        }

        foreach (TablaFisica t in tablas)
        {
            foreach (IndiceFisico i in t.Indices)
            {
                sql.Add(new("índices", Indice(t.Nombre, i)));
                // An inactive index is first created and then deactivated by a second statement in
                // the same stage.
                if (i.Inactivo)
                {
                    sql.Add(new("índices", $"ALTER INDEX {i.Nombre} INACTIVE"));
                }
            }
        }

        foreach (TablaFisica t in tablas)
        {
            foreach (ChequeoFisico c in t.Chequeos)
            {
                sql.Add(new(
                    "chequeos",
                    $"ALTER TABLE {t.Nombre} ADD CONSTRAINT {c.Nombre} {c.Condicion}"));
            }
        }

        foreach (TablaFisica t in tablas)
        {
            if (t.Descripcion != null)
            {
                sql.Add(new(
                    "descripciones",
                    $"COMMENT ON TABLE {t.Nombre} IS {Texto(t.Descripcion)}"));
            }

            foreach (ColumnaFisica c in t.Columnas.Where(c => c.Descripcion != null))
            {
                sql.Add(new(
                    "descripciones",
                    $"COMMENT ON COLUMN {t.Nombre}.{c.Nombre} IS {Texto(c.Descripcion)}"));
            }
        }

        return sql;
    }

    /// <summary>
    /// Builds only the column list, one indented column per line joined by commas; keys and checks
    /// are added later by Tablas.
    /// </summary>
    public static string CrearTabla(TablaFisica t)
    {
        StringBuilder sql = new();
        sql.Append("CREATE TABLE ").Append(Nombre(t.Nombre)).Append(" (\n");
        sql.Append(string.Join(
            ",\n",
            t.Columnas.Select(c => "    " + Columna(c))));
        sql.Append("\n)");
        return sql.ToString();
    }

    public static string Columna(ColumnaFisica c)
    {
        StringBuilder sql = new();
        sql.Append(Nombre(c.Nombre)).Append(' ').Append(c.TipoFirebird);
        if (c.Defecto != null)
        {
            sql.Append(" DEFAULT ").Append(c.Defecto);
            // A default containing "--" may hold a SQL line comment, so a line break ends it
            // before " NOT NULL" or the comma that joins the next column.
            if (c.Defecto.Contains("--", StringComparison.Ordinal))
            {
                sql.Append('\n');
            }
        }

        if (c.NoNula)
        {
            sql.Append(" NOT NULL");
        }

        return sql.ToString();
    }

    public static string ClaveForanea(string tabla, ClaveForaneaFisica f)
    {
        StringBuilder sql = new();
        sql.Append(
            $"ALTER TABLE {tabla} ADD CONSTRAINT {f.Nombre} " +
            $"FOREIGN KEY ({string.Join(", ", f.Columnas)}) " +
            $"REFERENCES {f.TablaReferida} ({string.Join(", ", f.ColumnasReferidas)})");
        // RESTRICT, in any letter case, is left out of the clause; any other action is appended as
        // given.
        if (!string.Equals(f.AlActualizar, "RESTRICT", StringComparison.OrdinalIgnoreCase))
        {
            sql.Append(" ON UPDATE ").Append(f.AlActualizar);
        }

        if (!string.Equals(f.AlBorrar, "RESTRICT", StringComparison.OrdinalIgnoreCase))
        {
            sql.Append(" ON DELETE ").Append(f.AlBorrar);
        }

        if (f.Indice != null)
        {
            sql.Append(" USING INDEX ").Append(f.Indice);
        }

        return sql.ToString();
    }

    public static string Indice(string tabla, IndiceFisico i)
    {
        // For example, with Unico and Descendente set, index IX_A on table T and columns A and B,
        // the result is "CREATE UNIQUE DESCENDING INDEX IX_A ON T (A, B)".
        string cabecera =
            $"CREATE {(i.Unico ? "UNIQUE " : "")}" +
            $"{(i.Descendente ? "DESCENDING " : "")}INDEX {i.Nombre} ON {tabla}";
        // When Expresion is set, Columnas is ignored and the index is computed from the
        // expression.
        return i.Expresion != null
            ? cabecera + " COMPUTED BY " + i.Expresion
            : cabecera + " (" + string.Join(", ", i.Columnas) + ")";
    }

    // Firebird 3 reserves these words, which the model uses as names (table PLAN, its column RELEASE):
    // they go between double quotes, bare they are refused.
    private static string Nombre(string n) => n is "PLAN" or "RELEASE" ? $"\"{n}\"" : n;

    /// <summary>
    /// Quotes the text as a SQL string literal by doubling single quotes, so "it's" becomes
    /// 'it''s'.
    /// </summary>
    public static string Texto(string s)
    {
        return "'" + s.Replace("'", "''") + "'";
    }
}
