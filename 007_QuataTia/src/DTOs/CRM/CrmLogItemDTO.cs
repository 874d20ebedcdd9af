/*
 * One log entry as returned to callers; every text field defaults to empty, Nivel holds a
 * CrmLogNivel value, and Timestamp is non-nullable, so it reads as DateTime's default when never
 * set.
 */
namespace QuataTia.DTOs.CRM;

public class CrmLogItemDTO
{
    public string Aplicacion { get; set; } = string.Empty;
    public string Base { get; set; } = string.Empty;
    public string Cliente { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    public CrmLogNivel Nivel { get; set; }
    public string Origen { get; set; } = string.Empty;
    public string Producto { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
