/*
 * Describes one proposal item. PayloadJson and ErrorItem are nullable and stay null when absent,
 * while the other text fields start empty.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ComprobantePreviaItemVistaDTO
{
    public string Accion { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string? PayloadJson { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public List<string> Advertencias { get; set; } = new();
    public List<string> Detalles { get; set; } = new();
    /// <summary>
    /// Estado is free text, not an enum, so any value the producer writes passes through unchecked.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public string? ErrorItem { get; set; }
    public string Resumen { get; set; } = string.Empty;
}
