/*
 * Wraps a single PlaygroundDemoDTO in the shared response; Demo stays null when none is set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Playground
{
    public class PlaygroundDemoResponseDTO : ResponseModelDTO
    {
        public PlaygroundDemoDTO? Demo { get; set; }
    }
}
