/*
 * The line-level traceability result: the consulted node, its TrazaRenglonDTO rows, an EsContable
 * flag, a SinContinuar count, Truncado and an error string.
 */
namespace QuataTia.DTOs.Comprobantes.Trazabilidad;

public class TrazabilidadRenglonesDTO
{
    public TrazaNodoDTO? Consultado { get; set; }
    public string Error { get; set; } = string.Empty;
    public bool EsContable { get; set; }
    public List<TrazaRenglonDTO> Renglones { get; set; } = new();
    public int SinContinuar { get; set; }
    public bool Truncado { get; set; }
}
