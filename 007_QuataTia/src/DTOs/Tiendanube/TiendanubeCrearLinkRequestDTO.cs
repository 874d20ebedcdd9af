using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un renglón del link: cuál variante y cuánto.
    /// </summary>
    public class TiendanubeLinkRenglonDTO
    {
        /// <summary>
        /// Cantidad defaults to 1, so a row sent without a quantity orders one unit.
        /// </summary>
        public long VarianteId { get; set; }
        public int Cantidad { get; set; } = 1;
    }

    /// <summary>
    /// Datos del pedido que arma el operador en el modal de link de pago.
    /// El comprador se busca o se crea por mail.
    /// </summary>
    public class TiendanubeCrearLinkRequestDTO
    {
        /// <summary>
        /// Mail is the key used to find or create the buyer, so it must hold a usable address.
        /// </summary>
        public string Mail { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Apellido { get; set; } = string.Empty;
        public string? Telefono { get; set; }
        public string? Documento { get; set; }
        /// <summary>Renglones del pedido.</summary>
        public List<TiendanubeLinkRenglonDTO> Renglones { get; set; } = new();
        /// <summary>Costo de envío; null = sin envío.</summary>
        public decimal? Envio { get; set; }
        /// <summary>Descuento a sumar a la orden (va en positivo); los renglones no se tocan.</summary>
        public decimal? Descuento { get; set; }
        /// <summary>
        /// Nota is free text attached to the order.
        /// </summary>
        public string? Nota { get; set; }
        /// <summary>Por dónde se manda el link.</summary>
        public string Canal { get; set; } = "link";
        /// <summary>
        /// Texto propio para este pedido; null/vacío = reglas o default.
        /// </summary>
        public string? Mensaje { get; set; }
        /// <summary>
        /// True cuando el pedido se arma directo, sin acción de un operador.
        /// </summary>
        public bool Directo { get; set; }
    }

    /// <summary>
    /// Resultado de crear el link de pago.
    /// </summary>
    public class TiendanubeLinkCreadoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Link starts as an empty instance so it is never null, even on failure.
        /// </summary>
        public TiendanubeLinkPagoDTO Link { get; set; } = new();
        /// <summary>Número del pedido de venta en Sabio.</summary>
        public int PedidoNumero { get; set; }
        /// <summary>Texto armado para el comprador.</summary>
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>Resultado del envío; null si no se mandó.</summary>
        public string? Resultado { get; set; }
    }
}
