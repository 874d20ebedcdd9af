/*
 * Describes an incoming line for a model entry. It states one Monto with a Tipo instead of
 * separate Debe and Haber columns, and its Cencos is a plain short that defaults to 0.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoModeloRenglonRequestDTO
{
    public short Cencos { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string? Observ { get; set; }
    public string Tipo { get; set; } = string.Empty;
}
