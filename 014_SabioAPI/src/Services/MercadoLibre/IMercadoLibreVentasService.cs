using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// La venta por MercadoLibre: las ventas, el envío, las calificaciones y el
/// resumen.
/// </summary>
public interface IMercadoLibreVentasService
{
    /// <summary>
    /// Las ventas de los últimos días.
    /// </summary>
    Task<MercadoLibreVentasDTO> VentasAsync(int dias, CancellationToken ct = default);

    /// <summary>Una venta de MercadoLibre con su detalle.</summary>
    Task<MercadoLibreVentaDetalleDTO> VentaAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Una acción sobre las ventas pedidas.
    /// </summary>
    Task<MercadoLibreResultadoDTO> AccionAsync(
        MercadoLibreVentasAccionRequestDTO pedido, CancellationToken ct = default);

    /// <summary>
    /// Las etiquetas de envío de varias ventas en el formato pedido.
    /// </summary>
    Task<(byte[]? Archivo, string ContentType, string? Error)> EtiquetasAsync(List<string> ids,
        string formato, CancellationToken ct = default);

    /// <summary>
    /// Pone al día las ventas de los últimos días.
    /// </summary>
    Task<MercadoLibreResultadoDTO> PonerseAlDiaAsync(int dias,
        CancellationToken ct = default);

    /// <summary>
    /// El resumen del día del vendedor. Solo lectura.
    /// </summary>
    Task<MercadoLibreResumenDTO> ResumenAsync(CancellationToken ct = default);

    /// <summary>
    /// Las calificaciones de una venta.
    /// </summary>
    Task<MercadoLibreCalificacionesDTO> CalificacionesAsync(string id,
        CancellationToken ct = default);

    /// <summary>
    /// Califica al comprador de una venta.
    /// </summary>
    Task<MercadoLibreCalificacionesDTO> CalificarAsync(string id,
        MercadoLibreCalificarRequestDTO pedido, CancellationToken ct = default);

    /// <summary>Responde lo que dejó el comprador en la calificación.</summary>
    Task<MercadoLibreCalificacionesDTO> ResponderCalificacionAsync(string id,
        string respuesta, CancellationToken ct = default);
}
