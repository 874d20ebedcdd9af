/*
 * Reply with an Ok flag, a Cliente defaulting to empty and an optional Mensaje that is null unless
 * set.
 */
namespace QuataTia.DTOs.CRM;

public class SoporteAvisoRespuestaDTO
{
    public string Cliente { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string? Mensaje { get; set; }
}
