using System.Collections.Generic;

namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// The dictionary starts empty, so a body without Respuestas deserializes to no answers rather
    /// than null.
    /// </summary>
    public class PlaygroundResponderRequestDTO
    {
        /// <summary>Respuestas a guardar, por id de pregunta (p1, p2, ...).</summary>
        public Dictionary<string, string> Respuestas { get; set; } = new();
    }
}
