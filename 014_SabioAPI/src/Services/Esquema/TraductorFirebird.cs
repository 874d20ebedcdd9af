using UtilData.SQL;

namespace SabioAPI.Services.Esquema;

/// <summary>
/// Traduce a Postgres el SQL escrito para Firebird.
/// </summary>
public static class TraductorFirebird
{
    /// <summary>
    /// SQL directo de Firebird, tal como lo traduce el motor Postgres de UtilData
    /// (FIRST/SKIP a LIMIT/OFFSET, backticks a comillas dobles).
    /// </summary>
    public static string ParaPostgres(string sql) => SQLPostgreSQL.ConvertFirebirdToPostgreSql(sql);
}
