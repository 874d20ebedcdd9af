/*
 * Holds one serial number with two decimal quantity totals beside it.
 */
namespace QuataTia.DTOs.Stock.Lotes

{
    public class MovSerialLoteSumaDTO
    {
        public int Nroser { get; set; }
        public decimal CanLote { get; set; }
        public decimal CanSer { get; set; }
    }
}
