/*
 * Holds one screen row as text fields that start empty. Bloque is a nullable bool, so it can be
 * true, false or unset, and Etiqueta and Label are separate properties.
 */
namespace QuataTia.DTOs.RalbeTia;

public class UsuarioPantallaFilaDTO
{
    public string Area { get; set; } = string.Empty;
    public bool? Bloque { get; set; }
    public string Carpeta { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
    public string Coincidencia { get; set; } = string.Empty;
    public string Como { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
