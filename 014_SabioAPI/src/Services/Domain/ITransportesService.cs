/*
 * Declares transport reads and writes keyed by int cuenta, with vehicle and driver reads keyed by
 * short numero; the detail, vehicle and driver reads return nullable results, so callers must
 * handle null.
 */
using QuataTia.DTOs.Transportes;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para transportes y entidades relacionadas:
    /// vehículos, choferes y <see cref="DatosAdicionalesEntidad"/>.
    /// </summary>
    public interface ITransportesService
    {
        // ============================================================
        // CONSULTAS
        // ============================================================

        Task<TransportesListaResponse> ListarAsync();
        Task<TransporteDetalleResponse?> ObtenerDetalleAsync(int cuenta);

        Task<TransporteVehiculoResponse?> ObtenerVehiculoAsync(short numero);
        Task<TransporteChoferResponse?> ObtenerChoferAsync(short numero);

        // ============================================================
        // ABM TRANSPORTES
        // ============================================================

        Task<GrabarTransporteResponse> CrearAsync(GrabarTransporteRequest request);
        /// <summary>
        /// Takes the same request type as CrearAsync, with cuenta passed separately to identify the
        /// record.
        /// </summary>
        Task<GrabarTransporteResponse> ModificarAsync(int cuenta, GrabarTransporteRequest request);
        /// <summary>
        /// Needs only the cuenta and answers with the same response type as create and modify.
        /// </summary>
        Task<GrabarTransporteResponse> EliminarAsync(int cuenta);
    }
}
