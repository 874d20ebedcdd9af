using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// La revisión de un negocio: lo que se encontró y los conteos.
    /// </summary>
    public class PlaygroundRevisionDTO : ResponseModelDTO
    {
        /// <summary>
        /// Conteos is keyed by name, with no fixed set of keys here.
        /// </summary>
        public string Alias { get; set; } = string.Empty;
        public List<PlaygroundHallazgoDTO> Hallazgos { get; set; } = new();
        public Dictionary<string, int> Conteos { get; set; } = new();
    }
}
