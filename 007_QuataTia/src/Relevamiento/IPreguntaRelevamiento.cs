using System.Collections.Generic;

namespace QuataTia.Relevamiento;

/// <summary>
/// Lo que <see cref="RelevamientoArbol"/> lee de una pregunta del relevamiento, venga de una
/// implementación o del playground.
/// </summary>
public interface IPreguntaRelevamiento
{
    string Id { get; }
    string Tipo { get; }
    List<string> Opciones { get; }
    List<string> Fijas { get; }
    List<RelevamientoCondicionDTO> Cuando { get; }
    Dictionary<string, List<RelevamientoCondicionDTO>> OpcionesCuando { get; }
}
