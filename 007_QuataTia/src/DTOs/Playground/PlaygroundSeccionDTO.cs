/*
 * A section with an Id, a Titulo and a list of PlaygroundPreguntaDTO questions.
 */
namespace QuataTia.DTOs.Playground;

public class PlaygroundSeccionDTO
{
    public string Id { get; set; } = string.Empty;
    public List<PlaygroundPreguntaDTO> Preguntas { get; set; } = new();
    public string Titulo { get; set; } = string.Empty;
}
