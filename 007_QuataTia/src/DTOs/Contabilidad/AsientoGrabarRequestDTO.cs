/*
 * Save payload for an asiento: a Concepto that starts null, Fecha, Tipo, UniNeg, the Oculta and
 * Presupuesto flags, and the renglones, which start as an empty list.
 */
namespace QuataTia.DTOs.Contabilidad;

public class AsientoGrabarRequestDTO
{
    public string? Concepto { get; set; }
    public DateTime Fecha { get; set; }
    public bool Oculta { get; set; }
    public bool Presupuesto { get; set; }
    public List<AsientoRenglonRequestDTO> Renglones { get; set; } = new();
    public short Tipo { get; set; }
    public short UniNeg { get; set; }
}
