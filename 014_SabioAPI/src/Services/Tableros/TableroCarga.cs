using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Tableros;
using SabioAPI.Services.Cubos;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// Lee los datos de una página de tablero: su SELECT propio o el del Cubo que nombra, sobre los
/// meses que pide la consulta. La huella cambia cuando cambia lo que se lee.
/// </summary>
public sealed class TableroCarga(ISabioDbContextFactory dbFactory, ISistemaConfigService sistemaConfig)
{
    public sealed record Origen(TableroConsultaDTO Consulta, string Sql, string Huella);

    /// <summary>El origen de la página con su huella; sin consulta, null y el motivo, que hace de
    /// huella del error.</summary>
    public async Task<(Origen? Origen, string Huella)> ResolverAsync(string alias, TableroDefinicionDTO tablero, TableroPaginaDTO pagina)
    {
        TableroConsultaDTO c = pagina.Consulta;
        string? sql = c.Sql?.Trim();
        if (string.IsNullOrEmpty(sql) && !string.IsNullOrWhiteSpace(c.Cubo))
        {
            // The cube's SELECT is the Memo1 of its CUBO- parameter, as CubosService reads it.
            var parametros = await sistemaConfig.GetParametrosAsync(alias);
            sql = parametros.Values.FirstOrDefault(p => string.Equals(p.Codigo?.Trim(), c.Cubo.Trim(), StringComparison.OrdinalIgnoreCase))?.Memo1?.Trim();
            if (string.IsNullOrEmpty(sql))
                return (null, $"El cubo {c.Cubo.Trim()} no existe o no tiene la consulta SQL configurada.");
        }
        if (string.IsNullOrEmpty(sql))
            return (null, $"La página «{pagina.Nombre}» de {tablero.Codigo} no tiene consulta.");
        string huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sql + "|" + c.MesesAtras)), 0, 8);
        return (new Origen(c, sql, huella), huella);
    }

    /// <summary>Los datos de la consulta, desde MesesAtras meses antes de hoy hasta hoy.</summary>
    public async Task<CuboDatos> CargarAsync(string alias, Origen origen, DateTime ahora, CancellationToken ct, int maxFilas)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        return await CuboDatos.CargarAsync(db.Database.GetDbConnection(), origen.Sql,
            ahora.Date.AddMonths(-origen.Consulta.MesesAtras), ahora.Date, maxFilas, null, ct);
    }

    /// <summary>El motivo de una lectura fallida, tal como se guarda con la página.</summary>
    public static string Mensaje(Exception error)
    {
        string texto = error.GetBaseException().Message.Trim();
        return texto.Length > 500 ? texto[..500] : texto;
    }
}
