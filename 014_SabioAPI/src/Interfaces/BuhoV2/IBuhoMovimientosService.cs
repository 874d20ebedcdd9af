using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Movimientos de stock desde la tablet.
/// </summary>
public interface IBuhoMovimientosService
{
    /// <summary>AJUSTE: fija a mano la existencia de un artículo en una ubicación.</summary>
    Task<ComprobanteBuhoDTO> AjusteAsync(AjusteBuhoRequest req);

    /// <summary>REAPROVISIONAMIENTO: trae cantidad del pulmón al picking.</summary>
    Task<ComprobanteBuhoDTO> ReaprovisionamientoAsync(ReaproBuhoRequest req);

    /// <summary>CONTEO: un pasaje de inventario. Sin grabar devuelve la lista de
    /// diferencias; con grabar la aplica.</summary>
    Task<ConteoDiferenciasBuhoDTO> ConteoAsync(ConteoBuhoRequest req, bool grabar);

    /// <summary>
    /// Estado de una grabación, por la clave del movimiento.
    /// </summary>
    EstadoGrabacionBuhoDTO Consultar(string clave);
}
