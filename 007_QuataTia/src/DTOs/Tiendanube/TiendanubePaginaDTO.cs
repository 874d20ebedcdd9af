using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Una página de contenido de la tienda tal como se maneja desde el panel.
    /// </summary>
    public class TiendanubePaginaDTO
    {
        /// <summary>
        /// Id is the store's 64-bit page id; 0 stands for a page not created yet.
        /// </summary>
        public long Id { get; set; }
        public string Titulo { get; set; } = string.Empty;
        /// <summary>
        /// Publicada defaults to true, so a new page is published unless the client says otherwise.
        /// </summary>
        public bool Publicada { get; set; } = true;
        /// <summary>Ruta de la página en la tienda, ej. "envios-devoluciones".</summary>
        public string? Direccion { get; set; }
        public DateTime? Actualizada { get; set; }
        /// <summary>Contenido editable; solo viene al abrir una página.</summary>
        public string? Html { get; set; }
        /// <summary>
        /// SEO fields are optional; null leaves them unset.
        /// </summary>
        public string? SeoTitulo { get; set; }
        public string? SeoDescripcion { get; set; }
    }

    /// <summary>
    /// Listado de páginas de contenido.
    /// </summary>
    public class TiendanubePaginasDTO : ResponseModelDTO
    {
        /// <summary>
        /// Html is left empty in this list to keep it light; open a single page to get it.
        /// </summary>
        public List<TiendanubePaginaDTO> Paginas { get; set; } = new();
        /// <summary>Dominio de la tienda para armar la URL pública de cada página.</summary>
        public string? UrlTienda { get; set; }
    }

    /// <summary>
    /// Resultado de grabar una página de contenido.
    /// </summary>
    public class TiendanubePaginaGrabadaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Returns the page as saved, including the Id given on creation.
        /// </summary>
        public TiendanubePaginaDTO Pagina { get; set; } = new();
    }
}
