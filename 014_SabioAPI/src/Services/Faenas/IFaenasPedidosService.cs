using QuataTia.DTOs.Faenas.Comunes;
using QuataTia.DTOs.Faenas.Planificacion;
using SabioDbContext;

namespace SabioAPI.Services.Faenas;

// Los pedidos de cada curtiembre. La demanda de cada tipo de cuero no se carga:
// sale de sumar los ítems de los pedidos que aún no se sirvieron, porque así el
// plan tiene un solo número de cada clase y no dos librados a confiar.
public interface IFaenasPedidosService
{
    /// <summary>Los pedidos de una semana, con los cueros que pidió cada uno.</summary>
    Task<MiPedidoResponseDTO> ObtenerAsync(MiPedidoFiltrosDTO filtros);

    /// <summary>Inserta o actualiza un pedido con su detalle.</summary>
    Task<FaenaAccionResponseDTO> GuardarAsync(MiPedidoGuardarRequestDTO request);

    /// <summary>
    /// Vuelve a sumar los cueros de los pedidos pendientes de una semana.
    /// Así el plan puede llamarse igual siempre y no se mantienen dos totales.
    /// </summary>
    Task RecalcularDemandaAsync(SabioDbContext.SabioDbContext db, int semana);
}
