/*
 * Export print request with free-form string filter pairs, a number and an optional format.
 */
namespace QuataTia.DTOs.Tesoreria;

public class CajasImprimirExportacionRequestDTO
{
    public Dictionary<string, string> Filtros { get; set; } = new();
    public string? Formato { get; set; }
    public int Numero { get; set; }
}
