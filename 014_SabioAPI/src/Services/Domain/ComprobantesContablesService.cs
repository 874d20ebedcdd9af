using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Domain;

public partial class ComprobantesContablesService
{
    /// <summary>
    /// Con qué se puede cobrar de contado una venta de <paramref name="comprobante"/>: el motor asienta los cupones
    /// de tarjeta y las transferencias de una venta solo si el autoasiento del comprobante tiene la imputación de
    /// cada uno (<see cref="FuncionesComunes.EImputaciones.iTarjetas"/>, <see cref="FuncionesComunes.EImputaciones.TRANSFERENCIAS"/>),
    /// y solo si el comprobante admite contado (forma de pago Contado o Todas).
    /// </summary>
    public static async Task<VenComMediosContadoDTO> ObtenerMediosContadoVentaAsync(SabioDbContext.SabioDbContext db, string comprobante, ComprobanteConfigDTO config)
    {
        if (config.Forpag is not (1 or 3)) return new VenComMediosContadoDTO();
        string codigo = comprobante.Trim();
        List<short> imputaciones = await db.Autoasiento.AsNoTracking()
            .Where(a => a.Compro.Trim() == codigo)
            .Select(a => a.Codimp).Distinct().ToListAsync();
        return new VenComMediosContadoDTO
        {
            AdmiteTarjetas = imputaciones.Contains((short)FuncionesComunes.EImputaciones.iTarjetas),
            AdmiteTransferencias = imputaciones.Contains((short)FuncionesComunes.EImputaciones.TRANSFERENCIAS),
        };
    }
}
