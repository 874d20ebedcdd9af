/*
 * Request to record a gross weight, with an optional Obra and an observation.
 */
namespace QuataTia.DTOs.Balanza;

public class GrabarBrutoRequest
{
    public decimal Bruto { get; set; }
    public int? Obra { get; set; }
    public string Observ { get; set; } = string.Empty;
}
