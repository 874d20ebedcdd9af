using QuataTia.DTOs.Stock.ConsultaMovStock;

namespace SabioAPI.Interfaces;

/// <summary>Consulta de movimientos de stock con filtros.</summary>
public interface IMovimientosStockConsultaService
{
    /// <summary>
    /// Single query entry point. All criteria travel in the filters DTO.
    /// </summary>
    Task<ConsultaMovStockResponseDTO> ConsultarAsync(ConsultaMovStockFiltrosDTO filtros);
}
