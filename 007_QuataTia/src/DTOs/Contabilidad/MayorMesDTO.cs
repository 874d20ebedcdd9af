/*
 * Holds monthly ledger figures keyed by an AnoMes string, with Debe, Haber, Saldo and Acumulado.
 */
namespace QuataTia.DTOs.Contabilidad;

public class MayorMesDTO
{
    public decimal Acumulado { get; set; }
    public string AnoMes { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public decimal Saldo { get; set; }
}
