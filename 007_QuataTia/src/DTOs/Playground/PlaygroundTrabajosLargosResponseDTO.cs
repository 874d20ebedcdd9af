using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// La lista de trabajos largos.
    /// </summary>
    public class PlaygroundTrabajosLargosResponseDTO : ResponseModelDTO
    {
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public List<PlaygroundTrabajoLargoDTO> Trabajos { get; set; } = new();
    }
}
