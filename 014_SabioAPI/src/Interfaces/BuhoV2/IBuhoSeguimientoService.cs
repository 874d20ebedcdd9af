using QuataTia.DTOs.BuhoV2;

namespace SabioAPI.Interfaces.BuhoV2;

/// <summary>
/// Seguimiento de pedidos, actividad y movimientos. Solo lectura.
/// </summary>
public interface IBuhoSeguimientoService
{
    /// <summary>Seguimiento pedido por pedido.</summary>
    Task<PedidosSeguimientoBuhoDTO> PedidosAsync(string buscar);

    /// <summary>El detalle de seguimiento de un pedido.</summary>
    Task<SeguimientoPedidoBuhoDTO?> PedidoAsync(int pedido);

    /// <summary>
    /// Lo que hizo un operario.
    /// </summary>
    Task<ActividadBuhoDTO> ActividadAsync(string antesDe, string categoria, short? usuario);

    /// <summary>Los movimientos de un artículo.</summary>
    Task<MovimientosBuhoDTO> MovimientosArticuloAsync(string codigo);

    /// <summary>Los movimientos de una ubicación.</summary>
    Task<MovimientosBuhoDTO> MovimientosUbicacionAsync(string codigo);
}
