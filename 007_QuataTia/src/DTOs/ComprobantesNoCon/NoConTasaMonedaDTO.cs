/*
 * Holds a currency number with its rate, which defaults to 1, plus a SinCotizacion flag.
 */
namespace QuataTia.DTOs.ComprobantesNoCon
{
    public class NoConTasaMonedaDTO
    {
        public decimal Tasa { get; set; } = decimal.One;
        public bool SinCotizacion { get; set; }
        public short Moneda { get; set; }
    }
}
