/*
 * Carries the status fields of a group, with the same names and types as in
 * FacturacionQuincenaGrupoDTO but without its identifiers, totals or Acopios.
 */
namespace QuataTia.DTOs.FacturacionQuincena;

public class FacturacionQuincenaResumenDTO
{
    public string Advertencia { get; set; } = string.Empty;
    public decimal CantidadAplicable { get; set; }
    public decimal CantidadPendiente { get; set; }
    public string Estado { get; set; } = string.Empty;
    public bool PuedeAplicar { get; set; }
    public int RemitosBloqueados { get; set; }
    public bool SinFcp { get; set; }
    public string Sugerencia { get; set; } = string.Empty;
}
