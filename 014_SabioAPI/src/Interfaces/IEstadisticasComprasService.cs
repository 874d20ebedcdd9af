using QuataTia.DTOs.Estadisticas;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio del módulo "Estadísticas de compras": resumen, clientes y cortes de reparto.
/// </summary>
public interface IEstadisticasComprasService
{
    /// <summary>Resumen general a partir de los filtros.</summary>
    Task<EstadisticasResponseDTO<ResumenComprasDTO>> ObtenerResumenAsync(ResumenComprasFiltrosDTO filtros);

    /// <summary>
    /// Detalle de compra por cliente.
    /// </summary>
    Task<EstadisticasResponseDTO<List<ClienteComprasDTO>>> ObtenerClientesAsync(
        DateTime? desde, DateTime? hasta, string? compExcluidos);

    /// <summary>Cortes de reparto.</summary>
    Task<EstadisticasResponseDTO<List<CorteRepartoDTO>>> ObtenerCortesAsync(int? clienteId);
}
