using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesCon;

namespace SabioAPI.Interfaces;

/// <summary>Números de serie de los artículos de un comprobante: consultas de
/// los disponibles y búsqueda de un serial escaneado.</summary>
public interface ISerialesComprobanteService
{
    /// <summary>
    /// Serials of the article still available in the given warehouse.
    /// </summary>
    Task<List<SerialDisponibleDTO>> DisponiblesAsync(string codart, short deposito);

    /// <summary>
    /// Escaneo/carga asistida en el front con datos de la pistola: busca el serial por el
    /// texto leído para el artículo y el comprobante indicados. Devuelve null si no se encuentra.
    /// </summary>
    Task<SerialEscaneadoDTO?> BuscarAsync(string texto, string codigoComprobante, bool contable, string codart);
}
