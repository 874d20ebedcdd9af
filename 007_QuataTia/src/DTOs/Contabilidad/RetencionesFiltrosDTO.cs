/*
 * Filters for a withholding query: both date bounds and Tipo are nullable so each can be left
 * open, while Compro starts as an empty string and AgruparPorCtaCte defaults to false.
 */
namespace QuataTia.DTOs.Contabilidad;

public class RetencionesFiltrosDTO
{
    public bool AgruparPorCtaCte { get; set; }
    public int Asiento { get; set; }
    public string Compro { get; set; } = string.Empty;
    public int CtaCte { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public short? Tipo { get; set; }
}
