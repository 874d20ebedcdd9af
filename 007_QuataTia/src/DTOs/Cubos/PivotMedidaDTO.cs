namespace QuataTia.DTOs.Cubos;

/// <summary>
/// Una medida del pivot: qué columna y qué agregado, y qué cálculo ver de ella.
/// </summary>
public class PivotMedidaDTO
{
    /// <summary>
    /// Vacío para Contar sin columna (cuenta las filas aunque todas sean nulas).
    /// </summary>
    public string Campo { get; set; } = string.Empty;

    /// <summary>
    /// Together with Campo, says which column is aggregated and how.
    /// </summary>
    public PivotAgregado Agregado { get; set; }

    public PivotMostrarComo MostrarComo { get; set; }

    /// <summary>
    /// Fórmula de una medida calculada (ver CuboFormula): la expresión entre las medidas a las
    /// que referencia. Null si la medida no es calculada.
    /// </summary>
    public string? Formula { get; set; }

    public string? Titulo { get; set; }

    /// <summary>
    /// Formatting applied to the displayed value, on top of the MostrarComo calculation.
    /// </summary>
    public PivotFormatoValor FormatoValor { get; set; }
}
