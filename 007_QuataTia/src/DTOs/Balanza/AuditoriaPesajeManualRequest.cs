/*
 * Audit request for a manual weighing, with a Clave, a Texto, an EsBruto flag and a nullable
 * Numint.
 */
namespace QuataTia.DTOs.Balanza;

public class AuditoriaPesajeManualRequest
{
    public string Clave { get; set; } = string.Empty;
    public bool EsBruto { get; set; }
    public int? Numint { get; set; }
    public string Texto { get; set; } = string.Empty;
}
