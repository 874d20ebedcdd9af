/*
 * Same fields as ConfiguracionPreviaItemVistaDTO, except that Error and PayloadJson here are
 * non-nullable strings that start empty. An absent error therefore reads as an empty string rather
 * than null.
 */
namespace QuataTia.DTOs.RalbeTia;

public class MaestroPreviaItemVistaDTO
{
    public string Accion { get; set; } = string.Empty;
    public List<string> Advertencias { get; set; } = new();
    public string Destino { get; set; } = string.Empty;
    public List<string> Detalles { get; set; } = new();
    public string Error { get; set; } = string.Empty;
    public bool Hecho { get; set; }
    public string PayloadJson { get; set; } = string.Empty;
    public string Resumen { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
}
