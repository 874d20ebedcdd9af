/*
 * Holds one row of a voucher search result. Compro and Nrocom start as empty strings, and every
 * other field may be null.
 */
namespace QuataTia.DTOs.Comprobantes.Buscador
{
    public class BuscadorComprobanteItemDTO
    {
        public string Compro { get; set; } = string.Empty;
        public string Nrocom { get; set; } = string.Empty;
        public int? Numint { get; set; }
        public int? Asient { get; set; }
        public string? Observ { get; set; }
        public decimal? Total { get; set; }
        public string? Titula { get; set; }
    }
}
