/*
 * Describes a line sent when saving an entry. Debe and Haber are split by side, alongside an
 * optional Observ, a Reglon position and a decimal Tasa.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoRenglonRequestDTO
{
    public short Cencos { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public decimal Debe { get; set; }
    public decimal Haber { get; set; }
    public string? Observ { get; set; }
    public short Reglon { get; set; }
    public decimal Tasa { get; set; }
}
