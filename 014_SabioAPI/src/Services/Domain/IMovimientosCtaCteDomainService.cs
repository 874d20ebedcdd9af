/*
 * Declares async operations that each receive the SabioDbContext from the caller, so results come
 * from whichever database the caller passes; every method accepts an optional CancellationToken.
 */
using QuataTia.DTOs.Cuentas;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public interface IMovimientosCtaCteDomainService
    {
        Task<MovimientosCtaCteResponseDTO> ConsultarAsync(SabioDbContext.SabioDbContext db, MovimientosCtaCteFiltrosDTO filtros, bool conNetos, CancellationToken cancellationToken = default);
        /// <summary>
        /// Omitting dias passes 2, and the outcome is a single decimal.
        /// </summary>
        Task<decimal> ObtenerChequesPendientesAsync(SabioDbContext.SabioDbContext db, int ctaCte, bool terceros, int dias = 2, CancellationToken cancellationToken = default);
        Task<string> ResolverComprobanteCobPagAsync(SabioDbContext.SabioDbContext db, int ctaCte, int tipoComprobante, bool presup, short tipoCuenta = 0, CancellationToken cancellationToken = default);
    }
}
