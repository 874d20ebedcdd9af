using System.Collections.Generic;

namespace QuataTia.Relevamiento;

/// <summary>
/// Una condición del relevamiento: una pregunta anterior y los valores que la cumplen.
/// </summary>
public class RelevamientoCondicionDTO
{
    /// <summary>
    /// Id of the earlier question, matched case-insensitively against the tree's questions.
    /// </summary>
    public string Pregunta { get; set; } = string.Empty;

    /// <summary>
    /// Compared case-insensitively against the answer's parts, or against parts and steps.
    /// </summary>
    public List<string> Valores { get; set; } = new();

    /// <summary>"alguna" (por defecto) o "salvo".</summary>
    public string Modo { get; set; } = "alguna";

    /// <summary>
    /// Resultado de la condición cuando la pregunta referida no tiene respuesta.
    /// </summary>
    public bool SinRespuesta { get; set; }
}
