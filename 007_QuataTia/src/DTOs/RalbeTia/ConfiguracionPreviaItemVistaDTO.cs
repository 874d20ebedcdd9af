namespace QuataTia.DTOs.RalbeTia;

public class ConfiguracionPreviaItemVistaDTO
{
    public string Accion { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
}
