using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Una entrada de blog de la tienda tal como se maneja desde el panel.
    /// </summary>
    public class TiendanubeNotaBlogDTO
    {
        /// <summary>
        /// Unlike pages, a post Id is text, and null means a post not created yet.
        /// </summary>
        public string? Id { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string? Resumen { get; set; }
        public string? Direccion { get; set; }
        /// <summary>
        /// Publicada defaults to false, so new posts start as drafts.
        /// </summary>
        public bool Publicada { get; set; }
        /// <summary>
        /// PublicadaEl stays null while the post is unpublished.
        /// </summary>
        public DateTime? PublicadaEl { get; set; }
        public DateTime? Actualizada { get; set; }
        /// <summary>Contenido editable; solo viene al abrir una entrada.</summary>
        public string? Html { get; set; }
        public string? SeoTitulo { get; set; }
        public string? SeoDescripcion { get; set; }
        public string? Portada { get; set; }
        public string? Autor { get; set; }
    }

    /// <summary>
    /// Listado de entradas del blog.
    /// SinBlog true quiere decir que primero hay que crearlo en Tiendanube.
    /// </summary>
    public class TiendanubeBlogDTO : ResponseModelDTO
    {
        public List<TiendanubeNotaBlogDTO> Notas { get; set; } = new();
        /// <summary>
        /// When SinBlog is true, Notas is expected to be empty.
        /// </summary>
        public bool SinBlog { get; set; }
    }

    /// <summary>
    /// Resultado de grabar una entrada del blog.
    /// </summary>
    public class TiendanubeNotaGrabadaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Returns the post as saved, with its assigned Id.
        /// </summary>
        public TiendanubeNotaBlogDTO Nota { get; set; } = new();
    }
}
