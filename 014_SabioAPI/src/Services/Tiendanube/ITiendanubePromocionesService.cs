using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Coupons, wholesale tables and offers.
    /// </summary>
    public interface ITiendanubePromocionesService
    {
        // Cupones

        Task<TiendanubeCuponesDTO> CuponesAsync(CancellationToken ct = default);

        /// <summary>
        /// The same call creates or updates a coupon.
        /// </summary>
        Task<TiendanubeCuponGrabadoDTO> GuardarCuponAsync(TiendanubeCuponDTO cupon, CancellationToken ct = default);

        /// <summary>
        /// Turns the coupon on or off as activo says, leaving everything else unchanged.
        /// </summary>
        Task<TiendanubeCuponGrabadoDTO> ActivarCuponAsync(long id, bool activo, CancellationToken ct = default);

        /// <summary>
        /// Deletes the coupon by its id.
        /// </summary>
        Task<TiendanubeResultadoDTO> BorrarCuponAsync(long id, CancellationToken ct = default);

        // Tabla mayorista de SabIO: se copia a lo que crea la lista de precios y se guarda el id.

        Task<TiendanubeMayoristasDTO> MayoristasAsync(CancellationToken ct = default);

        /// <summary>
        /// The id is the saved string one; lista is optional and null means none is chosen.
        /// </summary>
        Task<TiendanubeMayoristaFichaDTO> MayoristaFichaAsync(string id, short? lista, CancellationToken ct = default);

        /// <summary>
        /// Copies the table into Tiendanube and keeps the returned id.
        /// </summary>
        Task<TiendanubeMayoristaFichaDTO> GuardarMayoristaAsync(TiendanubeMayoristaDTO tabla,
            CancellationToken ct = default);

        // Ofertas de los articulos, precio promocional, porcentajes y stock de oferta.

        Task<TiendanubeOfertasErpDTO> OfertasErpAsync(CancellationToken ct = default);
    }
}
