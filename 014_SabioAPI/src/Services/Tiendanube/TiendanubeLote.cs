using Comunes;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Lo que se le manda a la tienda de una empresa en un ciclo.
    /// </summary>
    /// <param name="Todo">Recorrer entera la tienda y volver a decidir todos los artículos contra las premisas.</param>
    /// <param name="Codigos">Lo que cambió desde la última pasada: artículos editados.</param>
    /// <param name="AlDia">Recorrer la tienda entera para dejarla al día, aunque no haya nada anotado.</param>
    /// <param name="Pedidos">Pedidos urgentes: la tienda pidió y alguien está esperando.</param>
    /// <param name="Stock">Pasada de stock y precio sobre lo que la tienda ya tiene.</param>
    public sealed record TiendanubeLote(
        bool Todo,
        List<string> Codigos,
        bool AlDia,
        List<string> Pedidos,
        bool Stock = false)
    {
        /// <summary>Pedidos urgentes de stock.</summary>
        public List<string> PedidosStock { get; init; } = [];

        /// <summary>Pedidos urgentes de precio.</summary>
        public List<string> PedidosPrecio { get; init; } = [];

        /// <summary>
        /// Every list and flag must be empty; adding a new kind of work requires adding it here or
        /// the worker stops before sending it.
        /// </summary>
        public bool Vacio => !Todo && !AlDia && !Stock && Codigos.Count == 0 && Pedidos.Count == 0
            && PedidosStock.Count == 0 && PedidosPrecio.Count == 0;
    }
}
