using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Tiendanube carts and buyers.
    /// </summary>
    public interface ITiendanubeClientesService
    {
        /// <summary>
        /// The carts listed from Tiendanube.
        /// </summary>
        Task<TiendanubeCarritosDTO> CarritosAsync(CancellationToken ct = default);

        /// <summary>
        /// Acts on a single cart using the settings in the request.
        /// </summary>
        Task<TiendanubeRecuperarCarritoDTO> RecuperarAsync(long id, TiendanubeRecuperarCarritoRequestDTO pedido,
            CancellationToken ct = default);

        // Los compradores que les dio a nuestra API por mail y recien les arma cuenta, hay que
        // buscarlos en la libreta a uno por uno.
        Task<TiendanubeCompradoresDTO> CompradoresAsync(string buscar, int pagina, CancellationToken ct = default);
    }
}
