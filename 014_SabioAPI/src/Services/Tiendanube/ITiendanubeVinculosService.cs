using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Lo que de la integración se muestra del lado de SabIO: los productos y los pedidos vistos
    /// desde ahí, buscándolos por el código y el número con los que se cruzan. Lo del lado de
    /// Tiendanube está en los demás servicios de esta carpeta. Todo lo que trae es lo que está
    /// guardado de ellos, no se llama a Tiendanube.
    /// </summary>
    public interface ITiendanubeVinculosService
    {
        /// <summary>
        /// Found by the ERP code that links the item; reads stored data only.
        /// </summary>
        Task<TiendanubeVinculoArticuloDTO> ArticuloAsync(string codigo, CancellationToken ct = default);

        /// <summary>
        /// Either numint or asiento can identify the order; both are optional.
        /// </summary>
        Task<TiendanubeVinculoPedidoDTO> PedidoAsync(int? numint, int? asiento,
            CancellationToken ct = default);

        /// <summary>
        /// The account's stored Tiendanube link, found by numint.
        /// </summary>
        Task<TiendanubeVinculoCuentaDTO> CuentaAsync(int numint, CancellationToken ct = default);
    }
}
