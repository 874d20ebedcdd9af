/*
 * Describes one listed account: its raw and formatted code, the flag set, and the Moneda, Tipcue
 * and Unineg codes with the display names that go with them. It also carries optional caja number,
 * unit and name. Every flag here is a plain bool, whereas PlanCuentaGrabarRequestDTO holds most of
 * them as bool?. Mapping between the two therefore has to choose a value whenever a request flag
 * is null.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaItemDTO
{
    public string? CajaNombre { get; set; }
    public short? CajaNumero { get; set; }
    public short? CajaUnineg { get; set; }
    public bool Cuecaj { get; set; }
    public bool Cuedes { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string CuentaFormateada { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public bool Gencta { get; set; }
    public bool Habili { get; set; }
    public short Moneda { get; set; }
    public string? NombreMoneda { get; set; }
    public string? NombreTipoCuenta { get; set; }
    public string? NombreUnineg { get; set; }
    public bool Percep { get; set; }
    public bool Presup { get; set; }
    public bool Prorra { get; set; }
    public bool Resumi { get; set; }
    public short Tipcue { get; set; }
    public short Unineg { get; set; }
}
