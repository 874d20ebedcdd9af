namespace QuataTia.DTOs.Cubos;

/// <summary>Un campo del cubo que se puede poner en el panel del pivot.</summary>
public class CuboCampoDTO
{
    public string Id { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Columna { get; set; } = string.Empty;

    public CuboTipoCampo Tipo { get; set; }

    public string? Descripcion { get; set; }

    /// <summary>
    /// Levels of the field in order; expansion state refers to them by position from 0.
    /// </summary>
    public List<string> Niveles { get; set; } = [];
}
