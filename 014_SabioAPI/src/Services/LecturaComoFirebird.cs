using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;
using SabioAPI.Services.Esquema;

namespace SabioAPI.Services;

/// <summary>
/// Ajuste de los resultados de un lector directo a lo que esperan los lectores escritos para
/// Firebird, cuando la base es Postgres. En Postgres los decimales vienen con ceros finales en la
/// escala, las fechas y horas vienen como DateOnly/TimeOnly y los alias sin comillas vienen en
/// minúsculas. En Firebird no hace nada.
/// </summary>
public static class LecturaComoFirebird
{
    /// <summary>Indica si la conexión es a Postgres; en Firebird este ajuste no hace nada.</summary>
    public static bool EsPostgres(DbConnection conexion) => conexion is NpgsqlConnection;

    /// <summary>
    /// Traduce el SQL directo de Firebird a Postgres si la conexión es a Postgres; si no, lo
    /// devuelve tal cual.
    /// </summary>
    public static string Sql(string sql, DbConnection conexion)
        => EsPostgres(conexion) ? TraductorFirebird.ParaPostgres(sql) : sql;

    /// <summary>
    /// Quita los ceros finales de la escala del decimal.
    /// </summary>
    public static decimal Decimal(decimal valor) => valor / 1.0000000000000000000000000000m;

    /// <summary>
    /// Nombre de la columna como lo devolvía Firebird: en Postgres, un alias en minúsculas pasa a
    /// mayúsculas. Si el SQL trae el alias entre comillas dobles, se respeta tal cual. En
    /// Firebird, el nombre no cambia.
    /// </summary>
    public static string Columna(string nombre, bool postgres) => Columna(nombre, postgres, null);

    /// <summary>
    /// Igual que <see cref="Columna(string, bool)"/>, pero no toca una columna que el SQL
    /// declaró entre comillas dobles.
    /// </summary>
    public static string Columna(string nombre, bool postgres, string? sql)
        => postgres && nombre == nombre.ToLowerInvariant() && sql?.Contains($"\"{nombre}\"", StringComparison.Ordinal) != true
            ? nombre.ToUpperInvariant()
            : nombre;

    /// <summary>Convierte un valor que viene de un lector directo a lo que espera el lector.</summary>
    public static object? Valor(object? valor, bool postgres) => postgres
        ? valor switch
        {
            decimal d => Decimal(d),
            DateOnly fecha => fecha.ToDateTime(TimeOnly.MinValue),
            TimeOnly hora => hora.ToTimeSpan(),
            _ => valor
        }
        : valor;

    /// <summary>
    /// Acomoda un parámetro de Npgsql para que se mande igual que en Firebird. Los enteros y
    /// decimales se mandan como texto sin tipo y la base los acomoda contra el tipo propio de
    /// cada columna; así, lo que en Firebird concordaba, en Postgres también. En Firebird no hace
    /// nada.
    /// </summary>
    public static void TipoComoFirebird(System.Data.Common.DbParameter parametro)
    {
        if (parametro is not NpgsqlParameter p)
        {
            return;
        }

        // Numbers are sent as invariant text, so the decimal point is always '.', never the
        // server's culture.
        if (p.Value is long or int or short or decimal or double or float)
        {
            p.Value = Convert.ToString(p.Value, CultureInfo.InvariantCulture);
        }

        // Any string parameter, not only converted numbers, is sent untyped, so Postgres infers
        // its type from context.
        if (p.Value is string)
        {
            p.NpgsqlDbType = NpgsqlDbType.Unknown;
        }
    }

    /// <summary>
    /// Tipo con que se expone un campo leído de la base actual: en Postgres, DateOnly pasa a
    /// DateTime y TimeOnly a TimeSpan, como en Firebird. En Firebird, el tipo no cambia.
    /// </summary>
    public static Type Tipo(Type tipo, bool postgres) => postgres
        ? tipo == typeof(DateOnly) ? typeof(DateTime)
        : tipo == typeof(TimeOnly) ? typeof(TimeSpan)
        : tipo
        : tipo;

    /// <summary>
    /// Ajusta una tabla recién leída: en Postgres, los alias vuelven a las mayúsculas que manejaba
    /// Firebird, las columnas de fecha y hora se reemplazan por columnas DateTime/TimeSpan con el
    /// valor convertido, y los decimales se normalizan sin que cuenten como cambios.
    /// </summary>
    public static void Ajustar(DataTable tabla, bool postgres) => Ajustar(tabla, postgres, null);

    /// <summary>
    /// Igual que <see cref="Ajustar(DataTable, bool)"/>, pero no toca los nombres de las columnas
    /// que el SQL declaró entre comillas dobles.
    /// </summary>
    public static void Ajustar(DataTable tabla, bool postgres, string? sql)
    {
        if (!postgres)
        {
            return;
        }

        // Nombres de columnas: se acomodan antes que nada, así las columnas reemplazadas nacen
        // con el nombre final.
        foreach (DataColumn columna in tabla.Columns)
        {
            columna.ColumnName = Columna(columna.ColumnName, true, sql);
        }

        // Fechas y horas: se reemplazan por una columna del tipo que espera el lector, en la
        // misma posición.
        foreach (var columna in tabla.Columns.Cast<DataColumn>().Where(
            c => c.DataType == typeof(DateOnly) || c.DataType == typeof(TimeOnly)).ToList())
        {
            var nombre = columna.ColumnName;
            var orden = columna.Ordinal;
            // The temporary name gets a suffix so it does not clash with the existing column; the
            // value is renamed to the real name after the original is removed.
            var remplazo = tabla.Columns.Add(nombre + "\x1", Tipo(columna.DataType, true));
            foreach (DataRow fila in tabla.Rows)
            {
                // DBNull is copied as DBNull, because Valor would pass it through unconverted into
                // a DateTime column.
                fila[remplazo] = fila[columna] is System.DBNull ? System.DBNull.Value : Valor(fila[columna], true);
            }

            tabla.Columns.Remove(columna);
            remplazo.ColumnName = nombre;
            // The original position is restored, so readers that use ordinals still find the
            // column in the same place.
            remplazo.SetOrdinal(orden);
        }

        // Decimales: se habilita la escritura, se normaliza cada valor y se aceptan los cambios
        // para que no cuenten como modificaciones.
        var decimales = tabla.Columns.Cast<DataColumn>().Where(c => c.DataType == typeof(decimal)).ToList();
        if (decimales.Count == 0)
        {
            return;
        }

        foreach (var columna in decimales)
        {
            // Read-only columns would throw on assignment below.
            columna.ReadOnly = false;
        }

        foreach (DataRow fila in tabla.Rows)
        {
            foreach (var columna in decimales)
            {
                if (fila[columna] is decimal valor)
                {
                    fila[columna] = Decimal(valor);
                }
            }
        }

        // This also accepts any pending changes the table had before, not only the decimal
        // rewrites.
        tabla.AcceptChanges();
    }
}
