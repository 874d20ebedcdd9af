namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Un filtro del pivot guardado: una selección de valores de un campo, a excluir o a incluir.
/// </summary>
public record PivotFiltroDTO
{
    /// <summary>
    /// Field whose values are compared against Valores.
    /// </summary>
    public string Campo { get; set; } = string.Empty;

    /// <summary>
    /// true excluye estos valores; false incluye solo estos.
    /// </summary>
    public bool Excluir { get; set; } = true;

    /// <summary>Valores tal cual llegan para comparar.</summary>
    public List<string> Valores { get; set; } = [];
}
