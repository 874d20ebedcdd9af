/*
 * Same shape as ComprobantePreviaItemVistaDTO, except that this type has a nullable Error and a
 * bool Hecho where that one has Estado and ErrorItem. Moving data between the two therefore needs
 * explicit mapping.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ConfiguracionPreviaItemVistaDTO
{
    public string Accion { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public List<string> Advertencias { get; set; } = new();
    public List<string> Detalles { get; set; } = new();
    public string? Error { get; set; }
    public bool Hecho { get; set; }
    public string Resumen { get; set; } = string.Empty;
}
