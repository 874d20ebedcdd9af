/*
 * Lists PlaygroundModeloDTO items along with the Carpeta text, on top of the shared response
 * fields.
 */
using System.Collections.Generic;

using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundModelosResponseDTO : ResponseModelDTO
    {
        public string Carpeta { get; set; } = string.Empty;

        public List<PlaygroundModeloDTO> Modelos { get; set; } = new();
    }
}
