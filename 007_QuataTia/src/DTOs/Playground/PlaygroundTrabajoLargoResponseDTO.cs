/*
 * Wraps one long job in the shared response; Trabajo stays null when unset.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundTrabajoLargoResponseDTO : ResponseModelDTO
    {
        public PlaygroundTrabajoLargoDTO? Trabajo { get; set; }
    }
}
