using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// The Tiendanube catalog operations: publications, ERP items, products and grouped
    /// publications.
    /// </summary>
    public interface ITiendanubeCatalogoService
    {
        // Publicaciones

        Task<TiendanubePublicacionesDTO> PublicacionesAsync(CancellationToken ct = default);

        /// <summary>
        /// ERP items that can be published, narrowed by the same filter as CodigosErpAsync.
        /// </summary>
        Task<TiendanubeArticulosErpDTO> ArticulosErpAsync(TiendanubeFiltroArticulosDTO filtro,
            CancellationToken ct = default);

        /// <summary>
        /// Codes only, taking the same filter as ArticulosErpAsync so a selection can cover every
        /// matching item.
        /// </summary>
        Task<TiendanubeCodigosErpDTO> CodigosErpAsync(TiendanubeFiltroArticulosDTO filtro,
            CancellationToken ct = default);

        /// <summary>
        /// Enables ERP items for publishing; the result reports the outcome instead of throwing.
        /// </summary>
        Task<TiendanubeResultadoDTO> HabilitarAsync(TiendanubeHabilitarRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>
        /// Reads the store's current catalog from Tiendanube.
        /// </summary>
        Task<TiendanubeResultadoDTO> LeerTiendaAsync(CancellationToken ct = default);

        /// <summary>
        /// Sends the requested items to Tiendanube.
        /// </summary>
        Task<TiendanubeResultadoDTO> PublicarAsync(TiendanubePublicarRequestDTO pedido, CancellationToken ct = default);

        /// <summary>
        /// Shows or hides the publications listed in the request.
        /// </summary>
        Task<TiendanubeResultadoDTO> VisibilidadAsync(TiendanubePublicacionesAccionRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>
        /// Sends already published items again.
        /// </summary>
        Task<TiendanubeResultadoDTO> ReenviarAsync(TiendanubePublicacionesAccionRequestDTO pedido,
            CancellationToken ct = default);

        // Productos de Tiendanube, los de "Productos" en Tiendanube.

        Task<TiendanubeFichaDTO> FichaAsync(long id, CancellationToken ct = default);

        /// <summary>
        /// Saves a product identified by its Tiendanube id and returns the stored record.
        /// </summary>
        Task<TiendanubeFichaDTO> GuardarFichaAsync(long id, TiendanubeGuardarFichaRequestDTO pedido,
            CancellationToken ct = default);

        // Una publicacion que se manda con grupo desde el panel. Son dos pasos, uno que sugiere
        // los nombres y precios de lo que hizo el cargador y uno que deja lo que confirman, para
        // que el operador decida en el medio y no mande nada que despues tenga que editar.
        Task<TiendanubeGrupoDTO> SugerirGrupoAsync(TiendanubeSugerirGrupoRequestDTO pedido,
            CancellationToken ct = default);

        /// <summary>
        /// The second step: it saves only what the operator confirmed from SugerirGrupoAsync.
        /// </summary>
        Task<TiendanubeResultadoDTO> GuardarGrupoAsync(TiendanubeGrupoDTO grupo, CancellationToken ct = default);

        /// <summary>
        /// Splits up the group headed by the given code.
        /// </summary>
        Task<TiendanubeResultadoDTO> DesagruparAsync(string cabeza, CancellationToken ct = default);
    }
}
