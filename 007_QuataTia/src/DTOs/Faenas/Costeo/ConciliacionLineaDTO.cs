/*
 * One conciliation line pairing Calculado and Facturado for a Concepto, with a stored
 * DiferenciaPorcentaje and a ConDiferencia flag.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class ConciliacionLineaDTO
{
    public decimal Calculado { get; set; }
    public bool ConDiferencia { get; set; }
    public string Concepto { get; set; } = string.Empty;
    public decimal DiferenciaPorcentaje { get; set; }
    public decimal Facturado { get; set; }
}
