using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.TiendaAnuncios
{
    /// <summary>
    /// Item liviano para listados del front. No trae el binario de la imagen
    /// para no inflar la respuesta; usar el detalle si se necesita ver la imagen.
    /// </summary>
    public class TiendaAnunciosListItemDTO
    {
        public int Numero { get; set; }
        public int? SeccionOrden { get; set; }
        public string SeccionTitulo { get; set; }
        public string AnuncioTexto { get; set; }
        public string AnuncioLink { get; set; }
        public bool? NuevaVentana { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public bool? EsPopup { get; set; }
        public bool? Descartable { get; set; }
        /// <summary>
        /// Tells the front whether to fetch the detail to show an image, since the binary itself is
        /// not sent in listings.
        /// </summary>
        public bool TieneImagen { get; set; }
        public short? Categoria { get; set; }
    }

    /// <summary>
    /// Detalle completo de una fila. La imagen viaja como base64 (sin prefijo data:...).
    /// Sirve tanto para GET (lectura) como para POST/PUT (request de grabado).
    /// </summary>
    public class TiendaAnunciosDetalleDTO
    {
        public int Numero { get; set; }
        public int? SeccionOrden { get; set; }
        public string SeccionTitulo { get; set; }
        public string AnuncioTexto { get; set; }

        /// <summary>JPEG codificado en base64, sin prefijo data:image. Null si no hay imagen.</summary>
        public string AnuncioImagenBase64 { get; set; }

        public string AnuncioLink { get; set; }
        public bool? NuevaVentana { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public bool? EsPopup { get; set; }
        public bool? Descartable { get; set; }
        public short? Categoria { get; set; }
    }

    /// <summary>
    /// Request completo de grabado (POST y PUT). Estado = "A" activa (se ve), "B" inactiva (se oculta).
    /// Por defecto arranca en "A" cuando se crea un número nuevo.
    /// </summary>
    public class TiendaAnunciosGrabarRequestDTO
    {
        /// <summary>
        /// New entries start as "A" so they are visible as soon as they are saved.
        /// </summary>
        public string Estado { get; set; } = "A";
        /// <summary>
        /// Created empty so the request body is never null even when Anuncio is left out.
        /// </summary>
        public TiendaAnunciosDetalleDTO Anuncio { get; set; } = new();
    }

    /// <summary>Respuesta de grabado (POST/PUT/DELETE).</summary>
    public class TiendaAnunciosResponseDTO
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Number of the row that was saved or deleted, so the front can refresh it.
        /// </summary>
        public int Numero { get; set; }
    }

    /// <summary>Listado paginado de anuncios.</summary>
    public class TiendaAnunciosListadoResponseDTO
    {
        /// <summary>
        /// Total across all pages; Items holds only the current page.
        /// </summary>
        public int TotalRegistros { get; set; }
        public List<TiendaAnunciosListItemDTO> Items { get; set; } = new();
    }
}
