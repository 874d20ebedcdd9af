/*
 * Per-column totals of a turn, using the same columns as CajasDetalleFilaDTO except that Tranfe
 * takes the place of TraFin.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasTurnoTotalesDTO
{
    public decimal ChePro { get; set; }
    public decimal Cheque { get; set; }
    public decimal CtaCte { get; set; }
    public decimal Mone1 { get; set; }
    public decimal Mone2 { get; set; }
    public decimal Otras { get; set; }
    public decimal TarCre { get; set; }
    public decimal Tranfe { get; set; }
}
