using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un mail de la tienda, tal como se maneja desde el panel.
    /// </summary>
    public class TiendanubeMailTiendaDTO
    {
        /// <summary>
        /// Id is the store's 64-bit mail id.
        /// </summary>
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>"blog" o "preconfigurado".</summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>
        /// Asunto may be null; with HtmlHabilitado false, Texto is the required body.
        /// </summary>
        public string? Asunto { get; set; }
        public string? Html { get; set; }
        public string? Texto { get; set; }
        /// <summary>False si es "solo texto": el plano es obligatorio.</summary>
        public bool HtmlHabilitado { get; set; } = true;
    }

    /// <summary>
    /// Listado de mails de la tienda.
    /// </summary>
    public class TiendanubeMailsTiendaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Empty list, never null, when the store has no mails.
        /// </summary>
        public List<TiendanubeMailTiendaDTO> Mails { get; set; } = new();
    }

    /// <summary>
    /// Resultado de grabar un mail de la tienda.
    /// </summary>
    public class TiendanubeMailGrabadoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Returns the mail as saved.
        /// </summary>
        public TiendanubeMailTiendaDTO Mail { get; set; } = new();
    }
}
