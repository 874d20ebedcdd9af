/*
 * A request to set NuevoEstado on several comprobantes of one Tabla, with a SinControl flag.
 * Asientos is an untyped object list, so this class does not type-check its elements.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteCambiarEstadoRequestDTO
{
    public List<object> Asientos { get; set; } = new();
    public short NuevoEstado { get; set; }
    public bool SinControl { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
