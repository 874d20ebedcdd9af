/*
 * One movement line of a turn's detail, with its date and concept and the amount spread over the
 * decimal columns Mone1, Mone2, Cheque, ChePro, CtaCte, TarCre, TraFin and Otras.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasDetalleFilaDTO
{
    public decimal ChePro { get; set; }
    public decimal Cheque { get; set; }
    public string Concepto { get; set; } = string.Empty;
    public decimal CtaCte { get; set; }
    public DateTime Fecha { get; set; }
    public decimal Mone1 { get; set; }
    public decimal Mone2 { get; set; }
    public decimal Otras { get; set; }
    public decimal TarCre { get; set; }
    public decimal TraFin { get; set; }
}
