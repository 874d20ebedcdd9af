/*
 * Returns a playground's questionnaire, named by alias, as sections on top of the shared response
 * fields.
 */
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundCuestionarioResponseDTO : ResponseModelDTO
    {
        public string Alias { get; set; } = string.Empty;
        public List<PlaygroundSeccionDTO> Secciones { get; set; } = new();
    }
}
