namespace Comunes.Models.Stock
{
    /// <summary>
    /// Una unidad de venta de un producto del catálogo, con el precio que le tocó y cómo se obtuvo.
    /// </summary>
    public class UnidadProducto
    {
        public int IdUnidad { get; set; }
        public decimal Precio { get; set; }
        public ModoPrecioEnum Modo { get; set; }
        public string Detalle { get; set; } = string.Empty;
    }
}
