using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// Lo que el pulido tocó.
    /// </summary>
    public class PlaygroundPulidoDTO : ResponseModelDTO
    {
        /// <summary>
        /// One line per change made.
        /// </summary>
        public List<string> Hecho { get; set; } = new();
    }
}
