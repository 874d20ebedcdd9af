/*
 * Describes one entry by code, name, section and help text. Disponible is a flag that defaults to
 * false, and Motivo is a text that starts empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class IaOficioDTO
{
    public string Ayuda { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public bool Disponible { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Seccion { get; set; } = string.Empty;
}
