/*
 * One history entry holding nullable Antes and Despues text, plus Clave, Etiqueta, Origen, Fecha,
 * an optional Usuario and a long Version.
 */
namespace QuataTia.DTOs.Configuration;

public class ConfiguracionHistorialItemDTO
{
    public string? Antes { get; set; }
    public string Clave { get; set; } = string.Empty;
    public string? Despues { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string? Usuario { get; set; }
    public long Version { get; set; }
}
