/*
 * Declares current-account movement operations: querying with filters, building config from
 * account, due days and sign options, resolving a comprobante by type, checking whether one may
 * show detail, and printing to a report file in a given format.
 */
using QuataTia;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Reportes;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="MovimientosCtaCteService"/>.
/// </summary>
public interface IMovimientosCtaCteService
{
    Task<MovimientosCtaCteResponseDTO> ConsultarAsync(MovimientosCtaCteFiltrosDTO filtros);
    Task<MovimientosCtaCteConfigDTO> ObtenerConfigAsync(int nroCta, int diasVence, bool conNetos, bool inviertoSigno, string subTit);
    Task<MovimientosCtaCteComprobanteDTO> ResolverComprobanteAsync(int nroCta, int tipo, bool presup, short tipoCuenta = 0);
    Task<bool> PuedeVerDetalleAsync(string compro);
    Task<ReporteArchivoDTO> ImprimirAsync(MovimientosCtaCteFiltrosDTO filtros, string formato);
}
