/*
 * The traceability result: the consulted node, all Nodos and the Vinculos between them, a Truncado
 * flag with DondeSeCorto text, and an error string.
 */
namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazabilidadComprobanteDTO
{
    public TrazaNodoDTO? Consultado { get; set; }
    public string DondeSeCorto { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public List<TrazaNodoDTO> Nodos { get; set; } = new();
    public bool Truncado { get; set; }
    public List<TrazaVinculoDTO> Vinculos { get; set; } = new();
}
