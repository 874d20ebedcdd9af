/*
 * Holds two text fields, Etiqueta and Motivo, both starting as empty strings rather than null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaOmitidaDTO
{
    public string Etiqueta { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
}
