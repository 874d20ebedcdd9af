namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Cantidad de stock de un artículo (físico, comprometido o a ingresar, según la consulta que lo arma).
    /// </summary>
    public class StockPorArticuloDto
    {
        public string Codart { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
    }
}
