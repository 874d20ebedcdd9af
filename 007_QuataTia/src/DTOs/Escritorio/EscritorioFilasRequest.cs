/*
 * Describes a row request for Tabla with a Top integer and three string-keyed dictionaries that
 * start empty but, being typed nullable, may still be set to null.
 */
namespace QuataTia.DTOs.Escritorio;

public class EscritorioFilasRequest
{
    public Dictionary<string, string>? Contiene { get; set; } = new();
    public Dictionary<string, List<string>>? En { get; set; } = new();
    public Dictionary<string, string>? Filtros { get; set; } = new();
    public string? Tabla { get; set; }
    public int Top { get; set; }
}
