/*
 * Holds a cube's full configuration: code, name, description, optional SQL, template, suggested
 * period, column definitions, designs and version history, with who modified it and when.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboConfigDTO
{
    public string Codigo { get; set; } = string.Empty;
    /// <summary>
    /// Columnas has no initializer, so it is null until assigned, unlike Historial, which starts as
    /// an empty list.
    /// </summary>
    public IReadOnlyList<CuboColumnaConfigDTO> Columnas { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a cube may carry no default design number at all.
    /// </summary>
    public int? DisenoPorDefecto { get; set; }
    /// <summary>
    /// Disenos is a single string, not a list of designs.
    /// </summary>
    public string Disenos { get; set; } = string.Empty;
    public List<CuboVersionDTO> Historial { get; set; } = new();
    public DateTime? Modificado { get; set; }
    public string ModificadoPor { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public CuboPeriodoSugerido Periodo { get; set; }
    public string Plantilla { get; set; } = string.Empty;
    public string? Sql { get; set; }
}
