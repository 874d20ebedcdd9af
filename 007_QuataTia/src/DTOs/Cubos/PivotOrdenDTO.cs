namespace QuataTia.DTOs.Cubos;

/// <summary>
/// El orden del pivot guardado: por valor de una medida o por los campos del eje.
/// </summary>
public class PivotOrdenDTO
{
    /// <summary>
    /// When false, the order follows the axis fields and CamposDescendentes.
    /// </summary>
    public bool PorValor { get; set; }

    /// <summary>
    /// Columna por la que se ordena cuando PorValor es true; puede ser un prefijo de la ruta
    /// del eje de columnas.
    /// </summary>
    public List<string>? Columna { get; set; }

    /// <summary>
    /// Position of the measure used when sorting by value.
    /// </summary>
    public int Medida { get; set; }
    public bool Descendente { get; set; } = true;

    /// <summary>
    /// Los campos que se ordenan en forma descendente.
    /// </summary>
    public List<string> CamposDescendentes { get; set; } = [];
}
