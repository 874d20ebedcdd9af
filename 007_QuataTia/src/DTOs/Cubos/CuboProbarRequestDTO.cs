/*
 * Request to try SQL with column definitions, an optional date range and a Top row count that is
 * zero unless set.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboProbarRequestDTO
{
    public List<CuboColumnaConfigDTO> Columnas { get; set; } = new();
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public string Sql { get; set; } = string.Empty;
    public int Top { get; set; }
}
