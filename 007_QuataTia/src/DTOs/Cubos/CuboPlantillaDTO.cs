/*
 * Describes a cube template: key, group, name, description, SQL, columns, suggested period, and
 * Requiere and YaExisteEn text. Unlike CuboConfigDTO, Sql here is non-nullable and Columnas starts
 * as an empty list.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboPlantillaDTO
{
    public string Clave { get; set; } = string.Empty;
    public List<CuboColumnaConfigDTO> Columnas { get; set; } = new();
    public string Descripcion { get; set; } = string.Empty;
    public string Grupo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public CuboPeriodoSugerido Periodo { get; set; }
    public string Requiere { get; set; } = string.Empty;
    public string Sql { get; set; } = string.Empty;
    public string YaExisteEn { get; set; } = string.Empty;
}
