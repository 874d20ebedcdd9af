/*
 * Wraps the recipe board's PlaygroundRecetaDTO cells in the shared response; the list starts
 * empty.
 */
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundRecetasResponseDTO : ResponseModelDTO
    {
        public List<PlaygroundRecetaDTO> Recetas { get; set; } = new();
    }
}
