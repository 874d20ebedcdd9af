/*
 * Request that names an upload by SubidaId, with CantFilas and an optional VarTemp. Parametros
 * starts as an empty dictionary but may still be set to null.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionSubidaEjecutarRequestDTO
{
    public int CantFilas { get; set; }
    public Dictionary<string, string>? Parametros { get; set; } = new();
    public string SubidaId { get; set; } = string.Empty;
    public int? VarTemp { get; set; }
}
