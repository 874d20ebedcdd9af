/*
 * Declares the operations of TarjetasLiquidacionOrchestratorService on card coupons: pending and
 * settled coupon lists, card brands, a filtered card query, and reading, deleting or changing a
 * coupon's movements.
 */
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Contrato de <see cref="TarjetasLiquidacionOrchestratorService"/>.
/// </summary>
public interface ITarjetasLiquidacionOrchestratorService
{
    Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesPendientesAsync(CuponesLiquidacionFiltrosDTO filtros);
    Task<List<CuponLiquidacionItemDTO>> ObtenerCuponesLiquidadosAsync(int asiento);
    Task<List<MarcaTarjetaItemDTO>> ObtenerMarcasTarjetaAsync();
    Task<ConsultaTarjetasResponseDTO> ConsultarTarjetasAsync(ConsultaTarjetasFiltrosDTO filtros);
    Task<List<MovimientoCuponTarjetaDTO>> ObtenerMovimientosCuponAsync(int numint);
    /// <summary>
    /// One movement is addressed by the coupon's numint together with the asient and reglon it sits
    /// on.
    /// </summary>
    Task<ResponseModelDTO> EliminarMovimientoCuponAsync(int numint, int asient, short reglon);
    Task<ResponseModelDTO> ModificarCuponAsync(CuponModificarRequestDTO request);
}
