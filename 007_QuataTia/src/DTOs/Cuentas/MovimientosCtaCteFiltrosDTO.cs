/*
 * Carries the filter values for a movements query as plain settable properties: short and int
 * codes, an FecDsd–FecHst date range, a SubTit string and a set of boolean switches.
 */
namespace QuataTia.DTOs.Cuentas;

public class MovimientosCtaCteFiltrosDTO
{
    public short CenCos { get; set; }
    public bool ConNetos { get; set; }
    public int CtaCte { get; set; }
    public int DiasVence { get; set; }
    public bool EsDeud { get; set; }
    /// <summary>
    /// Not nullable, so an unset date arrives as DateTime.MinValue rather than null.
    /// </summary>
    public DateTime FecDsd { get; set; }
    public DateTime FecHst { get; set; }
    public bool ForPag { get; set; }
    public bool InviertoSigno { get; set; }
    public bool MonOri { get; set; }
    public short Moneda { get; set; }
    public bool PorFechaComprobante { get; set; }
    public bool Presup { get; set; }
    public bool Reales { get; set; }
    public bool SoloPendientes { get; set; }
    public string? SubTit { get; set; }
    public short Sucurs { get; set; }
}
