/*
 * Declares the async queries and actions of an accounting module. It covers lookups and screen
 * configuration, account search, and Mayor, balance and asiento listings built from filter DTOs.
 * It also covers actions on a single asiento.
 */
using QuataTia.DTOs.Contabilidad;

namespace SabioAPI.Interfaces;

public interface IContabilidadConsultasService
{
    Task<ContabilidadLookupsDTO> ObtenerLookupsAsync();
    /// <summary>
    /// When the caller omits top, 50 is used.
    /// </summary>
    Task<List<CuentaPlanItemDTO>> BuscarCuentasAsync(string texto, bool soloImputables, int top = 50);
    Task<ContabilidadPantallaConfigDTO> ObtenerConfiguracionPantallaAsync();
    Task<MayorResponseDTO> ConsultarMayorAsync(MayorFiltrosDTO filtros);
    Task<BalanceResponseDTO> ConsultarBalanceAsync(BalanceFiltrosDTO filtros);
    Task<AsientosConsultaResponseDTO> ConsultarAsientosAsync(AsientosConsultaFiltrosDTO filtros);
    Task<AsientoDetalleResponseDTO> ObtenerAsientoAsync(int numero);
    /// <summary>
    /// Grabar and Modificar take request DTOs, while the three actions after them need only the
    /// asiento number; all five return AsientoAccionResponseDTO.
    /// </summary>
    Task<AsientoAccionResponseDTO> GrabarAsientoAsync(AsientoGrabarRequestDTO request);
    Task<AsientoAccionResponseDTO> ModificarAsientoAsync(AsientoModificarRequestDTO request);
    Task<AsientoAccionResponseDTO> EliminarAsientoAsync(int numero);
    Task<AsientoAccionResponseDTO> ReversarAsientoAsync(int numero);
    Task<AsientoAccionResponseDTO> CambiarPresupuestoAsync(int numero);
}
