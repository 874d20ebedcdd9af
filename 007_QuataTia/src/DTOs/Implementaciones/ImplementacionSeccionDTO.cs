/*
 * Holds a section with a string Id and Titulo plus a list of ImplementacionPreguntaDTO items.
 */
namespace QuataTia.DTOs.Implementaciones;

public class ImplementacionSeccionDTO
{
    public string Id { get; set; } = string.Empty;
    public List<ImplementacionPreguntaDTO> Preguntas { get; set; } = new();
    public string Titulo { get; set; } = string.Empty;
}
