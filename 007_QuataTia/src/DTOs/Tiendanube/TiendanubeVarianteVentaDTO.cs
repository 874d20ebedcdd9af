namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Una variante vendible de la tienda: lo mínimo para elegirla al armar un link.
    /// Lo que se manda a pagar va por <see cref="VarianteId"/>.
    /// </summary>
    public class TiendanubeVarianteVentaDTO
    {
        /// <summary>
        /// VarianteId, not the product id, is what a link row refers to.
        /// </summary>
        public long VarianteId { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Sku { get; set; }
        /// <summary>Precio de lista; null si no lo tiene.</summary>
        public decimal? Precio { get; set; }
        /// <summary>
        /// Stock and Precio are nullable because a variant may not carry them.
        /// </summary>
        public int? Stock { get; set; }
        public string? Foto { get; set; }
    }
}
