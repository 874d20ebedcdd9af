using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;
using Npgsql;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Compuerta del paso a Postgres: las mismas consultas de Firebird corren en las dos bases (en
/// Postgres, traducidas como las traduce LecturaComoFirebird) y sus filas se comparan. Solo lee.
/// </summary>
public static class Compuerta
{
    /// <summary>Una consulta de Firebird con el nombre con que sale en el informe.</summary>
    public sealed record Caso(string Nombre, string Sql);

    /// <summary>Lo que dio un caso en cada motor; Detalle explica la diferencia o la falla.</summary>
    public sealed record Resultado(string Caso, bool Igual, int FilasFirebird, int FilasPostgres, string Detalle);

    /// <summary>Los casos de un archivo JSON: [{"nombre": ..., "sql": ...}].</summary>
    public static List<Caso> Leer(string ruta)
        => JsonSerializer.Deserialize<List<Caso>>(File.ReadAllText(ruta), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];

    /// <summary>El SQL guardado en la base: las consultas de las exportaciones (DETEXPORTACIONES.SQL), sin las que piden parámetros.</summary>
    public static async Task<List<Resultado>> SqlGuardadoAsync(string fb, string pg, int maximo, CancellationToken ct)
    {
        List<Caso> casos = [];
        await using (FbConnection conexion = new(fb))
        {
            await conexion.OpenAsync(ct);
            await using FbCommand cmd = new("SELECT NUMEXP, NUMERO, NOMBRE, SQL FROM DETEXPORTACIONES WHERE SQL IS NOT NULL ORDER BY NUMEXP, NUMERO", conexion);
            await using DbDataReader r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                string sql = Convert.ToString(r.GetValue(3), CultureInfo.InvariantCulture)!.Trim();
                if (sql.Length > 0 && !Regex.IsMatch(Regex.Replace(sql, "'(?:[^']|'')*'", ""), @"(?<![\w:]):\w|\?"))
                    casos.Add(new Caso($"Exportación {r.GetValue(0)}/{r.GetValue(1)} {Convert.ToString(r.GetValue(2))?.Trim()}", sql));
            }
        }
        return await CorrerAsync(fb, pg, casos, ct, maximo);
    }

    /// <summary>Corre cada caso en las dos bases y compara sus filas (sin importar el orden), hasta maximo filas.</summary>
    public static async Task<List<Resultado>> CorrerAsync(string fb, string pg, IEnumerable<Caso> casos, CancellationToken ct, int maximo = 100000)
    {
        List<Resultado> resultados = [];
        await using FbConnection conFb = new(fb);
        await using NpgsqlConnection conPg = new(pg);
        await conFb.OpenAsync(ct);
        await conPg.OpenAsync(ct);
        foreach (Caso caso in casos)
        {
            (List<string>? filasFb, string? fallaFb) = await FilasAsync(conFb, caso.Sql, maximo, ct);
            (List<string>? filasPg, string? fallaPg) = await FilasAsync(conPg, LecturaComoFirebird.Sql(caso.Sql, conPg), maximo, ct);
            if (fallaFb != null || fallaPg != null)
            {
                resultados.Add(new Resultado(caso.Nombre, false, filasFb?.Count ?? 0, filasPg?.Count ?? 0,
                    (fallaFb != null ? "Firebird: " + fallaFb + " " : "") + (fallaPg != null ? "Postgres: " + fallaPg : "")));
                continue;
            }
            filasFb!.Sort(StringComparer.Ordinal);
            filasPg!.Sort(StringComparer.Ordinal);
            int distinta = Enumerable.Range(0, Math.Min(filasFb.Count, filasPg.Count)).FirstOrDefault(i => filasFb[i] != filasPg[i], -1);
            bool igual = filasFb.Count == filasPg.Count && distinta < 0;
            string detalle = igual ? ""
                : distinta >= 0 ? $"Firebird: {filasFb[distinta]} | Postgres: {filasPg[distinta]}"
                : $"{filasFb.Count} filas en Firebird y {filasPg.Count} en Postgres";
            resultados.Add(new Resultado(caso.Nombre, igual, filasFb.Count, filasPg.Count, detalle));
        }
        return resultados;
    }

    // Cada fila como texto: los nombres y valores de Postgres pasan por LecturaComoFirebird y los textos van sin los blancos de CHAR.
    private static async Task<(List<string>?, string?)> FilasAsync(DbConnection conexion, string sql, int maximo, CancellationToken ct)
    {
        bool postgres = LecturaComoFirebird.EsPostgres(conexion);
        List<string> filas = [];
        try
        {
            await using DbTransaction tx = await conexion.BeginTransactionAsync(ct);
            await using DbCommand cmd = conexion.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            await using (DbDataReader r = await cmd.ExecuteReaderAsync(ct))
                while (filas.Count < maximo && await r.ReadAsync(ct))
                {
                    StringBuilder fila = new();
                    for (int i = 0; i < r.FieldCount; i++)
                        fila.Append(LecturaComoFirebird.Columna(r.GetName(i).Trim(), postgres, sql)).Append('=')
                            .Append(Texto(LecturaComoFirebird.Valor(r.IsDBNull(i) ? null : r.GetValue(i), postgres))).Append("; ");
                    filas.Add(fila.ToString());
                }
            await tx.RollbackAsync(ct);
            return (filas, null);
        }
        catch (DbException ex)
        {
            return (null, ex.Message);
        }
    }

    private static string Texto(object? valor) => valor switch
    {
        null => "NULL",
        string s => s.TrimEnd(),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] b => Convert.ToHexString(b),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => valor.ToString() ?? "",
    };

    /// <summary>El informe: una línea por caso, con lo distinto primero.</summary>
    public static string Informe(List<Resultado> resultados)
    {
        StringBuilder sb = new();
        sb.AppendLine($"Compuerta: {resultados.Count(r => r.Igual)} de {resultados.Count} casos con las mismas filas.");
        foreach (Resultado r in resultados.OrderBy(r => r.Igual))
            sb.AppendLine($"{(r.Igual ? "igual  " : "DISTINTO")} {r.Caso} ({r.FilasFirebird}/{r.FilasPostgres} filas){(r.Detalle.Length > 0 ? ": " + r.Detalle : "")}");
        return sb.ToString();
    }
}
