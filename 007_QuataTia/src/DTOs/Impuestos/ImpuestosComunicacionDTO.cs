/*
 * One message row keyed by a long Id, with Asunto, Estado and Sistema strings, a SinLeer flag, and
 * Fecha and Vence dates that may be null.
 */
namespace QuataTia.DTOs.Impuestos;

public class ImpuestosComunicacionDTO
{
    public string Asunto { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public long Id { get; set; }
    public bool SinLeer { get; set; }
    public string Sistema { get; set; } = string.Empty;
    public DateTime? Vence { get; set; }
}
