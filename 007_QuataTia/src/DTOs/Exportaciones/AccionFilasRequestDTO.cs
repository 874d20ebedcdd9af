/*
 * Sends rows for an action on NroArchivo: typed Columnas, untyped Filas objects and a Filtros
 * string.
 */
namespace QuataTia.DTOs.Exportaciones;

public class AccionFilasRequestDTO
{
    public List<VistaPreviaColumnaDTO> Columnas { get; set; } = new();
    public List<object> Filas { get; set; } = new();
    public string Filtros { get; set; } = string.Empty;
    public int NroArchivo { get; set; }
}
