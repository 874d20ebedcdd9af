using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Un producto suelto de un carrito abandonado.
    /// </summary>
    public class TiendanubeCarritoProductoDTO
    {
        /// <summary>
        /// ProductoId is the store's 64-bit id, not a Sabio article number.
        /// </summary>
        public long ProductoId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Sku { get; set; }
        /// <summary>
        /// Cantidad is decimal so fractional quantities pass through unchanged.
        /// </summary>
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        /// <summary>
        /// StockErp is null when the product has no matching stock in Sabio, which is different
        /// from a stock of 0.
        /// </summary>
        public int? StockErp { get; set; }
        public string? Foto { get; set; }
    }

    /// <summary>
    /// Carrito abandonado con los productos que llevaba.
    /// </summary>
    public class TiendanubeCarritoDTO
    {
        public long Id { get; set; }
        public string? Nombre { get; set; }
        public string? Mail { get; set; }
        public string? Telefono { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Fecha is always set; Mandado stays null until a recovery message has been sent.
        /// </summary>
        public DateTime Fecha { get; set; }
        public string? Url { get; set; }
        public DateTime? Mandado { get; set; }
        public string? Canal { get; set; }
        public string? Cupon { get; set; }
        /// <summary>
        /// Compro marks the cart as bought; PedidoNumero is filled only when it became a Sabio
        /// order.
        /// </summary>
        public bool Compro { get; set; }
        /// <summary>
        /// Número del pedido en Sabio si el carrito se pasó a pedido.
        /// </summary>
        public int? PedidoNumero { get; set; }
        /// <summary>
        /// Starts empty so a cart with no products serializes as an empty array.
        /// </summary>
        public List<TiendanubeCarritoProductoDTO> Productos { get; set; } = new();
    }

    /// <summary>
    /// Respuesta con los carritos recientes y el estado de los mails.
    /// </summary>
    public class TiendanubeCarritosDTO : ResponseModelDTO
    {
        /// <summary>
        /// Only the recent carts come back, so RecuperadosMes can count carts not in this list.
        /// </summary>
        public List<TiendanubeCarritoDTO> Carritos { get; set; } = new();
        /// <summary>Carritos recuperados este mes.</summary>
        public int RecuperadosMes { get; set; }
        /// <summary>
        /// Si se puede mandar el mail desde acá; si no, el botón queda apagado.
        /// </summary>
        public bool PuedeMandarMail { get; set; }
        /// <summary>
        /// Explains why PuedeMandarMail is false; expected null when sending is possible.
        /// </summary>
        public string? AvisoMail { get; set; }
    }

    /// <summary>
    /// Datos que arma el operador en el panel antes de recuperar el carrito.
    /// </summary>
    public class TiendanubeRecuperarCarritoRequestDTO
    {
        /// <summary>Tipo de cupón de descuento que acompaña el mensaje.</summary>
        public string Cupon { get; set; } = "porcentaje";
        /// <summary>Porcentaje o monto del cupón.</summary>
        public decimal Valor { get; set; } = 10;
        /// <summary>Horas de vigencia del cupón.</summary>
        public int Horas { get; set; } = 48;
        /// <summary>Texto exacto que ve el cliente. Null = usa el default de Reglas.</summary>
        public string? Mensaje { get; set; }
        /// <summary>"mail" o "whatsapp".</summary>
        public string Canal { get; set; } = "mail";
    }

    /// <summary>
    /// Resultado de recuperar un carrito.
    /// </summary>
    public class TiendanubeRecuperarCarritoDTO : ResponseModelDTO
    {
        /// <summary>Texto armado para el cliente.</summary>
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>
        /// Cupon is null when no coupon was made for this recovery.
        /// </summary>
        public string? Cupon { get; set; }
        /// <summary>
        /// Resultado del envío; null si no se mandó.
        /// </summary>
        public string? Resultado { get; set; }
    }
}
