using QuataTia.DTOs.Estadisticas.Mov;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio del módulo "Estadísticas de movimiento" (historial de ventas y
/// compras de stock).
/// </summary>
public interface IEstadisticasMovService
{
    /// <summary>
    /// Consulta paginada de movimientos.
    /// </summary>
    Task<EstadisticasMovConsultaResponseDTO> ConsultarAsync(EstadisticasMovConsultaRequestDTO request);

    /// <summary>
    /// Detalle de UN registro, discriminado por <see cref="EstadisticasMovDetalleRequestDTO.Fuente"/>.
    /// </summary>
    Task<EstadisticasMovDetalleResponseDTO> ConsultarDetalleAsync(EstadisticasMovDetalleRequestDTO request);

    /// <summary>
    /// Catálogo de opciones para poblar los filtros de la UI.
    /// </summary>
    Task<EstadisticasMovOpcionesDTO> ObtenerOpcionesAsync();

    /// <summary>
    /// "Artículos más vendidos". <paramref name="restarNotasCredito"/>
    /// resta las unidades de notas de crédito.
    /// </summary>
    Task<EstadisticasMovConsultaResponseDTO> ObtenerTopArticulosVendidosAsync(
        int? vendedorId,
        int top = 20,
        DateTime? fechaDesde = null,
        DateTime? fechaHasta = null,
        int? rubroId = null,
        int? marcaId = null,
        int? clienteId = null,
        bool restarNotasCredito = false,
        string? compExcluidos = null);
}
