/*
 * Holds one preview row: an Indice plus a string-to-string Valores map.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionPreviewFilaDTO
{
    public int Indice { get; set; }
    public Dictionary<string, string> Valores { get; set; } = new();
}
