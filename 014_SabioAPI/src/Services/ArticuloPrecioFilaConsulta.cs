/*
 * Holds one row of an article price query as a plain property bag. Every column is nullable except
 * Codart, which starts as an empty string rather than null, and Tippro, a plain short that reads 0
 * until it is set.
 */
using FirebirdSql.Data.FirebirdClient;

namespace SabioAPI.Services
{
    /// <summary>Una fila de la consulta de precios de un artículo.</summary>
    internal sealed class ArticuloPrecioFilaConsulta
    {
        public string Codart { get; set; } = string.Empty;
        public string? Descri { get; set; }
        public string? Simbol { get; set; }
        public decimal? Cosrep { get; set; }
        public string? Strbon { get; set; }
        public decimal? Bonifi { get; set; }
        public string? Struti { get; set; }
        public decimal? Poruti { get; set; }
        public decimal? Iva { get; set; }
        public decimal? Impint { get; set; }
        public decimal? Prelis { get; set; }
        public bool? Escomp { get; set; }
        public short? Muelis { get; set; }
        public bool? Muestk { get; set; }
        public bool? Sinpre { get; set; }
        public short Tippro { get; set; }
    }
}
