using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Tiendanube payment links.
    /// </summary>
    public interface ITiendanubeLinksService
    {
        /// <summary>
        /// Los links de pago de Tiendanube, los armados en el panel o con la API y que todavia
        /// se pueden pagar.
        /// </summary>
        Task<TiendanubeLinksPagoDTO> LinksAsync(CancellationToken ct = default);

        /// <summary>
        /// Arma un link para cobrar lo de un pedido que la API ya no lo crea a eso, solo lo
        /// trae. Si trae el id de la cuenta se toma el carrito vigente de ella, sin escribir mas. Y
        /// antes que con el carrito tiene que haber cuenta: sin ella no hay lo que se cobra.
        /// </summary>
        Task<TiendanubeLinkCreadoDTO> CrearAsync(TiendanubeCrearLinkRequestDTO pedido, CancellationToken ct = default);
    }
}
