/*
 * Holds the values for saving an account. Most flags are bool?, so a caller may leave them null,
 * while Cuecaj is a plain bool that defaults to false. Moneda, NumCaja, Tipcue and Unineg are
 * shorts that default to 0.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PlanCuentaGrabarRequestDTO
{
    public bool Cuecaj { get; set; }
    public bool? Cuedes { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string Descri { get; set; } = string.Empty;
    public bool? Gencta { get; set; }
    public bool? Habili { get; set; }
    public short Moneda { get; set; }
    public short NumCaja { get; set; }
    public bool? Percep { get; set; }
    public bool? Presup { get; set; }
    public bool? Prorra { get; set; }
    public bool? Resumi { get; set; }
    public short Tipcue { get; set; }
    public short Unineg { get; set; }
}
