/*
 * Describes one stored line of a model entry. It has separate Debe and Haber amounts alongside a
 * Tipo and a single Monto, plus an optional Observ and a nullable Cencos. Because Cencos is
 * nullable, a line with no Cencos is told apart from Cencos 0.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloRenglonDTO
{
    public short Reglon { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string NombreCuenta { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string? Observ { get; set; }
    public short? Cencos { get; set; }
    public string? NombreCentro { get; set; }
}
