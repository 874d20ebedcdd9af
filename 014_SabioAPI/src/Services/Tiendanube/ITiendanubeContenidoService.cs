using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Store content: pages, blog posts and custom emails.
    /// </summary>
    public interface ITiendanubeContenidoService
    {
        // Paginas del blog de la tienda. La API las deja traer, crear y actualizar, pero no
        // borrar, asi que para sacar una se la marca como borrador html.

        Task<TiendanubePaginasDTO> PaginasAsync(CancellationToken ct = default);

        /// <summary>
        /// The same call creates or updates a page, since the API allows both.
        /// </summary>
        Task<TiendanubePaginaGrabadaDTO> GuardarPaginaAsync(TiendanubePaginaDTO pagina, CancellationToken ct = default);

        /// <summary>
        /// The API cannot delete pages, so this marks the page as a draft instead of removing it.
        /// </summary>
        Task<TiendanubeResultadoDTO> BorrarPaginaAsync(long id, CancellationToken ct = default);

        // Notas del blog de la tienda, que la API a veces ni sabe que existen (ver
        // TiendanubeBlogListaDTO). Para trabajarlas va el id de Tiendanube, lo que asigna ella y no
        // el de la API; el correlativo de la cuenta lo asigna ella sola y no se manda.

        Task<TiendanubeBlogDTO> BlogAsync(CancellationToken ct = default);

        /// <summary>
        /// The id is the Tiendanube one as a string, not the numeric one the API uses.
        /// </summary>
        Task<TiendanubeNotaGrabadaDTO> NotaAsync(string id, CancellationToken ct = default);

        /// <summary>
        /// Leaves out the account's sequence number, because Tiendanube assigns it itself.
        /// </summary>
        Task<TiendanubeNotaGrabadaDTO> GuardarNotaAsync(TiendanubeNotaBlogDTO nota, CancellationToken ct = default);

        /// <summary>
        /// Identifies the post by its Tiendanube string id.
        /// </summary>
        Task<TiendanubeResultadoDTO> BorrarNotaAsync(string id, CancellationToken ct = default);

        // Mails personalizados de la tienda. La API los deja listar y actualizar, pero no crearlos
        // ni borrarlos y tampoco viaja el correlativo que los ordena, asi que aca solo se trabajan
        // los personalizados ya existentes y se los reconoce por la clave.

        Task<TiendanubeMailsTiendaDTO> MailsAsync(CancellationToken ct = default);

        /// <summary>
        /// Updates only an existing custom email, found by its key; creating one is not possible
        /// here.
        /// </summary>
        Task<TiendanubeMailGrabadoDTO> GuardarMailAsync(TiendanubeMailTiendaDTO mail, CancellationToken ct = default);
    }
}
