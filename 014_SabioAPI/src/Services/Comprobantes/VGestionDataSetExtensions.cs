using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Cálculos sobre los renglones de comprobante con consultas de la base de la empresa.
/// </summary>
public static class VGestionDataSetExtensions
{
    /// <summary>
    /// Monto del renglón en su divisa: corre la consulta dada con @monto (monto del renglón) y
    /// @divisa (código de la moneda) y devuelve su único valor, 0 si no da ninguno.
    /// </summary>
    public static async Task<decimal> CalcularMontoDivisaLineaSabioAsync(
        SabioDbContext.SabioDbContext contextoSabio, ComprobanteDetalleRenglonDTO renglon, string sql)
    {
        return await contextoSabio.Database
            .SqlQueryRaw<decimal>(sql, new NpgsqlParameter("monto", renglon.Monto), new NpgsqlParameter("divisa", renglon.Divisa))
            .FirstOrDefaultAsync();
    }
}
