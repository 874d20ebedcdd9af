/*
 * Returns a playground's flows by alias: grouped steps go in Flujos and ungrouped ones in Sueltos,
 * and both lists start empty.
 */
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundFlujosResponseDTO : ResponseModelDTO
    {
        public string Alias { get; set; } = string.Empty;

        public List<PlaygroundFlujoDTO> Flujos { get; set; } = new();

        // pasos que no entran en ningún grupo
        public List<PlaygroundFlujoPasoDTO> Sueltos { get; set; } = new();
    }
}
