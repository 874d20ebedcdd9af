/*
 * Extends ResponseModelDTO with the outcome of a trial query: column info, sample rows, any SQL
 * error, the plan text, revisions, millisecond timings and a Truncado flag.
 */
using QuataTia.DTOs.DTOModels;
namespace QuataTia.DTOs.Cubos;

public class CuboProbarDTO : ResponseModelDTO
{
    public List<CuboColumnaPruebaDTO> Columnas { get; set; } = new();
    public string ErrorSql { get; set; } = string.Empty;
    /// <summary>
    /// Each inner list is one row whose values are already strings.
    /// </summary>
    public List<List<string>> Filas { get; set; } = new();
    public long MsPrimeraFila { get; set; }
    public long MsTotal { get; set; }
    public string Plan { get; set; } = string.Empty;
    public List<CuboRevisionDTO> Revisiones { get; set; } = new();
    public bool Truncado { get; set; }
}
