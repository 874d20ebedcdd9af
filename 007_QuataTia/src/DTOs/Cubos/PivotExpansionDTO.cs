namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Estado de expansión del eje de filas del pivot: qué niveles están desplegados enteros,
/// qué rutas están abiertas, qué miembros van aparte y qué rutas quedan colapsadas.
/// Todo en forma posicional (niveles desde 0).
/// </summary>
public class PivotExpansionDTO
{
    /// <summary>
    /// Niveles que están desplegados completos.
    /// </summary>
    public List<int> NivelesTodos { get; set; } = [];

    /// <summary>
    /// Rutas desplegadas: cada una trae los valores de los niveles que recorre.
    /// </summary>
    public List<List<string>> Rutas { get; set; } = [];

    /// <summary>
    /// Single members expanded on their own, each given by level and value.
    /// </summary>
    public List<PivotExpansionMiembroDTO> Miembros { get; set; } = [];

    /// <summary>
    /// Rutas colapsadas: cada una trae los valores de los niveles que recorre.
    /// </summary>
    public List<List<string>> Colapsadas { get; set; } = [];
}

/// <summary>
/// Un miembro del eje en forma posicional: el nivel del eje y el valor.
/// </summary>
public class PivotExpansionMiembroDTO
{
    /// <summary>
    /// Axis level starting at 0, the same positional scheme as NivelesTodos.
    /// </summary>
    public int Nivel { get; set; }
    public string Valor { get; set; } = string.Empty;
}
