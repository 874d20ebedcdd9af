using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un link de pago: renglones, total y en qué estado está.
    /// </summary>
    public class TiendanubeLinkPagoDTO
    {
        /// <summary>
        /// Id is the store's 64-bit id for the link's order.
        /// </summary>
        public long Id { get; set; }
        /// <summary>Abierto / Pagado / Cancelado.</summary>
        public string Estado { get; set; } = "abierto";
        /// <summary>
        /// Comprador and Productos are display text already built, not structured data.
        /// </summary>
        public string Comprador { get; set; } = string.Empty;
        public string? Mail { get; set; }
        public string Productos { get; set; } = string.Empty;
        /// <summary>
        /// Total is the amount to charge; Mandado stays null until the link is sent.
        /// </summary>
        public decimal Total { get; set; }
        public DateTime Fecha { get; set; }
        public string? Url { get; set; }
        public DateTime? Mandado { get; set; }
        public string? Canal { get; set; }
    }

    /// <summary>
    /// Listado de links de pago y las variantes para armar uno nuevo.
    /// </summary>
    public class TiendanubeLinksPagoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Variantes come with the list so the create modal needs no second request.
        /// </summary>
        public List<TiendanubeLinkPagoDTO> Links { get; set; } = new();
        public List<TiendanubeVarianteVentaDTO> Variantes { get; set; } = new();
        public bool PuedeMandarMail { get; set; }
        public string? AvisoMail { get; set; }
    }
}
